/*
 * Lets the player type a friend's ally code and send an ally request, and also shows and shares
 * the player's own code. Start sets up the buttons and labels. From then on, each typed character
 * passes ValidateInput, OnValueChangeHandle adds the dashes as the text grows, and ValidateAction
 * runs the friend-room and daily-limit checks, then isValid, then sends the request. A code is 15
 * characters, either upper-case letters other than O or digits. It may be entered as three
 * dash-separated groups of five.
 */
using UnityEngine;
using UnityEngine.UI;
using Facebook.Unity;
using System;
using UnityEngine.Events;

public class EnterAllyCodePopUp : PopUpGeneric {

	[SerializeField]
	private LocalizedTextField _title = null;
	[SerializeField]
	private LocalizedTextField _allyCodeText = null;
	[SerializeField]
	private Button _facebook = null;
	[SerializeField]
	private Button _twitter = null;
	[SerializeField]
	private Text _errorText = null;
	[SerializeField]
	private InputField _inputField = null;
	[SerializeField]
	private Button _validateButton = null;
	/// <summary>
	/// Holds the text from the previous OnValueChangeHandle call, so the handler can tell whether
	/// the text grew or shrank.
	/// </summary>
	private string oldValue;
	
	public EnterAllyCodePopUp()
	{
		// The popup starts not ready; Configure sets it ready.
		_isReady = false;
	}
	
	void Start () {
		_facebook.onClick.AddListener(HandleShareOnFacebook);
		_twitter.onClick.AddListener(HandleShareOnTwitter);
		_validateButton.onClick.AddListener(ValidateAction);
		_inputField.onValidateInput = ValidateInput;
		_errorText.gameObject.SetActive(false);

		_title.LocalizedText = "enterallycode_title";
		
		
		string allyCode = FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode);
		// When the player has no code of their own, a red localized notice is shown in its place.
		// It is still wrapped in the green tag below, and the inner red tag wins.
		if(string.IsNullOrEmpty(allyCode))
		{
		 	allyCode = "<color=red>" + LocalizationManager.Instance.Localize("friendmenu_yourallycodenotfound") + "</color>";
		}
		_allyCodeText.LocalizedText = LocalizationManager.Instance.Format("enterallycode_allycode", "<color=green>" + allyCode + "</color>");
		_validateButton.GetComponentInChildren<LocalizedTextField>().LocalizedText = "ok_button";
	}
	
	public EnterAllyCodePopUp Configure(string prefilledText = "")
	{
		_inputField.text = prefilledText;
		updateReadystate(true);
		return this;
	}
	
	void HandleShareOnFacebook()
	{
		string linkUrl      = LocalizationManager.Instance.Localize("facebook_shareallycode_link");
		string name         = LocalizationManager.Instance.Localize("facebook_shareallycode_caption");
		string shareCaption = LocalizationManager.Instance.Localize("facebook_shareallycode_caption");
		string descript     = LocalizationManager.Instance.Format("facebook_shareallycode_description", FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode));
		string picture      = LocalizationManager.Instance.Localize("facebook_shareallycode_picture");
		
		string url = LocalizationManager.Instance.Localize("facebook_redirct_url");
		
		SocialUtils.ShareToFacebook(linkUrl, name, shareCaption, descript, picture, url);
		AnalyticsManager.Instance.TrackDesign("FBShareAllyInvite");
	}
	
	void HandleShareOnTwitter()
	{
		string message      = LocalizationManager.Instance.Format("twitter_shareallycode_description", FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode));
		AnalyticsManager.Instance.TrackDesign("TwitterShareAllyInvite");
		SocialUtils.ShareToTwitter(message);
	}
	
	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}
	
	public void ValidateAction()
	{
		ValidateAction(_inputField.text);
	}
	
	/// <summary>
	/// The text is read from the input field itself, not from the argument. The two room checks run
	/// first, so an invalid code is not reported while those limits are reached.
	/// </summary>
	public void ValidateAction(string inputed)
	{
		if(!FriendManager.Instance.EnoughFriendRoom())
		{
			PopUpManager.Instance.ShowMessage("inboxmessage_nomorefriendroom_title", "inboxmessage_nomorefriendroom_body", "ok_button");
			return;
		}
		if(!FriendManager.Instance.CanAddMoreFriendByCodeToday())
		{
			PopUpManager.Instance.ShowMessage("friendpopup_toomanyfriendtoday_title", LocalizationManager.Instance.Format("friendpopup_toomanyfriendtoday_body", GlobalGameConfigManager.Instance.GameConfig.MaxAddFriendByDay.ToString()), "ok_button");
			return;
		}
		string text = _inputField.text;
		if(!string.IsNullOrEmpty(text) && isValid(text))
		{
			_errorText.gameObject.SetActive(false);
			_inputField.text = string.Empty;
			// Dashes are stripped before the code is compared and sent, so "ABCDE-12345-XYZ12" is
			// sent as "ABCDE12345XYZ12".
			string code = text.Replace("-","");
			// The player's own code gets its own message and is not sent. The popup stays open in
			// that case.
			if(code == ProgressionManager.Instance.PlayerProgression.AllyCode)
			{
				PopUpManager.Instance.ShowMessage("addally_thisisyourcode_title" ,"addally_thisisyourcode_body", "ok_button");
			}
			else
			{
				FriendManager.Instance.SendAskAllyByCode(code);
				QuitAction();
			}
		}
		else
		{
			_errorText.text = "<color=#FF584D>" + LocalizationManager.Instance.Localize("enterallycode_notvalidcode") + "</color>";
			_errorText.gameObject.SetActive(true);
			Utils.ShakeAnim(_errorText.transform, 10);
		}
	}
	
	private bool isValid(string inputedText)
	{
		// Accepts either 15 characters or 17 characters with dashes at index 5 and index 11. For
		// example, "ABCDE-12345-XYZ12" passes the shape check.
		if(inputedText.Length != 15)
		{
			// A 15-character input with dashes in it passes this length check and then fails below,
			// since fewer than 15 characters remain once the dashes are removed.
			if(inputedText.Length != 17 || inputedText[5] != '-' || inputedText[11] != '-') return false;
		}
		string text = inputedText.Replace("-","");
		if(text.Length != 15) return false;
		for(int i = 0; i < text.Length; ++i)
		{
			// A character passes if it is an upper-case letter other than O, or a digit. That
			// matches ValidateInput, which turns a typed O into zero.
			if(!char.IsUpper(text[i]) || text[i] == 'O')
			{
				if(!char.IsDigit(text[i])) return false;
			}
		}
		return true;
	}
	
	public void OnValueChangeHandle(string inputedText)
	{
		string text = _inputField.text;
		int length = text.Length;
		// At length 6 or 12 a dash was skipped, so one is inserted before the last character. For
		// example, "ABCDEF" becomes "ABCDE-F". The caret is then moved to the end.
		if(length == 6 || length == 12)
		{
			if(text[length-1] != '-')
			{
				_inputField.text = _inputField.text.Insert(length -1, "-");
				_inputField.MoveTextEnd(false);
			}
		}
		if(length == 5 || length == 11)
		{
			string newVal = _inputField.text + '-';
			// At length 5 or 11 a dash is added only while the text is growing. Deleting back from
			// "ABCDE-" to "ABCDE" therefore does not put the dash back.
			if(string.IsNullOrEmpty(oldValue) || oldValue.Length < text.Length)
			{
				_inputField.text = newVal;
				_inputField.MoveTextEnd(false);
			}
		}
		oldValue = text;
	}
	
	public void CopyToClipBoard()
	{
		UniPasteBoard.SetClipBoardString(FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode));
	}
	
	/// <summary>
	/// This is hooked to the input field's onValidateInput, so it runs for each typed character.
	/// Returning '\0' rejects the character.
	/// </summary>
	private char ValidateInput(string text, int charIndex, char addedChar)
    {
		string rText = text.Replace("-","");
		// Once 15 code characters are present, any further character is refused, dashes included.
		if(rText.Length >= 15) return '\0';
        if(addedChar == '-') return '-';
		if('a' <= addedChar && addedChar <= 'z' || 'A' <= addedChar && addedChar <= 'Z' || '0' <= addedChar && addedChar <= '9')
		{
			addedChar = char.ToUpper(addedChar);
			// The letter O is typed as the digit zero, so the two cannot be confused in a code.
			if(addedChar == 'O') addedChar = '0';
			return addedChar;
		}
		return '\0';
    }
}

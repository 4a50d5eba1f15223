/*
 * Asks the player for a display name and saves it into their progression. Start prefills the field
 * with the saved nickname. If there is none, or it equals DefaultName, it uses the social login
 * name, and failing that a random name. ValidateAction checks the text with IsValid, then stores
 * the name and a lower-case copy, refreshes the header, closes the popup and saves to disk.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnterNamePopUp : PopUpGeneric {
	
	/// <summary>
	/// A nickname equal to this value counts as unset, so Start looks for a better one.
	/// </summary>
	public static string DefaultName = "Anonymous";

	[SerializeField]
	private LocalizedTextField _title = null;
	[SerializeField]
	private LocalizedTextField _body = null;
	[SerializeField]
	private InputField _inputField = null;
	[SerializeField]
	private Button _validateButton = null;
	[SerializeField]
	private Text _errorText = null;
	
	void Start () {
		ResolveObjects();
		
		_validateButton.onClick.AddListener(ValidateAction);
		_errorText.gameObject.SetActive(false);
		
		string nickName = null;
		if(ProgressionManager.Instance.IsLoaded)
		{
			nickName = ProgressionManager.Instance.PlayerProgression.nickName;
		}

		if(string.IsNullOrEmpty(nickName) || nickName == DefaultName)
		{
			nickName = GetNameFromSocial();
		}

		if(string.IsNullOrEmpty(nickName) || nickName == DefaultName)
		{
			nickName = Utils.GenerateRandomName();
		}
		
		_inputField.text = nickName;
		
		_title.LocalizedText = "enternamepopup_title";
		_body.LocalizedText = "enternamepopup_body";
		_validateButton.GetComponentInChildren<LocalizedTextField>().LocalizedText = "ok_button";
	}
	
	void ResolveObjects()
	{
		// This fallback lookup by child path runs only when the serialized _title is missing.
		// _errorText is not looked up here.
		if(_title == null)
		{
			_title =    Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Title");
			_body =     Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Body");
			_inputField =   Utils.FindComponent<InputField>(gameObject, "PopUp/InputField");
			_validateButton =   Utils.FindComponent<Button>(gameObject, "PopUp/ValidateButton");
		}
	}
	
	public string GetNameFromSocial()
	{
		return UpdateManager.Instance.GotUserName;
	}
	
	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}

	public override void OnPopUpAnimationEnded()
	{
		// Focus is given to the input field only after the open animation ends, so the player can
		// type at once.
		_inputField.Select();
	}
	
	public void ValidateAction()
	{
		ValidateAction(_inputField.text);
	}
	
	public void ValidateAction(string inputed)
	{
		if(IsValid(inputed))
		{
			// NickNameTL keeps a lower-case copy of the name, set together with the name itself.
			ProgressionManager.Instance.PlayerProgression.nickName = inputed;
			ProgressionManager.Instance.PlayerProgression.NickNameTL = inputed.ToLower();
			MenuManager.Instance.HeaderPanel.UpdateHeader(0.5f);
			_errorText.gameObject.SetActive(false);
			OnPopUpValidated();
			OnPopUpClosed();
			// Saving comes after the popup is closed, so the new name is on disk without another
			// save.
			ProgressionManager.Instance.SaveProgressionToDisk();
		}
		else
		{
			_errorText.text = "<color=#FF584D>" + LocalizationManager.Instance.Localize("enternamepopup_erroremptyname") + "</color>";
			_errorText.gameObject.SetActive(true);
			Utils.ShakeAnim(_errorText.transform, 10);
		}
	}
	
	private bool IsValid(string text)
	{
		// Rejects empty text and text longer than the input field's character limit.
		if(string.IsNullOrEmpty(text) || text.Length > _inputField.characterLimit)
		{
			return false;
		}
		bool atLeastOneLetter = false;
		for(int i = 0; i < text.Length; ++i)
		{
			// Only letters, digits and spaces are allowed, and at least one letter or digit is
			// needed. "Bob 2" passes, while "   " and "Bob!" fail.
			if(char.IsLetterOrDigit(text[i]))
			{
				atLeastOneLetter = true;
			}
			else if (text[i] != ' ')
			{
				return false;
			}
		}
		return atLeastOneLetter;
	}

	private char ValidateInput(string text, int charIndex, char addedChar)
    {
        // Uses the same rules for each character as IsValid: a letter, a digit or a space is kept,
        // and anything else returns '\0' to reject it.
        if (text.Length <= _inputField.characterLimit && (char.IsLetterOrDigit(addedChar) || addedChar == ' '))
        {
            return addedChar;
        }
        return '\0';
    }
}

/*
 * Builds a support menu from link buttons listed in the global game config, then adds a fixed
 * contact button at the end. Start reads the config entries and keeps those that pass IsPrintable.
 * It makes one menu item per kept entry, cycling through four background sprites, then passes the
 * list to the base menu and marks the menu ready. OpenSupportURL builds the contact link from
 * session, player, platform and language data. SuppotGoTo is the JSON shape of one config entry.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using DG.Tweening;
using Newtonsoft.Json;

public class SupportMenu : MenuListScript 
{
	[SerializeField] private UnityEngine.UI.Button _backButton;
	/// <summary>
	/// Needs at least four entries, because item sprites are picked by a running index modulo 4.
	/// </summary>
	[SerializeField] private Sprite[] _buttonSpriteList = new Sprite[4];

	private bool _isFeedbackSupport = false;
	private List<SuppotGoTo> _genericButtonsList;

	private void Start()
	{
		AllowItemsRenderPooling = false;
		List<GameObject> list = new List<GameObject>();

		// One counter is shared by the config items and the contact item. With three printable
		// entries, they get sprites 0, 1 and 2, and the contact item gets 3.
		int spriteIndex = 0;
		_genericButtonsList = GlobalGameConfigManager.Instance.GameConfig.GoTos;
		if(_genericButtonsList != null && _genericButtonsList.Count > 0)
		{
			foreach(SuppotGoTo goTo in _genericButtonsList)
			{
				if(goTo.IsPrintable())
				{
					// This per-entry local is captured by the click lambda, so each button opens
					// its own entry's URL.
					string urlTarget = goTo.TargetURL;
					list.Add(CreateMenuItem(goTo.ButtonCaption, () => { Application.OpenURL(urlTarget); }, _buttonSpriteList[spriteIndex++%4]));
				}
			}
		}
		// Always added last, so the menu has this item even when the config list is null or empty.
		list.Add(CreateMenuItem("supportmenu_contactus", OpenSupportURL, _buttonSpriteList[spriteIndex++%4]));

		ChangeList(list, MenuListScript.ChangeListAnim.None, false);
		updateReadystate(true);
		_backButton.onClick.AddListener(GoBackMisc);
	}	

	private void OpenSupportURL()
	{
		string userId = UpdateManager.GetLocalRegistry().Session.DataBaseId.ToString();
		// A null email becomes empty, so the escape calls and the hash input always get a string.
		string fbEmail = ProgressionManager.Instance.PlayerProgression.FBEmail != null ? ProgressionManager.Instance.PlayerProgression.FBEmail : string.Empty;
		// The h value hashes the user id joined with the email. The cb value is a random integer
		// from 0 to 99999. The feedback value is written as lowercase "true" or "false".
		Application.OpenURL(GlobalGameConfigManager.Instance.GameConfig.SUPPORT_ADDRESS
			+ "?p=" + WWW.EscapeURL(Utils.GetCurrentPlateform())
			+ "&u=" + WWW.EscapeURL(userId)
			+ "&e=" + WWW.EscapeURL(fbEmail)
			+ "&h=" + WWW.EscapeURL(Utils.HashData(userId + fbEmail))
			+ "&l=" + WWW.EscapeURL(LocalizationManager.Instance.LanguageCodeSuffix)
			+ "&cb=" + UnityEngine.Random.Range(0, 100000)
			+ "&feedback=" + _isFeedbackSupport.ToString().ToLower());
	}

    private void GoBackMisc()
	{
		// Clears the listener that Start added before moving on to MiscMenu.
		_backButton.onClick.RemoveAllListeners();
		MenuManager.Instance.PushMenu("MiscMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
	}

	private void TryToDeviceTransfer()
	{
		DeviceTransferManager.Instance.LaunchFeature(null);
	}

	/// <summary>
	/// Loads a fresh item prefab, sets its text from the localized key and wires the click action.
	/// A null sprite leaves the prefab's own background.
	/// </summary>
	private GameObject CreateMenuItem(string text, UnityEngine.Events.UnityAction action, Sprite sprite = null)
	{
		GameObject item = Utils.InstantiatePrefab("ScreenPrefabs/MiscMenuItem");

		if(sprite != null)
		{
			Utils.FindComponent<Image>(item, "BGImage").sprite = sprite;
		}

		Utils.FindComponent<Text>(item, "Text").text =  LocalizationManager.Instance.Localize(text);
		item.GetComponent<Button>().onClick.AddListener(action);

		return item;
	}

	private void ResetSave()
	{
		// ResetSaveHandler is passed as the popup callback, and the second handler is null.
		PopUpManager.Instance.ShowQuestionPopUp("resetsave_confirm_title", "resetsave_confirm_body", "yes_button", "no_button", new PopUpGeneric.CallbackHandler(ResetSaveHandler), null, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
	}

	private void HandleOpenDailyNews()
	{
		List<NewsModel> dailyNewsList = NewsManager.Instance.GetCurrentDailyNews();

		// The news popup opens only when there is at least one item; otherwise a no-news message
		// is shown.
		if(dailyNewsList != null && dailyNewsList.Count > 0)
		{
			DailyNewsPopup popup = PopUpManager.Instance.PushPopup("DailyNewsPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as DailyNewsPopup;
			popup.Configure(dailyNewsList);
		}
		else
		{
			PopUpManager.Instance.ShowMessage("dailynew_nonews_title", "dailynew_nonews_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
		}
	}

	private void ResetSaveHandler(object sender)
	{
		// Closes the confirmation popup before the save reset runs.
		PopUpManager.Instance.CloseTopPopup();
		ProgressionManager.Instance.ResetSave(true);
	}

	private void HandleShowRedeemPopUp()
	{
		PopUpManager.Instance.PushPopup("RedeemCodePopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp);
	}

	private void HandleChooseLanguagePopUp()
	{
		LanguageChoicePopUp popup = PopUpManager.Instance.PushPopup("LanguageChoicePopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LanguageChoicePopUp;
		popup.Configure();
	}

	public override bool NeedHeader { get { return true;}}
	public override bool NeedFooter { get { return true;}}	
}

public class SuppotGoTo
{
	[JsonProperty("buttonCaption")] public string ButtonCaption;
	[JsonProperty("targetURL")] public string TargetURL;
	
	/// <summary>
	/// An entry counts only when both its caption and its URL are non-empty.
	/// </summary>
	public bool IsPrintable()
	{
		return !string.IsNullOrEmpty(ButtonCaption) && !string.IsNullOrEmpty(TargetURL);
	}
}

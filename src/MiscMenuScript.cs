using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// Manages the misc menu.
/// </summary>
public class MiscMenuScript : MenuListScript
{

    bool _isFeedbackSupport = false;
    [SerializeField]
    Sprite[] _buttonSpriteList = new Sprite[4];

    // Use this for initialization
    void Start()
    {
        // Items are built once here with their own listeners, so pooling is turned off.
        AllowItemsRenderPooling = false;

        List<GameObject> list = new List<GameObject>();
        // Shared counter cycles the four sprites; with friends hidden every later button shifts
        // one sprite along, e.g. settings takes sprite 0 instead of 1.
        int idxSprite = 0;

        // Isolated players get no friends entry.
        if (ProgressionManager.Instance.PlayerProgression.Isolated == false)
        {
            list.Add(CreateMenuItem("miscmenu_friends", () =>
                {
                    MenuManager.Instance.PushMenu("FriendMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
                }, _buttonSpriteList[idxSprite++ % 4]));
        }

        list.Add(CreateMenuItem("miscmenu_game_settings", OpenSettings, _buttonSpriteList[idxSprite++ % 4]));
        list.Add(CreateMenuItem("miscmenu_redeemcode", HandleShowRedeemPopUp, _buttonSpriteList[idxSprite++ % 4]));
        list.Add(CreateMenuItem("miscmenu_support_menu_button", () =>
            {
                MenuManager.Instance.PushMenu("SupportMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
            }, _buttonSpriteList[idxSprite++ % 4]));
        list.Add(CreateMenuItem("miscmenu_language", HandleChooseLanguagePopUp, _buttonSpriteList[idxSprite++ % 4]));
        list.Add(CreateMenuItem("miscmenu_credits", () =>
            {
                MenuManager.Instance.PushMenu("CreditsMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT);
            }, _buttonSpriteList[idxSprite++ % 4]));
        // The transfer entry appears only when the server boot data enables it, and is always
        // last.
        if (UpdateManager.GetLocalRegistry().ServerBootData.version.DeviceTransferEnabled)
        {
            list.Add(CreateMenuItem("miscmenu_deviceTransfer", TryToDeviceTransfer, _buttonSpriteList[idxSprite++ % 4]));
        }

        // The list is final before display, so no change animation is needed.
        ChangeList(list, MenuListScript.ChangeListAnim.None, false);
        // Ready is reported only after the items are in place.
        updateReadystate(true);
    }

    private void TryToDeviceTransfer()
    {
        DeviceTransferManager.Instance.LaunchFeature(null);
    }

    /// <summary>
    /// Creates a button for the misc menu
    /// </summary>
    /// <param name="text">Text key</param>
    /// <param name="action">Light action that will occur on click</param>
    /// <returns></returns>
    GameObject CreateMenuItem(string text, UnityEngine.Events.UnityAction action, Sprite sprite = null)
    {
        // Each item is a new prefab instance carrying the localized text, optional background
        // sprite and click action.
        var go = Utils.InstantiatePrefab("ScreenPrefabs/MiscMenuItem");

        // Without a sprite the prefab's own background stays.
        if (sprite != null)
        {
            var img = Utils.FindComponent<Image>(go, "BGImage");
            img.sprite = sprite;
        }

        Utils.FindComponent<Text>(go, "Text").text = LocalizationManager.Instance.Localize(text);
        go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(action);
        return go;
    }

    /// <summary>
    /// Asks for confirmation before resetting the save data.
    /// </summary>
    void ResetSave()
    {
        // The reset runs only through ResetSaveHandler on the yes answer; no is passed a null
        // handler.
        PopUpManager.Instance.ShowQuestionPopUp("resetsave_confirm_title", "resetsave_confirm_body", "yes_button", "no_button", ResetSaveHandler, null);
    }

    /// <summary>
    /// Shows today's daily news, or a message when there is none.
    /// </summary>
    void HandleOpenDailyNews()
    {
        var todayList = NewsManager.Instance.GetCurrentDailyNews();
        // A null or empty list both fall through to the no-news message.
        if (todayList != null && todayList.Count > 0)
        {
            DailyNewsPopup newPop = PopUpManager.Instance.PushPopup("DailyNewsPopUp") as DailyNewsPopup;
            newPop.Configure(todayList);

        }
        else
        {
            PopUpManager.Instance.ShowMessage("dailynew_nonews_title", "dailynew_nonews_body", "ok_button");
        }
    }

    /// <summary>
    /// Closes the popup and resets the save data.
    /// </summary>
    /// <param name="sender">Unused.</param>
    void ResetSaveHandler(object sender)
    {
        // The question popup is closed before the save is reset.
        PopUpManager.Instance.CloseTopPopup();
        ProgressionManager.Instance.ResetSave();
    }

    static void OpenSettings()
    {
        var settingsPopup = PopUpManager.Instance.PushPopup("SettingsPopup") as SettingsPopupScript;
        settingsPopup.EnableExitDungeonButton(null);
    }

    void HandleShowRedeemPopUp()
    {
        PopUpManager.Instance.PushPopup("RedeemCodePopUp");
    }

    void HandleChooseLanguagePopUp()
    {
        var popup = PopUpManager.Instance.PushPopup("LanguageChoicePopUp") as LanguageChoicePopUp;
        popup.Configure();
    }

    /// <summary>
    /// Flag that checks if @a MenuMonoBehaviour has a top bar.
    /// </summary>
    public override bool NeedHeader
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Flag that checks if @a MenuMonoBehaviour has a bottom bar.
    /// </summary>
    public override bool NeedFooter
    {
        get
        {
            return true;
        }
    }
}

/*
 * Grants a special gift when shown: Start sends the gift as an inbox gameplay message, saves
 * progression and loads a cover image. The popup becomes ready only once the image-loaded callback
 * runs. The claim button closes without validation.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpecialGiftPopup : PopUpGeneric
{
    [SerializeField]
    private Button _claimButton;
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField _body;

    [SerializeField]
    private ContentImage _cover;

    public SpecialGiftPopup()
        : base()
    {
    }

    void Start()
    {
        _isReady = false;
        ResolveGameObject();

        _claimButton.onClick.AddListener(QuitAction);
        // The gift is sent as soon as the popup starts, whether or not the player presses claim.
        InboxManager.Instance.SendGameplayMessage("special_gift_popup_inboxmessage_title", "special_gift_popup_inboxmessage_body", "special_gift_popup_inboxmessage_summary", GlobalGameConfigManager.Instance.GameConfig.SpecialGift, null);
        ProgressionManager.Instance.SaveProgressionToDisk(false);
    }

    void ResolveGameObject()
    {
        _cover.LoadImage("News/xperia_promo.jpg", HandleCoverLoaded);
        _title.LocalizedText = "special_gift_popup_title";
        _body.LocalizedText = "special_gift_popup_body";
    }

    void HandleCoverLoaded(string texName, Texture2D tex)
    {
        // Readiness waits for the cover image, so the popup is displayed only after it has loaded.
        updateReadystate(true);

    }

    public void QuitAction()
    {
        CloseWithNoValidation(null);
    }
}

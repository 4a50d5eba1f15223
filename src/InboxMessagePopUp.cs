/*
 * Shows one inbox message. Configure fills the title, date and body, and picks which buttons to
 * show from the message type and gift. It then sizes the gift and message zones and turns on
 * scrolling only when the content overflows. Ally invites get accept and decline, which reply to
 * the invite through InboxManager; other messages get claim when they carry a gift, and delete
 * otherwise. Actions delete the message through InboxManager, report it through the
 * onMessageDelete callback, then close through the base class.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InboxMessagePopUp : PopUpGeneric
{
    private MessageModel _msg;
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField _dateText;
    [SerializeField]
    private RectTransform _content;
    [SerializeField]
    private RectTransform _messageZone;
    [SerializeField]
    private RectTransform _messageContent;
    [SerializeField]
    private RectTransform _GiftZone;
    [SerializeField]
    private OfferDisplay _offerDisplay;
    [SerializeField]
    private Image _attachmentImage;
    [SerializeField]
    private LocalizedTextField _attachmentDescription;
    [SerializeField]
    private AllyDisplay _allyDisplay;
    [SerializeField]
    private LocalizedTextField _body;
    [SerializeField]
    private Scrollbar _scrollbar;
    [SerializeField]
    private ScrollRect _scrollRect;
    [SerializeField]
    private Button _acceptButton;
    [SerializeField]
    private Button _declineButton;
    [SerializeField]
    private Button _deleteButton;
    [SerializeField]
    private Button _claimButton;
    /// <summary>
    /// Called with the message after it is removed, so the caller can update its own list. It may
    /// be null, which CallMessageDelete checks.
    /// </summary>
    private Utils.CallbackHandler _onMessageDelete;

    public InboxMessagePopUp()
    {
        this._isReady = false;
    }

    private void Start()
    {
        this._acceptButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.OnAcceptClicked));
        this._declineButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.OnDeclineClicked));
        this._deleteButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.OnDeleteClicked));
        this._claimButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.OnClaimClicked));
    }

    public InboxMessagePopUp Configure(MessageModel message, Utils.CallbackHandler onMessageDelete)
    {
        float contentHeight = 0f;
        this._msg = message;
        this._onMessageDelete = onMessageDelete;
        this._title.LocalizedText = this._msg.FormattedTitle;
        // The sent date is shown in local time, using the format string stored under the
        // date_format localization key.
        this._dateText.text = this._msg.sentDate.ToLocalTime().ToString(LocalizationManager.Instance.Localize("date_format"));
        this._body.LocalizedText = this._msg.FormattedBody;
        // Running content height: body text plus 20 of padding, and later the sender display
        // height for invites.
        contentHeight = this._body.preferredHeight + 20f;
        // All four buttons start hidden; the switch below turns on only the ones this message type
        // needs.
        this._deleteButton.gameObject.SetActive(false);
        this._acceptButton.gameObject.SetActive(false);
        this._declineButton.gameObject.SetActive(false);
        this._claimButton.gameObject.SetActive(false);
        switch (this._msg.MsgType)
        {
            // Ally invites show the sender with accept and decline; every other type shows claim
            // when there is a gift, else delete.
            case InboxMessageType.InviteRequest:
                this._allyDisplay.SetAlly(this._msg.Sender);
                this._allyDisplay.gameObject.SetActive(true);
                contentHeight += (this._allyDisplay.transform as RectTransform).sizeDelta.y;
                this._acceptButton.gameObject.SetActive(true);
                this._declineButton.gameObject.SetActive(true);
                break;
            default:
                this._allyDisplay.gameObject.SetActive(false);
                if (this._msg.Gift != null)
                {
                    this._claimButton.gameObject.SetActive(true);
                }
                else
                {
                    this._allyDisplay.gameObject.SetActive(false);
                    this._deleteButton.gameObject.SetActive(true);
                }
                break;
        }
        // Must run before the message zone is sized, because that size subtracts the gift zone
        // height set here. With a 1000 high content area and a 400 high gift zone, the message
        // zone gets 1000 - 400 - 50 = 550.
        this.ConfigureGift(this._msg.Gift);
        this._messageZone.sizeDelta = new Vector2(this._messageZone.sizeDelta.x, this._content.sizeDelta.y - this._GiftZone.sizeDelta.y - 50f);
        this._messageContent.sizeDelta = new Vector2(this._messageContent.sizeDelta.x, contentHeight);
        // Scrolling and the scrollbar are enabled only when the content is at least as tall as the
        // scroll view; shorter messages stay fixed.
        bool scrollable = contentHeight >= (this._scrollRect.transform as RectTransform).sizeDelta.y;
        this._scrollbar.gameObject.SetActive(scrollable);
        this._scrollRect.vertical = scrollable;
        this.updateReadystate(true);
        return this;
    }

    public override void OnPopUpOpened()
    {
        // The coroutine waits for the end of the frame so layout is done first. A normalized
        // position of 1 puts the view at the top.
        this.StartCoroutine(this.iFocusOn(1f));
    }

    private IEnumerator iFocusOn(float x)
    {
        yield return new WaitForEndOfFrame();
        this._scrollRect.verticalNormalizedPosition = x;
        yield break;
    }

    /// <summary>
    /// With no gift, the zone collapses to zero height and stays hidden. Otherwise the pop-up
    /// registers with LoadingManager, and the zone is shown only once the first item's image loads,
    /// in onAttachmentSpriteLoaded.
    /// </summary>
    private void ConfigureGift(Gift gift)
    {
        if (gift == null)
        {
            this._GiftZone.sizeDelta = new Vector2(this._GiftZone.sizeDelta.x, 0f);
            this._GiftZone.gameObject.SetActive(false);
            return;
        }
        LoadingManager.Instance.RegisterObjectToLoad(this);
        this._offerDisplay.InitWithValuable(gift.Items[0], new ImageManager.ImageLoadFinishedHandler(this.onAttachmentSpriteLoaded), true);
        if (gift.Items[0].MonsterValuable == null)
        {
            this._offerDisplay.Image.transform.localPosition = new Vector3(-7f, 1f, 0f);
        }
        // A single item shows the caption as it is. Several items get a localized header line,
        // followed by the caption in a colored span.
        if (gift.Items.Count == 1)
        {
            this._attachmentDescription.text = gift.GiftContentCaption;
        }
        else
        {
            string str = LocalizationManager.Instance.Localize("inboxmenu_contentattachment") + "\n<color=#9C592D>";
            str += gift.GiftContentCaption;
            this._attachmentDescription.text = str + "</color>";
        }
        float preferredHeight = this._attachmentDescription.preferredHeight;
        // The zone height is the caption's text height plus 280, so a caption 60 high gives a zone
        // 340 high.
        preferredHeight += 280f;
        this._GiftZone.sizeDelta = new Vector2(this._GiftZone.sizeDelta.x, preferredHeight);
    }

    /// <summary>
    /// Pairs with the RegisterObjectToLoad call in ConfigureGift, and reveals the gift zone that
    /// ConfigureGift left hidden.
    /// </summary>
    private void onAttachmentSpriteLoaded(string texName, Texture2D tex)
    {
        LoadingManager.Instance.ReportObjectLoaded(this);
        this._GiftZone.gameObject.SetActive(true);
    }

    /// <summary>
    /// Closes as a decline; the delete and decline buttons both end here.
    /// </summary>
    public void QuitAction()
    {
        base.OnPopUpDeclined();
        base.OnPopUpClosed();
    }

    private void CallMessageDelete()
    {
        if (this._onMessageDelete != null)
        {
            this._onMessageDelete(this._msg);
        }
    }

    private void OnClaimClicked()
    {
        // When CanClaim is false, a mini shop about missing room is shown instead and the message
        // is kept.
        if (this._msg.Gift.CanClaim())
        {
            // Items are credited only when DeleteMessage returns true. The pop-up still validates,
            // closes and saves either way.
            if (InboxManager.Instance.DeleteMessage(this._msg))
            {
                // The VIP level is read before crediting, so a rise caused by these items can be
                // detected after the loop.
                int currentVIPLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;
                this.CallMessageDelete();
                using (List<Valuable>.Enumerator enumerator = this._msg.Gift.Items.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Valuable current = enumerator.Current;
                        // Plain messages log non-monster items as InboxGift with the message
                        // title. Any other message type logs every item as AllyGift.
                        if (current.ItemType != ValuableType.Monster && this._msg.MsgType == InboxMessageType.Message)
                        {
                            AnalyticsManager.Instance.TrackResource(TransactionType.Credit, current.ItemString, current.Amount, "InboxGift", this._msg.Title);
                        }
                        if (this._msg.MsgType != InboxMessageType.Message)
                        {
                            AnalyticsManager.Instance.TrackResource(TransactionType.Credit, current.ItemString, current.Amount, "AllyGift", current.ItemString);
                        }
                        OfferManager.Instance.CreditValuable(current, true, true);
                        MenuManager.Instance.HeaderPanel.UpdateHeader(0f);
                    }
                }
                // When crediting raised the VIP level, a level-up pop-up is pushed and given the
                // previous level.
                if (ProgressionManager.Instance.PlayerData.CurrentVIPLevel > currentVIPLevel)
                {
                    VIPLevelUpPopup vipLevelUpPopup = PopUpManager.Instance.PushPopup("VIPLevelUpPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as VIPLevelUpPopup;
                    vipLevelUpPopup.InitializeText(currentVIPLevel);
                }
            }
            base.OnPopUpValidated();
            base.OnPopUpClosed();
            ProgressionManager.Instance.SaveProgressionToDisk(false);
        }
        else
        {
            PopUpManager.Instance.ShowMiniShop("scorecard_not_enough_room_title", "scorecard_not_enough_room_body", "BoxSlotMiniShop", "NotEnoughSlotInClaimGift", PopUpManager.EPopUpAnimation.ScaleUp, 0f);
        }
        // Runs on both the claim path and the no-room path.
        ProgressionManager.Instance.PlayerData.NotifyQuestCompletion();
    }

    private void OnAcceptClicked()
    {
        // When there is no room for another friend, the allies-list-full pop-up is shown further
        // down and this pop-up stays open.
        if (FriendManager.Instance.EnoughFriendRoom())
        {
            bool isAlreadyFriend = false;
            // Read before ReplyToInvite is called. The gift is credited only if the sender was not
            // already in the friend history.
            bool inFriendHistoric = FriendManager.Instance.IsInFriendHistoric(this._msg.Sender.objectId);
            if (InboxManager.Instance.ReplyToInvite(this._msg.Sender, true, out isAlreadyFriend, false))
            {
                if (InboxManager.Instance.DeleteMessage(this._msg))
                {
                    if (!inFriendHistoric && this._msg.Gift != null)
                    {
                        using (List<Valuable>.Enumerator enumerator = this._msg.Gift.Items.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                Valuable current = enumerator.Current;
                                OfferManager.Instance.CreditValuable(current, true, true);
                            }
                        }
                    }
                    // The delete callback fires only when DeleteMessage succeeds, but the pop-up
                    // closes after any successful reply.
                    this.CallMessageDelete();
                }
                base.OnPopUpValidated();
                base.OnPopUpClosed();
            }
            // isAlreadyFriend comes with a true reply, handled above; only a reply that
            // failed with it set would still delete the message and close here.
            else if (isAlreadyFriend)
            {
                InboxManager.Instance.DeleteMessage(this._msg);
                base.OnPopUpValidated();
                base.OnPopUpClosed();
            }
            return;
        }

        AlliesListFullPopUp alliesListFullPopUp = PopUpManager.Instance.PushPopup("AlliesListFullPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as AlliesListFullPopUp;
        alliesListFullPopUp.Configure(new PopUpGeneric.CallbackHandler(this.HandleAlliesOkClicked), new PopUpGeneric.CallbackHandler(this.HandleAlliesGotoAllies), null, null);
    }

    /// <summary>
    /// Dismissing the full-list pop-up leaves this message pop-up open, with the invite unchanged.
    /// </summary>
    private void HandleAlliesOkClicked(object sender)
    {
    }

    /// <summary>
    /// Closes this pop-up before switching to the friend menu.
    /// </summary>
    private void HandleAlliesGotoAllies(object sender)
    {
        base.OnPopUpClosed();
        MenuManager.Instance.GotoMenu("FriendMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
    }

    private void OnDeclineClicked()
    {
        // The callback, analytics and decline reply run only if the message was deleted; the
        // pop-up closes in either case.
        if (InboxManager.Instance.DeleteMessage(this._msg))
        {
            this.CallMessageDelete();
            bool isAlreadyFriend = false;
            AnalyticsManager.Instance.TrackDesign("AnswerReceivedInvite", new string[]
            {
                "Confirm",
                "false"
            });
            InboxManager.Instance.ReplyToInvite(this._msg.Sender, false, out isAlreadyFriend, false);
        }
        this.QuitAction();
    }

    private void OnDeleteClicked()
    {
        // The DeleteMessage result is ignored: the callback runs and the pop-up closes either way.
        InboxManager.Instance.DeleteMessage(this._msg);
        this.CallMessageDelete();
        this.QuitAction();
    }
}

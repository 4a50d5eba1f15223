using System;

using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/* ----------------
* CLASSES
*/
public class InboxSyncParam
{
    /// <summary>
    /// Fields stay null, and lastPersonalMsg stays DateTime.MinValue, when GetSyncInboxParam cannot
    /// fill them.
    /// </summary>
    public string platform;
    public DateTime lastPersonalMsg;
    public OutboxModel msgsToSend;
}

// Data needed the the old backend
public class InboxSyncData
{
	/// <summary>
	/// A false value makes the sync handler clear the completion callback and show the reset popup.
	/// </summary>
	public bool authFlag = true; // needs to be true for backward campatibility. it will be false if the checksum doesnt match

    public bool invalidClientTime;
    /// <summary>
    /// Read only when invalidClientTime is true.
    /// </summary>
    public DateTime serverTime = DateTime.MinValue;

    public InboxSyncResult syncInboxResult;
}
public class InboxSyncResult
{
    /// <summary>
    /// Passed to OutBox.Cleanup before incoming messages are processed.
    /// </summary>
    public int lastMsgSentGID;

    public InboxModel personalMsgs;
    /// <summary>
    /// May be null. It is ignored until the tutorial is complete.
    /// </summary>
    public InboxModel globalMsgs;
}
/* -------------------------------*/
public class InboxMessageItem : PoolableMonoBehaviour
{
    /// <summary>
    /// Rows come from the pool, so SetMessage must reset every part it shows. The click listener is
    /// added only once, in Start, per object.
    /// </summary>
    [SerializeField] private Image _notifImage;
    [SerializeField] private Image _offerImage;
    [SerializeField] private LocalizedTextField _summary;
    [SerializeField] private Image _bgPicto;
    [SerializeField] private Text _sentDateText;
    
    private MessageModel _message;
    private InboxMenuScript _menu;

    [SerializeField] private Button _button;
    [SerializeField]private LocalizedTextField _amount;
      

    public MessageModel Message
    {
        get { return _message; }
    }

    public Image ImageOfGift
    {
        get { return _offerImage; }
    }

    // Use this for initialization
    void Start()
    {
        _button.onClick.AddListener(OnOpenClicked);
    }


    void SetMessage(MessageModel message, InboxMenuScript menu)
    {
        _message = message;
        _menu = menu;
        _button.gameObject.SetActive(true);
        _summary.LocalizedText = message.FormattedSummary; 
        SetDate(message.sentDate);
        
        _amount.text = string.Empty;
        _amount.gameObject.SetActive(false);
        if (message.Gift != null)
        {
            _notifImage.gameObject.SetActive(false);
            // Only the first gift item is displayed, so a gift must hold at least one item.
            gameObject.GetComponent<OfferDisplay>().InitWithValuable(message.Gift.Items[0],  null,true);
            //Hide amount text if its a monster or
            //if there is more than one items in a gift
            if (message.Gift.Items.Count > 1 || message.Gift.Items[0].Amount.Value == 1)
            {
                _amount.gameObject.SetActive(false);
            }
            else
            {
                _amount.gameObject.SetActive(true);
                //get valuable value
                float amt = message.Gift.Items[0].Amount;

                //adjust the amt in hundreds
                _amount.text = amt < 10000
                    ? message.Gift.Items[0].Amount.ToString()
                    : (amt/1000F).ToString("#.#") + "K";
            }
            if (message.Gift.Items[0].MonsterValuable == null)
            {
                _offerImage.transform.localScale = new Vector3(1.2F,1.2F,1);
                _offerImage.transform.localPosition = new Vector3(-7,1,0);
            }
        }
        else if (!string.IsNullOrEmpty(message.Image))
        {
            _notifImage.gameObject.SetActive(false);
            gameObject.GetComponent<OfferDisplay>().Init(string.Empty, message.Image, true);
            _offerImage.transform.localScale = new Vector3(1.2f, 1.2F, 1);
            _offerImage.transform.localPosition = new Vector3(-7, 1, 0);
        }
        else
        {
            _notifImage.gameObject.SetActive(true);
        }
    }
    
    void SetDate(DateTime dateTime)
    {
        // sentDate must be UTC, as set by SendGameplayMessage, or the age is off by the UTC
        // offset.
        TimeSpan ago = DateTime.UtcNow.Subtract(dateTime);
        string localized = LocalizationManager.Instance.Localize("inboxmenu_timeago");
        // The "inboxmenu_timeago" text needs a {0} placeholder for the formatted duration.
        _sentDateText.text = String.Format(localized, LocalizationManager.Instance.LocalizeTime(ago, false, true));
    }

    public void OnOpenClicked()
    {
        InboxMessagePopUp messagePopUp = PopUpManager.Instance.PushPopup("InboxMessagePopUp", 0, PopUpManager.EPopUpAnimation.ScaleUp) as InboxMessagePopUp;
        messagePopUp.Configure(_message, OnMessageDelete);

    }

    private void OnMessageDelete(object sender)
    {
        _menu.DeleteMessage(_message, this);
    }

    public static InboxMessageItem Instantiate(MessageModel message, InboxMenuScript menu)
    {
        InboxMessageItem item = PoolManager.Instance.Instantiate("ScreenPrefabs/InboxMessageItem").GetComponent<InboxMessageItem>();
        item.SetMessage(message,menu);
        return item;
    }

    public override void BeginService()
    {
        // Re-enables input each time the row is taken from the pool.
        Utils.SetInputEventsEnables(gameObject, true);
    }

    public override void EndService()
    {

    }
}

/// <summary>
/// An inbox: the player's personal one (saved with the progression) or the global one (saved in
/// GlobalInboxCache.json). LastReceived is the sent date of the newest server message, from which
/// the next sync asks for personal messages.
/// </summary>
[Serializable]
public class InboxModel
{
    public System.Collections.Generic.List<MessageModel> Messages = new System.Collections.Generic.List<MessageModel>();

    public DateTime LastReceived = DateTime.MinValue;

    /// <summary>
    /// Adds a message made by the game; it does not move LastReceived, which follows the server.
    /// </summary>
    public void AddMessage(MessageModel message)
    {
        Messages.Add(message);
    }

    /// <summary>
    /// Merges the messages of a sync: adds those not already held (same sender and non-zero GID)
    /// and moves LastReceived to the newest of them.
    /// </summary>
    public void UpdateMessages(InboxModel incoming)
    {
        if (incoming == null || incoming.Messages == null)
        {
            return;
        }

        foreach (MessageModel message in incoming.Messages)
        {
            if (message == null)
            {
                continue;
            }

            // GID 0 is an unnumbered message, never taken for a duplicate.
            if (message.GID == 0 || !Messages.Exists(held => held.GID == message.GID && SameSender(held.Sender, message.Sender)))
            {
                Messages.Add(message);
            }

            if (message.sentDate > LastReceived)
            {
                LastReceived = message.sentDate;
            }
        }

        if (incoming.LastReceived > LastReceived)
        {
            LastReceived = incoming.LastReceived;
        }
    }

    private static bool SameSender(Ally a, Ally b)
    {
        if (a == null || b == null)
        {
            return a == b;
        }
        return a.objectId == b.objectId;
    }
}

/*
 * Lets the player pick one greeting type from a snapping scroll list and send it to one or more
 * allies after a confirmation question. Configure builds one cell per GreetingType enum value and
 * keeps the enum names in _itemList, so the scroll's chosen index maps back to a type through
 * Enum.Parse. Sending opens a question popup. Accepting sends to each recipient whose cooldown has
 * passed, while declining only records analytics; both then close this popup. Configure must run
 * before sending, because the handlers read _recipients and _itemList.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DG.Tweening;
using GameAnalyticsSDK;
using UnityEngine.UI;

public class SendGreetingPopUp : PopUpGeneric
{
    [SerializeField]
    private GameObject _cellPrefab;
    [SerializeField]
    private GridLayoutGroup _grid;
    [SerializeField]
    private ScrollRectSnapping _scroll;
    [SerializeField]
    private Button _exitButton;
    [SerializeField]
    private Button _SendButton;

    private List<Ally> _recipients;
    private List<string> _itemList;
    /// <summary>
    /// Index into _itemList of the snapped cell.
    /// </summary>
    public int Result { get { return _scroll.ChosenIndex; } }

    public SendGreetingPopUp()
        : base()
    {
        _isReady = false;
    }

    void Start()
    {
        _SendButton.onClick.AddListener(SendClicked);
        _exitButton.onClick.AddListener(OnPopUpClosed);
    }

    void SendClicked()
    {
        // One recipient shows the nickname wrapped in a rich-text color; more show only the count.
        // The greeting text uses the same lower-cased enum name plus "_body" key that the cells
        // display.
        string alliesPreview = _recipients.Count == 1 ? "<color=#9C592D>" + _recipients[0].nickname + "</color>" : _recipients.Count.ToString();
        string valMessage = string.Format(LocalizationManager.Instance.Localize("sendgreeting_confirm_body", _recipients.Count), LocalizationManager.Instance.Localize(_itemList[Result].ToLower() + "_body"), alliesPreview);
        PopUpManager.Instance.ShowQuestionPopUp("sendgreeting_confirm_title", valMessage, "accept_button", "decline_button", SendAndClosePopUp, ClosePopUp, PopUpManager.EPopUpAnimation.ScaleUp);
    }

    private void ClosePopUp(System.Object sender)
    {
        // Decline callback of the question popup: parses the chosen name back into a GreetingType
        // for analytics, and the event name switches on a recipient count of at most one.
        InboxManager.GreetingType result = (InboxManager.GreetingType)Enum.Parse(typeof(InboxManager.GreetingType), _itemList[Result]);
        AnalyticsManager.Instance.TrackDesign(_recipients.Count <= 1 ? "SendMessageToAlly" : "SendMessageToAllAllies", new string[] 
            { "Confirmed", "false", "Message", result.ToString() });

        OnPopUpDeclined();
        OnPopUpClosed();
    }

    public override void OnPopUpOpened()
    {
        base.OnPopUpOpened();
        // Each opening resets the selection to the first greeting.
        _scroll.SetCurrentIndex(0);
    }

    void SendAndClosePopUp(System.Object sender)
    {
        // The confirmation question is the top popup at this point, so it is closed before this
        // popup.
        PopUpManager.Instance.CloseTopPopup();

        InboxManager.GreetingType result = (InboxManager.GreetingType)Enum.Parse(typeof(InboxManager.GreetingType), _itemList[Result]);
        AnalyticsManager.Instance.TrackDesign(_recipients.Count <= 1 ? "SendMessageToAlly" : "SendMessageToAllAllies", new string[]
            { "Confirmed", "true", "Message", result.ToString() });
        
        foreach (Ally ally in _recipients)
        {
            // tsCooldown is now minus (last send plus HourBetweenMessages hours). With 24 hours, a
            // send 30 hours ago gives +6 h, so the greeting is sent and stamped; a send 10 hours
            // ago gives −14 h and that ally is skipped, although the analytics above counted every
            // recipient.
            TimeSpan tsCooldown = DateTime.UtcNow.Subtract(ally.lastMsgSent.AddHours(GlobalGameConfigManager.Instance.GameConfig.HourBetweenMessages));
            if (tsCooldown.Ticks >= 0)
            {
                ally.lastMsgSent = DateTime.UtcNow;
                InboxManager.Instance.SendGreeting(ally.playerInbox, result);
            }
        }
        OnPopUpValidated();
        OnPopUpClosed();
    }

    /// <summary>
    /// Single-ally overload that wraps the ally in a list.
    /// </summary>
    public SendGreetingPopUp Configure(Ally recipients){
        List<Ally> allyReceivers = new List<Ally>();
        allyReceivers.Add(recipients);
        return Configure(allyReceivers);
    }
    public SendGreetingPopUp Configure(List<Ally> recipients)
    {
        // Without a prefab nothing is built and the lists stay unset, yet the popup is still
        // marked ready below.
        if (_cellPrefab != null)
        {
            _recipients = recipients;

            _itemList = new List<string>();
            foreach (InboxManager.GreetingType item in Enum.GetValues(typeof(InboxManager.GreetingType)))
            {
                _itemList.Add(item.ToString());
            }

            int itemNumber = _itemList.Count;
            RectTransform gridTransform = _grid.transform as RectTransform;
            RectTransform gridParentTransform = _scroll.transform as RectTransform;

            // The grid is sized first from the prefab width and the scroll height, so its height
            // is the scroll height times the item count; once the scroll is configured, the cell
            // size is replaced by the prefab's sizeDelta.
            _grid.cellSize = new Vector2((_cellPrefab.transform as RectTransform).rect.width, gridParentTransform.sizeDelta.y);
            gridTransform.sizeDelta = new Vector2(gridParentTransform.sizeDelta.x, gridParentTransform.sizeDelta.y * itemNumber);
            gridTransform.localPosition = Vector2.zero;

            _scroll.Configure(_itemList.Count);
            _grid.cellSize = (_cellPrefab.transform as RectTransform).sizeDelta;

            for (int i = 0; i < _itemList.Count; i++)
            {
                GameObject cell = Instantiate(_cellPrefab) as GameObject;
                LocalizedTextField cellTextField = cell.GetComponentInChildren<LocalizedTextField>();

                // The first cell hides its "PanelTop" child when it has one.
                if (i == 0)
                {
                    Transform topPanel = cell.transform.FindChild("PanelTop");
                    if (topPanel != null)
                    {
                        topPanel.gameObject.SetActive(false);
                    }
                }
                cellTextField.LocalizedText = _itemList[i].ToLower() + "_body";
                // Parenting keeps the world position, then z and scale are reset so the cell lies
                // flat at unit scale in the grid.
                cell.transform.SetParent(_grid.transform, true);
                cell.transform.localPosition = new Vector3(cell.transform.localPosition.x, cell.transform.localPosition.y, 0);
                cell.transform.localScale = Vector3.one;
            }
        }

        updateReadystate(true); // Display the pop up
        return this;
    }
    
    public override bool NeedBackgroundFade
    {
        get { return true; }
    }
}

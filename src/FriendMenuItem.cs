/*
 * One row of the friend list, either an accepted ally or a pending invite. Instantiate loads the
 * prefab and Configure fills it. Tapping the row opens a greeting popup that saves progression
 * when closed. The delete button asks for confirmation, then declines any invite, removes the ally
 * from both friend lists, saves, and tells the owning FriendMenuScript to drop the row and
 * recount.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class FriendMenuItem : IListItem
{
    [SerializeField]
    private GameObject _slidingPanel;
    [SerializeField]
    private AllyDisplay _allyDisplay;
    [SerializeField]
    private Text _lastActiveTime;
    [SerializeField]
    private Button _deleteButton;
    [SerializeField]
    private GameObject _pending;

    private FriendMenuScript _friendScript;
    private Ally _definition;
    private bool _pendingState;

    // Use this for initialization
    private void Start()
    {
        _deleteButton.onClick.AddListener(OnDeleteClicked);
        _deleteButton.enabled = true;
        _deleteButton.interactable = true;
    }

    /// <summary>
    /// Pending rows show the pending marker in place of the last-active time. The ally and owner
    /// are kept for the click and delete handlers.
    /// </summary>
    public void Configure(Ally def, FriendMenuScript friendScript, bool pending)
    {
        _friendScript = friendScript;
        _pendingState = pending;
        _definition = def;

        _allyDisplay.SetAlly(def);
        if (pending)
        {
            _pending.SetActive(true);
            _lastActiveTime.gameObject.SetActive(false);
        }
        else
        {
            _pending.SetActive(false);
            _lastActiveTime.gameObject.SetActive(true);
            // Age of the ally's last update. An updatedAt in the future yields a negative span.
            TimeSpan oldTs = DateTime.UtcNow - _definition.updatedAt;
            Debug.Log(_definition.nickname + " : oldDate" + oldTs);
            if (oldTs.TotalHours >= 1)
            {
                // From one hour on, minutes are rounded down to a quarter hour and seconds
                // dropped. For example, 2 h 37 m 12 s becomes 2 h 30 m 0 s.
                oldTs = new TimeSpan(oldTs.Days, oldTs.Hours, oldTs.Minutes - (oldTs.Minutes % 15), 0, 0);
                Debug.Log(_definition.nickname + " : newDate" + oldTs);
            }
            // A negative age skips the rounding above because TotalHours is below 1, and is then
            // clamped to zero.
            if (oldTs.Ticks < 0)
            {
                oldTs = new TimeSpan(0);
            }
            _lastActiveTime.text = LocalizationManager.Instance.Format("friendmenu_lastactiveago", LocalizationManager.Instance.LocalizeTime(oldTs));
        }
    }

    public static FriendMenuItem Instantiate(Ally ally, FriendMenuScript friendScript, bool pending = false)
    {
        var go = Utils.InstantiatePrefab("ScreenPrefabs/FriendMenuItem");
        var result = go.GetComponent<FriendMenuItem>();
        result.Configure(ally, friendScript, pending);
        return result;
    }

    public void OnItemClicked()
    {
        SendGreetingPopUp popUp = PopUpManager.Instance.PushPopup("SendGreetingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as SendGreetingPopUp;
        popUp.Configure(_definition);
        popUp.PopUpClosed += PopUpClosed;
    }

    private void PopUpClosed(object sender)
    {
        ProgressionManager.Instance.SaveProgressionToDisk();
    }

    private void OnDeleteClicked()
    {
        // Title and body keys switch on pending state. The nickname is wrapped in a green color
        // tag inside the localized body.
        string message = LocalizationManager.Instance.Format(_pendingState ? "friendmenu_deletependingfriend_body" : "friendmenu_deletefriend_body", "<color=#00AA00>" + _definition.nickname + "</color>");
        PopUpManager.Instance.ShowQuestionPopUp(_pendingState ? "friendmenu_deletependingfriend_title" : "friendmenu_deletefriend_title", message, "ok_button", "cancel_button", OnDelete, null, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
    }


    /// <summary>
    /// Declines any invite for this ally and removes it from the friend lists under both flags.
    /// Progression is saved before the owning list removes this row and recounts.
    /// </summary>
    private void OnDelete(object sender)
    {
        AnalyticsManager.Instance.TrackDesign("DeleteAlly");
        bool needResync;
        InboxManager.Instance.ReplyToInvite(_definition, false, out needResync, false);
        FriendManager.Instance.RemoveFriend(_definition.objectId, true);
        FriendManager.Instance.RemoveFriend(_definition.objectId, false);
        ProgressionManager.Instance.SaveProgressionToDisk();
        _friendScript.DeleteItem(gameObject);
        _friendScript.UpdateCounter();
    }

    /// <summary>
    /// Exposes the sliding panel as the part of the row the list code moves.
    /// </summary>
    public override GameObject GetMovablePanel()
    {
        return _slidingPanel;
    }
}

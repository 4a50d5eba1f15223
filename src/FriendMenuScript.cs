/*
 * Friend menu screen built on the shared list script. Awake creates a sub-header from a prefab;
 * Start looks up its counter and ally-code labels, and OnDestroy destroys it. RefreshFriendList
 * rebuilds one row per friend followed by one per pending invite, hands them to the base list,
 * toggles the empty-state panel and writes the "count/max" counter. Leaving the menu starts an
 * inbox sync behind a loading popup when the outbox holds messages.
 */
#region using

using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

#endregion

/**
* Script du menu amis
*/

public class FriendMenuScript : MenuListScript
{
    [SerializeField]
    private GameObject _noFriendPanel;

    private Text _allyCode;
    [SerializeField]
    private Button _addFriend;

    private List<Ally> _friendList;

    private Text _counterText;

    public override bool NeedHeader { get { return false; } }

    public override bool NeedFooter { get { return true; } }

    private void Awake()
    {
        var subHeaderPrefab = Resources.Load("ScreenPrefabs/FriendMenuSubHeader") as GameObject;
        // Created in Awake so the sub-header already exists when Start searches it for labels.
        _subHeader = Instantiate(subHeaderPrefab);
    }

    // Use this for initialization
    private void Start()
    {
        // Must be found before RefreshFriendList, whose UpdateCounter call writes this label.
        _counterText = Utils.FindComponent<Text>(_subHeader, "Counter");

        _addFriend.onClick.AddListener(ShowAddAllyPopUp);

        RefreshFriendList();
        updateReadystate(true);

        _allyCode = Utils.FindComponent<Text>(_subHeader, "AllyCode");
        string allycode = GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode);
        if (!string.IsNullOrEmpty(allycode))
        {
            _allyCode.text = string.Format(LocalizationManager.Instance.Localize("friendmenu_allycode"), allycode);
        }
        else
        {
            // An empty or missing code shows a red not-found message in place of the formatted
            // code.
            _allyCode.text = "<color=red>" + LocalizationManager.Instance.Localize("friendmenu_yourallycodenotfound") + "</color>";
        }
    }

    public override void OnMenuLeaving()
    {
        // No sync is started, and no loading popup is shown, when the outbox is empty.
        if (InboxManager.Instance.OutBox.Messages.Count > 0)
        {
            LoadingPopUp lpop = PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp;
            lpop.Configure("synchronization_info");
            InboxManager.Instance.SyncInboxes(PopUpManager.Instance.CloseAllCallback, true);
        }
    }


    public void UpdateCounter()
    {
        // Pending invites count against the limit too. For example, 3 friends and 2 invites with a
        // maximum of 20 shows "5/20".
        int current = ProgressionManager.Instance.PlayerData.Friends.Count + ProgressionManager.Instance.PlayerData.PendingInvites.Count;
        _counterText.text = current.ToString() + "/" + ProgressionManager.Instance.PlayerData.FriendsMax.ToString();
    }

    /**
     * AC is 15 alphanumeric with a dash after the 5th and the 11th character.
     */
    public static string GenerateAllyCodeFromString(string allyCode)
    {
        // Only a 15-character code is dashed; null, empty or other lengths are returned unchanged.
        // For example, "ABCDE12345FGHIJ" becomes "ABCDE-12345FGHIJ", then the second insert at 11,
        // which counts the first dash, gives "ABCDE-12345-FGHIJ".
        if (!string.IsNullOrEmpty(allyCode) && allyCode.Length == 15)
        {
            allyCode = allyCode.Insert(5, "-");
            allyCode = allyCode.Insert(11, "-");
        }
        return allyCode;
    }

    private void OnDestroy()
    {
        if (_subHeader != null)
        {
            Destroy(_subHeader);
            _subHeader = null;
        }
    }

    // ------------------------------------------------------------------------------------------

    public void RefreshFriendList(GameObject focusOn = null)
    {
        // Runs before PendingInvites is read so the rows reflect the cleaned list.
        ProgressionManager.Instance.CleanPendingInvites();
        _friendList = ProgressionManager.Instance.PlayerData.Friends;
        List<Ally> pendinglist = ProgressionManager.Instance.PlayerData.PendingInvites;
        List<GameObject> newFriendList = new List<GameObject>();
        int focusOnIndex = 0;
        if (focusOn != null)
        {
            // Index in the old rows. A row not found gives -1, which the clamp below turns into 0.
            focusOnIndex = _itemGOList.IndexOf(focusOn);
        }

        foreach (Ally ally in _friendList)
        {
            GameObject go = FriendMenuItem.Instantiate(ally, this).gameObject;
            newFriendList.Add(go);
        }

        foreach (Ally ally in pendinglist)
        {
            GameObject go = FriendMenuItem.Instantiate(ally, this, true).gameObject;
            newFriendList.Add(go);
        }

        if (newFriendList.Count > 0)
        {
            // The focus is clamped into the new list. For example, old index 7 with 5 new rows
            // focuses row 4.
            ChangeList(newFriendList, ChangeListAnim.None, Mathf.Clamp(focusOnIndex, 0, newFriendList.Count - 1));
        }
        else
        {
            ChangeList(newFriendList, ChangeListAnim.None, false);
        }

        // The empty-state panel shows only when there are neither friends nor pending invites.
        _noFriendPanel.SetActive(newFriendList.Count == 0);

        UpdateCounter();
    }

    private void ShowAddAllyPopUp()
    {
        EnterAllyCodePopUp popUp = PopUpManager.Instance.PushPopup("EnterAllyCodePopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as EnterAllyCodePopUp;
        // Opens the code entry popup with an empty prefilled code.
        popUp.Configure(string.Empty);
    }
}

/*
 * Lists the allies the player can pick, one AllySelectionMenuItem row each, under the menu's own
 * sub-header with a back button. Awake creates the sub-header. Start then resolves the back button
 * and either asks the server to sync friends and allies or builds the list straight away. Both
 * paths end in ConfigureAfterSync, which reads allies from AlliesCacheManager, fills the scroll
 * list and marks the menu ready. The current tutorial step decides which allies are listed and
 * whether the list can scroll.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AllySelectionMenu : MenuListScript
{
    [SerializeField] private GameObject _SubHeaderPrefab;
    [SerializeField] private GameObject _allySelectionItemPrefab;

    private Button _backButton;

    private List<Ally> _allyList;

    private List<GameObject> _itemsList;


    #region Monobehaviour

    void Awake()
    {
        _itemsList = new List<GameObject>();

        // The sub-header must exist before Start, because ResolveGameObjects looks up the back
        // button inside it.
        if (_SubHeaderPrefab == null)
        {
            _SubHeaderPrefab = Resources.Load("ScreenPrefabs/AllySelectionMenuSubHeader") as GameObject;
        }

        if (_subHeader == null)
        {
            _subHeader = Instantiate(_SubHeaderPrefab);
        }
    }

    private LoadingPopUp _syncWaitPopUp;

    void Start()
    {


        _syncWaitPopUp = PopUpManager.Instance.GetLoadingPopup();

        ResolveGameObjects();

        // The server sync is skipped while the tutorial is unfinished and whenever the ally cache
        // reports that it needs no sync.
        if (AlliesCacheManager.Instance.CacheNeedsSync() && TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            ProgressionSyncParams syncParams = new ProgressionSyncParams();

            // add allyRegistration if available
            AllyRegistration reg = GameServerManager.GetAllyRegistration(ProgressionManager.Instance.PlayerProgression);
            // The player's own registration is sent only when it has both a leader monster and a
            // nickname, and the exclusion list is sent only together with it.
            if (reg.leaderMonster != null && !string.IsNullOrEmpty(reg.nickname))
            {
                syncParams.allyRegistration = reg;

                // exlude our own objectId as well
                syncParams.excludeAllies = AlliesCacheManager.Instance.GenerateExcludedAlliesList();
            }

            // add the friend list
            List<string> friendOwnerObjectIds = new List<string>();
            foreach (Ally friend in ProgressionManager.Instance.PlayerData.Friends)
            {
                friendOwnerObjectIds.Add(friend.objectId);
            }

            ConfigRegistry reg2 = UpdateManager.GetLocalRegistry();
            // The timeout is 10 seconds unless the server boot config supplies
            // RequestsValidationTimeOut; both levels of that config may be null.
            float timeout = 10f;
            if (reg2.ServerBootData != null)
            {
                if (reg2.ServerBootData.config != null)
                {
                    timeout = reg2.ServerBootData.config.RequestsValidationTimeOut;
                }
            }

            
            syncParams.friendsList = friendOwnerObjectIds;

		    GameCommandManager.RunGameCommand<SyncResult>("SyncFriendsAndAllies", syncParams, SyncFriendsAndAlliesCallback_NewBackend, false, timeout);
        }
        else
        {
            ConfigureAfterSync();
        }
    }

    void SyncFriendsAndAlliesCallback_NewBackend(object response, RequestResultType status, string error)
    {
        SyncResult result = response as SyncResult;

        // Friends and the cache are updated only on success, and only from non-empty lists.
        // ConfigureAfterSync still runs for any status, so a failed sync lists allies from the
        // existing cache.
        if (status == RequestResultType.Success)
        {
            if (result.syncedFriends != null && result.syncedFriends.Count > 0)
            {
                foreach (Ally friend in result.syncedFriends)
                {
                    FriendManager.Instance.UpdateFriendAllyReg(friend);
                }
            }

            if (result.allyList != null && result.allyList.Count > 0)
            {
                AlliesCacheManager.Instance.Refresh(result.allyList);
            }
        }
        ConfigureAfterSync();
    }

    void SuccesCallBack(object param)
    {
		Debug.Log ("Success Sync");
        ConfigureAfterSync();
    }

    void ConfigureAfterSync()
    {
        // The popup obtained in Start is closed here once the list can be built.
        if (_syncWaitPopUp != null)
        {
            _syncWaitPopUp.ValidateAndClose();
        }
        // Cleared after closing so a later call cannot close the same popup again.
        _syncWaitPopUp = null;

        _itemsList = new List<GameObject>();
        // Each path through Start reaches this method once, so the listener is added once per
        // menu.
        _backButton.onClick.AddListener(MenuManager.Instance.PopMenu);

        // Loading Ally List
        if (TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail))
        {
            _allyList = AlliesCacheManager.Instance.GetTutoAllyList();
        }
        else
        {
            // Outside that tutorial step, the cache is asked for 5 allies.
            _allyList = AlliesCacheManager.Instance.GetNewAllyList(5);
        }

        foreach (Ally ally in _allyList)
        {
            bool isFriend = FriendManager.Instance.IsFriend(ally.objectId);
            // Leader monster values are capped before the row displays them.
            ally.leaderMonster.CapValues();

            GameObject item = Instantiate(_allySelectionItemPrefab);
            item.GetComponent<AllySelectionMenuItem>().Configure(ally, isFriend);

            _itemsList.Add(item);
        }

        ChangeList(_itemsList, ChangeListAnim.None, false);

        updateReadystate(true);
    }

    #endregion

    #region Buttons

    void ResolveGameObjects()
    {
        if (_backButton == null)
        {
            // Guarded on the back button, so the prefab load and the lookup happen only on the
            // first call; OnDisplayed calls this method as well.
            _allySelectionItemPrefab = Resources.Load("ScreenPrefabs/AllySelectionMenuItem") as GameObject;
            _backButton = _subHeader.FindComponent<Button>("BGImage/BackButton");
        }
    }

    public override void OnDisplayed()
    {
        base.OnDisplayed();
        ResolveGameObjects();

        if (_itemsList != null)
        {
            // Rows disable their button when clicked, so showing this menu again re-enables them,
            // but only when there is more than one row.
            if (_itemsList.Count > 1)
            {
                foreach (var item in _itemsList)
                {
                    item.GetComponent<AllySelectionMenuItem>().EnableClickable();
                }
            }
        }

        if (TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail))
        {
            TutorialManager.Instance.OnArrivedInAllySelectionMenu();
            // During this tutorial step the list cannot be scrolled.
            this._scroll.vertical = false;
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2))
        {
            TutorialManager.Instance.OnArrivedInAllySelectionMenuFromFuse();
        }

    }

    public void OnDestroy()
    {
        // The sub-header was instantiated on its own in Awake, so it is destroyed together with
        // the menu.
        if (_subHeader != null)
        {
            Destroy(_subHeader);
        }
    }

    #endregion

    public override bool NeedHeader
    {
        get { return false; }
    }

    public override bool NeedFooter
    {
        get { return true; }
    }
}

/*
 * Builds the challenge screen, a list menu with two tabs: daily challenges and achievements. Awake
 * creates the sub-header from a prefab, and Start wires its two tab buttons and shows the daily
 * list. Each tab press flips the sub-header's IsInAchievements flag and rebuilds the list with a
 * swipe through the inherited ChangeList. Achievements from the game config are grouped into
 * chains linked by their Previous id, and each chain shows one item plus its count of completed
 * steps. Daily challenge items call back into DeleteMessage to remove themselves, and the
 * sub-header timer is pointed at the local midnight after the challenges' start time.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using UnityEngine;


public class ChallengeMenuScript : MenuListScript
{
    /// <summary>
    /// Cached daily challenge list; it is replaced by the config list whenever CheckIfListDifferent
    /// reports a change.
    /// </summary>
    private List<DailyChallenge> _dcList;

    private List<Achievement> _achievementList;
    /// <summary>
    /// Achievement chains, each ordered from first to last step; rebuilt by
    /// InitAchievementHierarchy only when the achievement list changes.
    /// </summary>
    private List<List<Achievement>> _achievementHierarchy;
    private ChallengeSubHeaderScript _subheaderScript;

    private void Awake()
    {
        GameObject _prefabsLoad = Resources.Load("ScreenPrefabs/ChallengeSubHeader") as GameObject;

        // The sub-header is a separate instance held in the inherited _subHeader field, so
        // OnDestroy has to destroy it explicitly.
        _subHeader = (GameObject)GameObject.Instantiate(_prefabsLoad);
        _subheaderScript = _subHeader.GetComponent<ChallengeSubHeaderScript>();

        _achievementHierarchy = new List<List<Achievement>>();
    }
    void Start()
    {
        updateReadystate(true);
        _subheaderScript.DailyChallengeTab.onClick.AddListener(ShowDailyChallenges);
        _subheaderScript.AchievementTab.onClick.AddListener(ShowAchievements);
        // Daily challenges are the default tab, shown without animation.
        UpdateDailyChallenges();


    }
    public ChallengeSubHeaderScript SubheaderScript
    {
        get { return _subheaderScript; }
    }
    public override void OnDisplayed()
    {
        base.OnDisplayed();
     
    }

    void OnDestroy()
    {
        if (_subHeader != null)
        {
            GameObject.Destroy(_subHeader);
            _subHeader = null;
        }
    }
    public override bool NeedHeader
    {
        get
        {
            return false;
        }
    }
    public override bool NeedFooter
    {
        get
        {
            return true;
        }
    }
    public override float ContentHeight
    {
        get
        {
            float _result = base.ContentHeight;
            return _result;
        }
    }
    private void ShowAchievements()
    {
        // Taps are ignored while CurrentlyChanging is set, so the tabs cannot flip while a list
        // swap is still in progress.
        if (CurrentlyChanging)
        {
            return;
        }
        // Pressing the tab that is already active does nothing.
        if (!_subheaderScript.IsInAchievements)
        {
            _subheaderScript.IsInAchievements = true;
            UpdateAchievements(ChangeListAnim.SwipeToLeft);

        }

    }
    public void UpdateAchievements(ChangeListAnim anim = ChangeListAnim.None)
    {

        List<Achievement> _oldAchievList = GlobalGameConfigManager.Instance.GameConfig.Achievements;

        // The chains are rebuilt only when the config list holds different contents from the
        // cached one, as judged by CheckIfListDifferent.
        if (CheckIfListDifferent<Achievement>(_achievementList, _oldAchievList))
        {
            _achievementList = _oldAchievList;
            InitAchievementHierarchy();
        }


        List<GameObject> _achieveObjs = new List<GameObject>();
        foreach (List<Achievement> _achievementBranch in _achievementHierarchy)
        {
            Achievement _toShow = SelectAchievementFromBranch(_achievementBranch);
            // A chain that has no completed step and whose first step is hidden yields null and is
            // left out of the list.
            if (_toShow != null)
            {
                GameObject _newObj = AchievementMenuItemScript.Instantiate(_toShow, GetCompletedAchievementNumber(_achievementBranch), _achievementBranch.Count, this).gameObject;
                _achieveObjs.Add(_newObj);
            }
        }

        ChangeList(_achieveObjs, anim);
    }

    /// <summary>
    /// Counts the completed steps at the start of a chain and stops at the first unfinished one:
    /// for completed, completed, unfinished, completed it returns 2.
    /// </summary>
    private int GetCompletedAchievementNumber(List<Achievement> achievementBranch)
    {
        int _nbr = 0;

        for (int i = 0; i < achievementBranch.Count && ProgressionManager.Instance.PlayerData.Challenges.IsAchievementCompleted(achievementBranch[i].Id); ++i)
        {
            ++_nbr;
        }
        return _nbr;
    }

    /// <summary>
    /// Walks the chain in order, keeping the latest completed step, and stops at the first
    /// unfinished step. With A done and B not done, it returns B if B is visible and A if B is
    /// hidden.
    /// </summary>
    private Achievement SelectAchievementFromBranch(List<Achievement> achievementBranch)
    {
        Achievement result = null;

        foreach (Achievement _current in achievementBranch)
        {
            if (ProgressionManager.Instance.PlayerData.Challenges.IsAchievementCompleted(_current.Id))
            {
                result = _current;
            }
            else
            {
                // A hidden achievement keeps the last completed one on display.
                if (!_current.Hidden)
                {
                    result = _current;
                }
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Splits the flat achievement list into chains. Each achievement not yet placed starts a
    /// chain, which is extended backwards through Previous links (inserted at the front) and then
    /// forwards through achievements naming it as Previous. The _addedAchievement checks keep every
    /// achievement in a single chain and end the walks on a loop. Example: C.Previous = B,
    /// B.Previous = A, list order C, A, B gives one chain A, B, C.
    /// </summary>
    private void InitAchievementHierarchy()
    {
        _achievementHierarchy.Clear();
        List<Achievement> _addedAchievement = new List<Achievement>();

        foreach (Achievement _current in _achievementList)
        {
            if (!_addedAchievement.Contains(_current))
            {
                List<Achievement> _newAchievementBranch = new List<Achievement>();
                _newAchievementBranch.Add(_current);
                _addedAchievement.Add(_current);
              
                // looking for achievements before the reference
                for (Achievement previous = GetPreviousAchievement(_current); previous != null && !_addedAchievement.Contains(previous); previous = GetPreviousAchievement(previous))
                {
                    _newAchievementBranch.Insert(0, previous);
                      _addedAchievement.Add(previous);

                }
                // looking for the following child
                for (Achievement after = GetNextAchievement(_current); after != null && !_addedAchievement.Contains(after); after = GetNextAchievement(after))
                {

                    _newAchievementBranch.Add(after);
                       _addedAchievement.Add(after);
                }

                _achievementHierarchy.Add(_newAchievementBranch);
            }
        }
    }

    /// <summary>
    /// Returns the first achievement in config order whose Previous is this one's Id. When several
    /// share a predecessor, only the first is followed, and each of the rest later starts its own
    /// chain because its backward walk stops at the already placed predecessor.
    /// </summary>
    private Achievement GetNextAchievement(Achievement current)
    {
        List<Achievement> _allAchievements = GlobalGameConfigManager.Instance.GameConfig.Achievements;

        foreach (Achievement _current in _allAchievements)
        {
            if (_current.Previous == current.Id)
            {
                return _current;
            }
        }

        return null;
    }

    /// <summary>
    /// An achievement with a null or empty Previous begins a chain; a Previous that matches no Id
    /// also ends the backward walk.
    /// </summary>
    private Achievement GetPreviousAchievement(Achievement current)
    {
        if (string.IsNullOrEmpty(current.Previous))
        {
            return null;
        }
        else
        {
            List<Achievement> _allAchievements = GlobalGameConfigManager.Instance.GameConfig.Achievements;

            foreach (Achievement _current in _allAchievements)
            {
                if (_current.Id == current.Previous)
                {
                    return _current;
                }
            }

            return null;
        }
    }


    private void ShowDailyChallenges()
    {
        if (CurrentlyChanging)
        {
            return;
        }

        if (_subheaderScript.IsInAchievements)
        {
            _subheaderScript.IsInAchievements = false;
            UpdateDailyChallenges(ChangeListAnim.SwipeToRight);

        }
    }

    public void UpdateDailyChallenges(ChangeListAnim anim = ChangeListAnim.None)
    {
        List<DailyChallenge> _oldDcList = GlobalGameConfigManager.Instance.GameConfig.DailyChallenges;

        // The same reuse rule applies as for achievements: the cached list is swapped only when
        // the contents differ.
        if (CheckIfListDifferent<DailyChallenge>(_dcList, _oldDcList))
        {
            _dcList = _oldDcList;
        }

        List<GameObject> _dcObjs = new List<GameObject>();
        foreach (DailyChallenge _current in _dcList)
        {
            GameObject _itemObj = DailyChallengeMenuItemScript.Instantiate(_current, this).gameObject;
            _dcObjs.Add(_itemObj);
        }

        ChangeList(_dcObjs, anim);
        // The timer is refreshed each time the daily list is rebuilt.
        RefreshSubHeader();
        if (_dcList.Count == 0)
        {
            // fake to destroy all GO
            ChangeList(_dcObjs, ChangeListAnim.SwipeToLeft);         
        }
    }


    /// <summary>
    /// Compares two lists as multisets, ignoring order: both null count as equal, and one null or a
    /// count mismatch counts as different. Each element of list2 removes one equal element from a
    /// copy of list, so [a, b, a] and [a, a, b] are equal, while [a, a, b] and [a, b, b] are not.
    /// </summary>
    public bool CheckIfListDifferent<T>(List<T> list, List<T> list2)
    {
        if (list == null && list2 == null)
            return false;
        if (list == null && list2 != null ||
            list != null && list2 == null ||
            list.Count != list2.Count)
        {
            return true;
        }

        List<T> _tempList = new List<T>(list);
        foreach (T _current in list2)
        {
            if (!_tempList.Remove(_current))
            {
                return true;
            }
        }

        return _tempList.Count != 0;
    }

    public void DeleteMessage(DailyChallenge dc, DailyChallengeMenuItemScript dcItem)
    {

        // Removes the challenge from the cached list as well as its row from the inherited
        // _itemGOList, so later rebuilds and layout no longer include it.
        _dcList.Remove(dc);
        dcItem.gameObject.SetActive(false);
        dcItem.gameObject.SetActive(false);
        _itemGOList.Remove(dcItem.gameObject);
        GameObject.Destroy(dcItem.gameObject);

        if (_dcList.Count == 0)
        {          
            // fake to hide...
            ChangeList(_itemGOList, ChangeListAnim.SwipeToLeft);
        }
        else
        {
            // With rows left, the remaining grid is laid out again instead of the list being
            // swapped.
            UpdateGridSize(0);
        }

        RefreshSubHeader();

    }


    public void RefreshSubHeader()
    {

        // Does nothing while the sub-header has not been created or has already been destroyed.
        if (_subHeader != null)
        {
            Transform _timer = _subHeader.transform.FindChild("Timer");

            DateTime _myDate;
            DateTime _localTime = ProgressionManager.Instance.PlayerData.Challenges.StartTime.ToLocalTime();
            // Date drops the time of day, so adding 24 hours lands on the next local midnight: a
            // start at 15:40 gives 00:00 of the following day.
            _myDate = _localTime.Date.AddHours(24);

            _timer.GetComponent<TimerText>().ReferenceDate = _myDate;
        }

    }
}

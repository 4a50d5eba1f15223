using System;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TeamPanelScript : MonoBehaviour
{
    public delegate void TeamChangedEventHandler(TeamDefinition team, bool showDelta = true);

    int _teamIndex;

    /// <summary>
    /// Copied to each card created by SetCard; set together with complete-teams mode.
    /// </summary>
    bool _shortClick = false;

    /// <summary>
    /// If set to true we only display teams containing 5 monsters
    /// </summary>
    bool _completeTeams = true;
    MonsterGrid _grid = null;
    UnityEngine.UI.Button _pagNext = null;
    UnityEngine.UI.Button _pagPrev = null;
    UnityEngine.UI.Text _pagText = null;
    
    List<TeamDefinition> _teamLists = new List<TeamDefinition>();

    Vector2 downPosition = Vector2.zero;
    /// <summary>
    /// Swipe distance in world units, compared with the horizontal drag between press and release.
    /// </summary>
    float triggerSwipe = 1.5f;
    bool beginSwipeDetected = false;
    public event TeamChangedEventHandler TeamSwitched;
    public event TeamChangedEventHandler TeamChanged;
    
    int TeamIndex{get{return _teamIndex;}}
    public List<TeamDefinition> TeamLists { get { return _teamLists; } }
    /// <summary>
    /// Both accessors index the list by _teamIndex, so the list must not be empty.
    /// </summary>
    public TeamDefinition CurTeam { get { return _teamLists[_teamIndex]; } private set { _teamLists[_teamIndex] = value; } }
    /// <summary>
    /// Get the component monster grid
    /// </summary>
    public MonsterGrid Grid { get { return _grid; } }


    void Awake()
    {
        ResolveGameObjects();
    }
    void Start()
    {
        // The saved index may be past the list end; ShowTeam resets it to 0 in that case.
        _teamIndex = ProgressionManager.Instance.PlayerData.CurrentTeam;
        // Gives this panel its own list; SaveTeam reads TeamLists after it.
        _teamLists = new List<TeamDefinition>();
        ResolveTeamsLists();
        _pagNext.onClick.AddListener(GoNext);
        _pagPrev.onClick.AddListener(GoPrevious);
        ShowTeam();
    }

    void GoPrevious()
    {
        // Adding Count before the modulo keeps the index non-negative; with 3 teams, from 0 it
        // wraps to 2.
        ShowTeam((_teamIndex - 1 + _teamLists.Count) % _teamLists.Count);
    }

    void GoNext()
    {
        ShowTeam((_teamIndex + 1 + _teamLists.Count) % _teamLists.Count);
    }


    private void ResolveGameObjects()
    {   // Resolve reference where needed
        if (_grid == null)
        {
            
            _grid = transform.FindChild("TeamGrid").GetComponent<MonsterGrid>();
            // One row of five slots: four own monsters plus the friend slot.
            _grid.InitializeGrid(1, 5);
        }
        // Pagination lookups run on every call, unlike the grid, which is found only once.
        GameObject pagination = transform.FindChild("Pagination").gameObject;
        _pagNext = pagination.transform.FindChild("Next").GetComponent<UnityEngine.UI.Button>();
        _pagPrev = pagination.transform.FindChild("Previous").GetComponent<UnityEngine.UI.Button>();
        _pagText = pagination.transform.FindChild("Text").GetComponent<UnityEngine.UI.Text>();
        
    }

    void Update()
    {
        bool mouseButtonDown = Input.GetMouseButtonDown(0);
        // A swipe starts only on a press that first hits this panel in the raycast order, not one
        // that reaches the popup slot first.
        if (!beginSwipeDetected)
        {
            if (mouseButtonDown)
            {   //begin to detect drag of deck
                bool tempBeginSwipeDetected = false;
                //return the first clicked object to see if we can activate the swipe detection 
                PointerEventData pointerData = new PointerEventData(EventSystem.current) {position = Input.mousePosition};
                List<RaycastResult> results = new List<RaycastResult>();
                if (EventSystem.current != null)
                {
                    EventSystem.current.RaycastAll(pointerData, results);
                    foreach (RaycastResult go in results)
                    {
                        //check if the popup if active (for we don't want to interfere with it
                        if (go.gameObject == PopUpManager.Instance.PopUpSlot)
                        {
                            break;
                        }
                        if (go.gameObject == gameObject)
                        {
                            tempBeginSwipeDetected = true;
                            break;
                        }   
                    }

                }

                if (tempBeginSwipeDetected)
                {
                    beginSwipeDetected = true;
                    // Positions are in world space, so triggerSwipe is a world distance.
                    downPosition = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition);
                }
                
            }
        }
        if (beginSwipeDetected && Input.GetMouseButtonUp(0))
        {
            beginSwipeDetected = false;
            Vector2 newPosition = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // Dragging left by more than the threshold goes to the next team, dragging right to
            // the previous.
            if (downPosition.x - newPosition.x > triggerSwipe)
            {
                GoNext();
            }
            else if (downPosition.x - newPosition.x < -triggerSwipe)
            {
                GoPrevious();
            }
        }
        
    }

    /// <summary>
    /// Returns the next monster of the team (Ally leader if next team slot is under friend and next slot is empty)
    /// </summary>
    /// <param name="monster"></param>
    /// <returns></returns>
    public PlayerMonster GetNextMonster(PlayerMonster monster)
    {
        List<PlayerMonster> team = CurTeam.GetMonstersTeam();
        if (!team.Contains(monster))
        {
            // A monster outside the team gives the first slot, which may be null.
            return team[0];
        }
        int id = team.IndexOf(monster) + 1;
        if(id == team.Count)
        {
            id = 0;
        }
        int iters = 0;
        // iters stops the search after two full wraps, so an all-empty team ends there and returns
        // team[id], which can be null.
        while (team[id] == null && iters < 2)
        {
            // An empty last slot is replaced by the selected ally's leader when an ally is chosen.
            if (FriendManager.Instance.SelectedAlly != null && id == team.Count - 1)
            {
                return FriendManager.Instance.SelectedAlly.leaderMonster;
            }
            id += 1;
            if (id == team.Count)
            {
                id = 0;
                iters += 1;
            }
        }
        return team[id];
    }

    /// <summary>
    /// Returns the previous monster of the team (Ally leader if next team slot is under friend and next slot is empty)
    /// </summary>
    /// <param name="monster"></param>
    /// <returns></returns>
    public PlayerMonster GetPreviousMonster(PlayerMonster monster)
    {
        List<PlayerMonster> team = CurTeam.GetMonstersTeam();
        if (!team.Contains(monster))
        {
            // A monster outside the team gives the slot before the last one, skipping the friend
            // slot.
            return team[team.Count - 2];
        }
        int id = team.IndexOf(monster) - 1;
        int iters = 0;
        if (id == -1)
        {
            id = team.Count - 1;
        }
        while (team[id] == null && iters < 2)
        {
            if (FriendManager.Instance.SelectedAlly != null && id == team.Count - 1)
            {
                return FriendManager.Instance.SelectedAlly.leaderMonster;
            }
            id -= 1;
            if (id == -1)
            {
                id = team.Count - 1;
                iters += 1;
            }
        }
        return team[id];
    }

    /// <summary>
    /// Set the _completeTeam mode true to show only teams with 5 monsters
    /// </summary>
    /// <param name="complete"></param>
    public void SetCompleteTeamsMode(bool complete)
    {
        _completeTeams = complete;
        _shortClick = complete;
        ResolveGameObjects();
        // The team list is rebuilt at once, since the mode decides which teams are kept.
        ResolveTeamsLists();
    }
    protected void OnTeamSwitched(TeamDefinition team)
    {
        if (TeamSwitched != null)
            TeamSwitched(team, false);
    }
    protected void OnTeamChanged(TeamDefinition team)
    {
        if (TeamChanged != null)
            TeamChanged(team);
    }
    /// <summary>
    /// Show the  team at the index teamPage or 0 if we're outside bounds.
    /// Works only if the current team is valid
    /// </summary>
    /// <param name="teamPage"></param>
    public void ShowTeam(int teamPage = -1)
    {
        ResolveGameObjects();
        if (_teamIndex >= _teamLists.Count)
        {
            _teamIndex = 0;
        }
        if (_teamLists.Count == 0)
        {
            return;
        }
        // Switching to an explicit page is refused while the current team is neither full nor
        // holding only the friend.
        if (teamPage != -1 && !IsTeamValid())
        {
            PopUpManager.Instance.ShowMessage("teammenu_teamunvalid_title", "teammenu_teamunvalid_body", "teammenu_teamunvalid_btn");  
            return;
        }
        if(teamPage == -1)
        {
            teamPage = _teamIndex;
        }
        // The page text is one-based: index 0 of 3 shows "1 / 3".
        _pagText.text = string.Format("{0} / {1}", teamPage + 1, _teamLists.Count);
        _teamIndex = teamPage;
        SetTeam(_teamLists[teamPage]);
        OnTeamSwitched(CurTeam);
    }

    /// <summary>
    /// Show the given team
    /// or 0 is nothing found
    /// </summary>
    /// <param name="team"></param>
    public void ShowTeam(TeamDefinition team)
    {
        // An incomplete team first switches to page 0, then the search below still runs.
        if (!team.IsComplete())
        {
            ShowTeam(0);
        }
        for (int i = 0; i< _teamLists.Count; i++)
        {
            if (_teamLists[i].Same(team))
            {
                ShowTeam(i);
                return;
            }
        }
    }

    /// <summary>
    /// Get from the teams in Progression data and copy their content
    /// This is where your teams come from in the teamPanelScript
    /// </summary>
    public void ResolveTeamsLists()
    {
        ResolveGameObjects();
        _teamLists.Clear();
        foreach (TeamDefinition team in ProgressionManager.Instance.PlayerData.MonstersTeams)
        {
            // In complete-teams mode only full teams are kept, so indexes may differ from the
            // saved list.
            if ((_completeTeams && team.IsComplete()) || !_completeTeams)
            {
                TeamDefinition n = new TeamDefinition();
                // The monster id list is copied so edits in the panel leave the saved teams
                // untouched until SaveTeam.
                n.Monsters =new List<int>(team.Monsters);
                _teamLists.Add(n);
            }
        }
        _pagPrev.gameObject.SetActive(_teamLists.Count > 1);
        _pagNext.gameObject.SetActive(_teamLists.Count > 1);
    }
    /// <summary>
    /// Set the team regardless of index
    /// </summary>
    /// <param name="team"></param>
    private void SetTeam(TeamDefinition team)
    {
        // The grid is rebuilt first so slots the new team leaves empty do not keep old cards.
        _grid.SetFromList();
        List<PlayerMonster> lpm = team.GetMonstersTeam();
        for (int index = 0; index < lpm.Count; index++)
        {
            SetCard(index, lpm[index]);
        }
        if (FriendManager.Instance.SelectedAlly != null)
        {
            // Slot 4 is filled with the ally leader after the team loop, replacing whatever the
            // loop put there.
            MenuMonsterCardScript mmcs = SetCard(4, FriendManager.Instance.SelectedAlly.leaderMonster);
            mmcs.SetFriend(true);
        }
        else {
            // With no ally, the friend slot shows a mystery card instead.
            MenuMonsterCardScript mmcs = MenuMonsterCardScript.Instantiate(null, true, null);
            mmcs.SetMysteryFriend();
            _grid.SetCard(TeamDefinition.FriendIdx, mmcs);
        }
        

    }
    /// <summary>
    /// Set the card at slot index
    /// does not update the cost!
    /// </summary>
    /// <param name="index"></param>
    /// <param name="monster"></param>
    public MenuMonsterCardScript SetCard(int index, PlayerMonster monster)
    {
        if (monster == null)//We might want to remove a card
        {
            _grid.SetCard(index, null);
            // -1 marks an empty slot in the team's id list.
            CurTeam.Monsters[index] = -1;
            return null;
        }

        MenuMonsterCardScript mmcs = MenuMonsterCardScript.Instantiate(monster, _shortClick, this);
        // Writes into CurTeam, not into the team passed to SetTeam; the two are the same object
        // only when SetTeam is called with the current team.
        CurTeam.Monsters[index] = monster.Id;
        mmcs.SetLeader(index==TeamDefinition.LeaderIdx);
        mmcs.SetInTeam(MonsterFusability.Available);
        mmcs.SetFriend(false);
        _grid.SetCard(index, mmcs);
        return mmcs;
    }

    /// <summary>
    /// Reset the team to a base team and update the display
    /// </summary>
    public void ResetTeams()
    {
        // Reinit works on the panel's copy; the saved team changes only if SaveTeam runs.
        CurTeam.Reinit();
        ShowTeam();
    }

    /// <summary>
    /// Get monsters from Team member (or the current team)
    /// Not used anymore
    /// </summary>
    /// <param name="Team"></param>
    /// <returns></returns>
    List<PlayerMonster> GetTeamMonsters(TeamDefinition Team = null)
    {
        List<PlayerMonster> listMonsters = new List<PlayerMonster>();
        if (Team == null)
        {
            Team = CurTeam;
        }
        for (int i = 0; i < Team.Monsters.Count; i++ )
        {
            if (i == TeamDefinition.FriendIdx)
            {
                listMonsters.Add(FriendManager.Instance.SelectedAlly == null?null:FriendManager.Instance.SelectedAlly.leaderMonster);
            }
            else {
                listMonsters.Add(ProgressionManager.Instance.PlayerData.GetMonsterById(Team.Monsters[i]));
            }
        }
        return listMonsters;
    }

    /// <summary>
    /// Get the current team count of monsters + friend
    /// </summary>
    /// <returns></returns>
    public int TeamCount(TeamDefinition team = null)
    {
        int monsters = 0;
        if (team == null)
        {
            team = CurTeam;
        }
        for (int i = 0; i<5;++i)
        {
            // The friend slot always counts, so an empty team gives 1 and a full team 5.
            if (team.Monsters[i]!=-1 || i == TeamDefinition.FriendIdx)
            {
                monsters++;
            }
        }
        return monsters;
    }

    public bool IsTeamValid(TeamDefinition team = null)
    {
        if (team == null)
        {
            team = CurTeam;
        }
        // A count of 1 means only the friend slot, so an empty team is also accepted.
        return TeamCount(team) == 5 || TeamCount(team) == 1;
    }
    
    /// <summary>
    /// Check if cost is valid ie is below the PlayerCap
    /// </summary>
    /// <param name="testTeam"></param>
    /// <returns></returns>
    public bool CheckIfCostValid(List<PlayerMonster> testTeam)
    {
        int cost = GetCost(testTeam);
        if ( cost > ProgressionManager.Instance.PlayerData.MaxCost)
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// Gives the cost for a team not for the current one 
    /// except of the friend
    /// </summary>
    /// <param name="team"></param>
    /// <returns></returns> 
    private int GetCost(List<PlayerMonster> team)
    {
        int cost = 0;
        // Reads exactly five entries; a shorter list throws.
        for (int i = 0; i < 5; i++)
        {
            if(team[i] != null)
            {
                cost += team[i].Power;
            }
        }
        return cost;
    }
}

/*
 * A menu screen that lists one row per configured quest thread that has a progression in the
 * player's quests in progress, in config order. Awake loads the sub-header prefab if none is
 * assigned and instantiates it. Start then wires its back button to pop the menu, builds the rows
 * and marks the menu ready. OnDestroy removes the sub-header.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class QuestThreadMenuScript : MenuListScript {
    [SerializeField]private GameObject _SubHeaderPrefab = null;
    
    private Button _backButton = null;
    
    List<QuestProgression> _questList = null;
    
    #region standard overrides
	void Awake () {
		if (_SubHeaderPrefab == null) {
			// The Resources prefab is loaded only when none is assigned in the editor.
			_SubHeaderPrefab =  Resources.Load("ScreenPrefabs/QuestThreadMenuSubHeader") as GameObject;
		}			
		
		if (_subHeader == null) {
			_subHeader = Instantiate (_SubHeaderPrefab);
		}
	}
	
	// Use this for initialization
	public void Start () {
        AllowMonsterLinker = true;
        ResolveGameObjects();
        UpdateThreads();
		updateReadystate (true);
	}    
    #endregion
    
    #region manual overrides
    void ResolveGameObjects() {
		if( _backButton == null ) {
			_backButton = Utils.FindComponent<Button>( _subHeader, "BGImage/BackButton" );			
		}
        _backButton.onClick.AddListener(MenuManager.Instance.PopMenu);
    }
    
    public override void OnDisplayed() {
        base.OnDisplayed();
    }

	public void OnDestroy() {
		if(_subHeader != null) {
			Destroy(_subHeader);
		}
	}
    #endregion
    
    void UpdateThreads() {
    
        _questList = ProgressionManager.Instance.PlayerData.Challenges.QuestsInProgress;

        List<GameObject> shownQuests = new List<GameObject>();
        
        if( GlobalGameConfigManager.Instance.GameConfig.QuestThreads != null ) {
            foreach( QuestThread thread in GlobalGameConfigManager.Instance.GameConfig.QuestThreads ) {
                foreach( QuestProgression qp in _questList ) {                    
                    // The break keeps at most one row per thread, using the first matching
                    // progression.
                    if( thread.Id == qp.ThreadID ) {
                        GameObject go = QuestThreadMenuItemScript.Instantiate(qp).gameObject;
                        shownQuests.Add(go);
                        break;
                    }
                }
            }
            
            // Only the final row loses its separator.
            if( shownQuests.Count > 0 ) {
                shownQuests[shownQuests.Count-1].GetComponent<QuestThreadMenuItemScript>().ShowSeparator = false;
            }
        }        
        
        // Hands the rows to the base list with no change animation.
        ChangeList(shownQuests, MenuListScript.ChangeListAnim.None, false);
    }
    
    
    public override bool NeedHeader { get { return false; } }
    public override bool NeedFooter { get { return true; } }
    
}

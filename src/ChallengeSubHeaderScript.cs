/*
 * Drives the sub-header of the challenge screen: two tab buttons, a title and a timer. Awake looks
 * up each child by name. The IsInAchievements flag then switches the title text, the timer and
 * which tab sits in the foreground slot, while the menu reads the two button properties to attach
 * its click handlers.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChallengeSubHeaderScript : MonoBehaviour
{
    Button _dailyChallengeTab;

    public Button DailyChallengeTab
    {
        get { return _dailyChallengeTab; }
    }

    Button _achievementTab;

    public Button AchievementTab
    {
        get { return _achievementTab; }
    }

    private GameObject _navigationPanel;
    private GameObject _foregroundSlot;
    private GameObject _backgroundSlot;

    private LocalizedTextField _title;
    private LocalizedTextField _timer;

    void Awake()
    {
        ResolveGameObjects();
    }

  

    /// <summary>
    /// The child names must match the prefab: Title, Timer and a Navigation panel holding
    /// ForegroundSlot and BackgroundSlot, which in turn hold DailyQuestButton and
    /// AchievementButton.
    /// </summary>
    private void ResolveGameObjects()
    {
        _title = Utils.FindComponent<LocalizedTextField>(gameObject, "Title");
        _timer = Utils.FindComponent<LocalizedTextField>(gameObject, "Timer");

        _navigationPanel = transform.FindChild("Navigation").gameObject;
        _foregroundSlot = _navigationPanel.transform.FindChild("ForegroundSlot").gameObject;
        _backgroundSlot = _navigationPanel.transform.FindChild("BackgroundSlot").gameObject;

        _dailyChallengeTab = Utils.FindComponent<Button>(_foregroundSlot, "DailyQuestButton");
        _achievementTab = Utils.FindComponent<Button>(_backgroundSlot, "AchievementButton");


    }

    /// <summary>
    /// Starts false, which matches the daily tab, so setting false before any switch leaves the
    /// layout untouched.
    /// </summary>
    bool _isInAchievements;

    public bool IsInAchievements
    {
        get { return _isInAchievements; }
        set
        {
            // Only a real change restyles the header; setting the current value again does
            // nothing.
            if (_isInAchievements != value)
            {
                _isInAchievements = value;
                if (_isInAchievements)
                {
                    _title.text = LocalizationManager.Instance.Localize("achievementmenu_title");
                    _title.gameObject.GetComponent<BestFitStaticFont>().UpdateSize();
                    // The countdown applies only to daily challenges, so it is disabled on the
                    // achievement tab.
                    _timer.enabled = false;

                    // The active tab is moved into the foreground slot and the other into the
                    // background slot, keeping both sizes.
                    Utils.KeepSizeButChangeParent(_achievementTab.transform, _foregroundSlot.transform);
                    Utils.KeepSizeButChangeParent(_dailyChallengeTab.transform, _backgroundSlot.transform);
                }
                else
                {
                    _title.text = LocalizationManager.Instance.Localize("dailychallengemenu_title");
                    _title.gameObject.GetComponent<BestFitStaticFont>().UpdateSize();
                    _timer.enabled = true;

                    Utils.KeepSizeButChangeParent(_dailyChallengeTab.transform, _foregroundSlot.transform);
                    Utils.KeepSizeButChangeParent(_achievementTab.transform, _backgroundSlot.transform);
                }
            }
        }
    }
}

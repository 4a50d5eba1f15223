/*
 * Drives one list entry for an event. ConfigureItem stores the event definition and progression,
 * registers the item with LoadingManager, requests the cover texture asynchronously, sets either
 * an end countdown or a time-to-start countdown, then calls UpdateVisual. UpdateVisual picks the
 * started or unstarted layout and fills in the title, reward and, when progression exists, the
 * progress and completion figures. Update then refreshes the subtitle and out-of-time state
 * through UpdateSubText. PlayClearedAnimation chains a delayed call into ActivateClearFlag, which
 * in turn schedules BumpInitScale.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Analytics;
using DG.Tweening;
using System.IO;

public class EventLinkerItem : MonoBehaviour
{
    /// <summary>
    /// A null progression means the event has not been started, which selects the unstarted layout.
    /// </summary>
    CampaignProgression _progression = null;
    public CampaignProgression Progression
    {
        get
        {
            return _progression;
        }
        set
        {
            _progression = value;
            // Passing null keeps the value just assigned; UpdateVisual reads the event definition,
            // so ConfigureItem must have run first.
            UpdateVisual(false, null);
        }
    }

    EventDefinition _eventDefinition = null;
    public EventDefinition EventDef { get { return _eventDefinition; } }

    public GameObject StartedRoot;
    public GameObject UnstartedRoot;

    public LocalizedTextField TitleText;

    public Text SubTitleText;

    public OfferDisplay RewardDisplay;

    public GameObject CompleteTag;

    public ProgressBar ProgressBar;
    public Text ProgressStatus;

    public Text ChestCompletion;
    public Text CommonCompletion;
    public Text RareCompletion;

    public Image BackCover;

    public LocalizedTextField OutOfTimeText;

    public TimerText TimeToStartText;

    /// <summary>
    /// Threshold time for the next subtitle refresh; UpdateSubText runs only once Time.time has
    /// passed it.
    /// </summary>
    private float _lastUpdate;

    public void ConfigureItem(EventDefinition eventDef , CampaignProgression progression , bool playCleared = false)
    {
        // Starting ten seconds behind makes the next UpdateSubText run at once; since each run
        // advances the threshold by only one second, the subtitle refreshes on roughly the next
        // ten frames before settling to once per second.
        _lastUpdate = Time.time - 10.0f;

        _progression = progression;
        _eventDefinition = eventDef;

        // The item stays pending until onSpriteLoaded reports it loaded, which happens only if the
        // component and BackCover still exist.
        LoadingManager.Instance.RegisterObjectToLoad(this);

        // Load cover
        BackCover.gameObject.SetActive(false);
        // The cover stays hidden until the callback assigns the sprite.
        ImageManager.Instance.GetTexture("Events/" + _eventDefinition.Cover + ".jpg" , onSpriteLoaded , true);

        // Setup Out of time / start countdown
        if( EventDef.CurrentlyActive() )
        {
            // Out of time : Nothing to do
            OutOfTimeText.LocalizedText = "out_of_time";

            // If no end date, don't show anything else
            if( eventDef.GetEndDateTime(DateTime.Now) == DateTime.MaxValue )
            {
                // An end date of DateTime.MaxValue is treated as no end, so there is nothing to
                // count down.
                TimeToStartText.gameObject.SetActive(false);
            }
            // Else, show the time left to close
            else
            {
                TimeToStartText.gameObject.SetActive(true);
                TimeToStartText.ReferenceDate = eventDef.GetEndDateTime(DateTime.Now);
            }
        }
        else
        {
            // Locked : Setup time to start
            OutOfTimeText.LocalizedText = "event_unavailable";

            // Find next start time
            var startDate = _eventDefinition.GetStartDateTime(DateTime.Now);
            // Steps the start date forward by whole periods until it is no longer in the past. A
            // PeriodicityDays of zero or less never advances the date, so the past start is kept
            // as is.
            while( startDate < DateTime.Now && _eventDefinition.PeriodicityDays > 0 )
            {
                if( startDate >= DateTime.Now )
                {
                    break;
                }

                // Example: a start ten days ago with a seven-day period steps to three days ago,
                // then to four days ahead, where the loop stops.
                startDate = startDate.AddDays( _eventDefinition.PeriodicityDays );
            }

            // Setup texts
            TimeToStartText.TextTemplate = "unlocking_time_left";
            TimeToStartText.gameObject.SetActive(true);
            TimeToStartText.ReferenceDate = startDate;
        }

        UpdateVisual( playCleared );
    }

    /// <summary>
    /// Any texture already held is released first, so the item holds at most one cover; if the
    /// component or BackCover has been destroyed, Unity's null check fails and the new texture is
    /// handed straight back.
    /// </summary>
    private void onSpriteLoaded(string texName, Texture2D tex)
    {
        ReleaseTexture();

        if( this != null && BackCover != null )
        {
            _texture = tex;
            // The sprite spans the whole texture with a centred pivot.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            BackCover.sprite = sprite;

            BackCover.gameObject.SetActive(true);

            LoadingManager.Instance.ReportObjectLoaded(this);
        }
        else
        {
            ImageManager.Instance.ReleaseTexture(tex);
        }
    }

    /// <summary>
    /// Cover texture currently held by this item, to be returned to ImageManager when it is
    /// replaced or destroyed.
    /// </summary>
    Texture2D _texture = null;

    private void ReleaseTexture()
    {
        ImageManager.Instance.ReleaseTexture(_texture);
        _texture = null;
    }

    void OnDestroy()
    {
        // Returns the held cover texture so it is not kept after the item is gone.
        ReleaseTexture();
    }

    public void Update()
    {
        UpdateSubText();       
    }

    private void UpdateSubText()
    {
        if (_lastUpdate < Time.time)
        {
            // Adding a fixed step instead of assigning Time.time spaces refreshes one second apart
            // on average.
            _lastUpdate += 1.0f;

            if (_eventDefinition == null)
            {
                return;
            }

            string subText = String.Empty;

            // True means the event is shown as out of time or unavailable; branches that find time
            // remaining clear it.
            bool timeLeftOut = true;

            if (_progression == null)
            {
                // Unstarted event. Show the time with which it will be unlocked
                if (_eventDefinition.CurrentlyActive())
                {
                    // Timer expired (event unlocked)
                    timeLeftOut = false;
                    if (_eventDefinition.HoursToComplete <= 0.0f)
                    {
                        // There is no timer for completion
                        subText = LocalizationManager.Instance.Localize("no_time_limit");
                    }
                    else
                    {
                        // 36,000,000,000 ticks is one hour, so 1.5 hours gives 54,000,000,000
                        // ticks, rounded up to a whole tick.
                        TimeSpan timeToComplete = new TimeSpan((long)Math.Ceiling(36000000000 * _eventDefinition.HoursToComplete));
                        var timerText = LocalizationManager.Instance.Localize("time_to_complete");
                    }
                }
                else
                {
                    // Timer running (event not yet unlocked) find first start time
                    DateTime startDate = _eventDefinition.GetStartDateTime(DateTime.Now);
                    // Same forward stepping as in ConfigureItem; it only steps when PeriodicityDays
                    // is positive in the same way.
                    while (startDate < DateTime.Now && _eventDefinition.PeriodicityDays > 0)
                    {
                        if (startDate >= DateTime.Now)
                        {
                            break;
                        }

                        startDate = startDate.AddDays(_eventDefinition.PeriodicityDays);
                    }

                    var timespan = startDate - DateTime.Now;
                    var localized = LocalizationManager.Instance.Localize("unlocking_time_left ");
                    subText = string.Format(localized, LocalizationManager.Instance.LocalizeTime(timespan, false, false));
                }
            }
            else
            {
                // It's the progression relative to this event
                System.TimeSpan timeLeftValue = (_progression as EventProgression).GetTimeLeft(_eventDefinition);
                // A MaxValue time left from the progression is treated as no time limit.
                if (timeLeftValue != TimeSpan.MaxValue)
                {
                    string timeLeft = LocalizationManager.Instance.Localize("time_left");
                    subText = String.Format(timeLeft, LocalizationManager.Instance.LocalizeTime(timeLeftValue, false, false));

                    // Zero or negative time left keeps timeLeftOut true, so a started event whose
                    // timer ran out shows as out of time.
                    if (timeLeftValue.TotalMilliseconds > 0)
                    {
                        timeLeftOut = false;
                    }
                }
                else
                {
                    subText = LocalizationManager.Instance.Localize("no_time_limit");
                }
            }

            OutOfTimeText.gameObject.SetActive(timeLeftOut);

            // Out-of-time items get a grey cover tint.
            BackCover.color = timeLeftOut == true ? new Color(0.75f, 0.75f, 0.75f) : Color.white;

            if (!timeLeftOut)
            {
                // The whole formatted string goes to Localize; a Hard event yields
                // "$difficulty_hard - " followed by the subtext.
                SubTitleText.text = LocalizationManager.Instance.Localize(String.Format("$difficulty_{0} - {1}", _eventDefinition.difficulty.ToString().ToLower(), subText));
            }
            else if (_eventDefinition.CurrentlyActive())
            {
                // Active but out of time shows the difficulty alone.
                SubTitleText.text = LocalizationManager.Instance.Localize(String.Format("$difficulty_{0}", _eventDefinition.difficulty.ToString().ToLower(), subText));
            }
            else
            {
                SubTitleText.text = LocalizationManager.Instance.Localize(String.Format("$difficulty_{0} - {1}", _eventDefinition.difficulty.ToString().ToLower(), "locked"));
            }


            // Font sizes are recomputed because the subtitle text may have changed length.
            BestFitStaticFont.UpdateFontSizes(gameObject);
        }
    }

    public void UpdateVisual(bool JustBeenCleared = false, EventProgression newProgression = null)
    {
        if (newProgression != null)
        {
            _progression = newProgression;
        }

        // Exactly one of the two layouts is visible at a time.
        StartedRoot.SetActive(_progression != null);
        UnstartedRoot.SetActive(_progression == null);

        // The event Id is shown when no caption is set.
        TitleText.LocalizedText = _eventDefinition.Caption ?? _eventDefinition.Id;

        UpdateSubText();

        Valuable rewardValuableData = _eventDefinition.GetClearReward();

        RewardDisplay.InitWithValuable(rewardValuableData, null, true);

        if (_progression != null)
        {
            // count totals the objectives and malus totals those achieved.
            long count = 0;
            long malus = 0;

            // Count dungeons progression
            if (_eventDefinition.NeedCompleteDungeons)
            {
                // Each dungeon of the event counts as one objective.
                count += _eventDefinition.Dungeons.Count;
                malus += _progression.CountDungeonCleared();
            }

            // Count item progression
            foreach (SpecialInventoryItem item in _eventDefinition.QuestItemsToCollect)
            {
                count += item.Count;
                // Clamped to the required amount, so holding eight of an item that needs five adds
                // only five.
                malus += Math.Min(item.Count, (_progression as EventProgression).GetQuestItemCount(item.Id));
            }

            // Example: four dungeons with two cleared plus one item needing five with three held
            // gives (2 + 3) / (4 + 5) ≈ 0.556, shown as 55%.
            float completionFactor = ((float)malus) / ((float)count);
            ProgressBar.Value = completionFactor;

            ProgressStatus.text = String.Format(LocalizationManager.Instance.Localize("event_objective_caption"), Mathf.FloorToInt(completionFactor * 100));

            // Hidden right after a clear so PlayClearedAnimation can reveal it with its stamp
            // effect.
            CompleteTag.SetActive(_progression.IsCleared(_eventDefinition) && !JustBeenCleared);

            long countChests = CampaignsDefinitionManager.Instance.QuestIndex.CountChestsByRange(_eventDefinition.Dungeons);
            long countCommons = _eventDefinition.CountTotalLoots(true, false, false);
            long countRares = _eventDefinition.CountTotalLoots(false, true, false);

            // A total of zero shows 0% rather than dividing by zero; each percentage is floored.
            ChestCompletion.text = (countChests > 0 ? Mathf.FloorToInt(((float)_progression.CountOpenedChest() / (float)countChests) * 100) : 0) + "%";
            CommonCompletion.text = (countCommons > 0 ? Mathf.FloorToInt(((float)_progression.CountCommonLoot() / (float)countCommons) * 100) : 0) + "%";
            RareCompletion.text = (countRares > 0 ? Mathf.FloorToInt(((float)_progression.CountRareLoot() / (float)countRares) * 100) : 0)  + "%";
        }
        else
        {
            CompleteTag.SetActive(false);
        }
    }

    /// <summary>
    /// Returns how long the caller should wait: delay, stamp duration, then the 0.3 s bump; the
    /// defaults give 0.25 + 0.3 + 0.3 = 0.85 s.
    /// </summary>
    public float PlayClearedAnimation(float delay = 0.25f)
    {
        float duration = 0.3f;

        CompleteTag.SetActive(false);

        // Killing running tweens keeps repeated calls from stacking scale animations on the tag or
        // the item.
        Utils.KillAllTweens(CompleteTag.transform, false);
        Utils.KillAllTweens(this, false);

        float duration_tmp = duration;

        DOVirtual.DelayedCall(delay, () =>
        {
            ActivateClearFlag(duration_tmp);
        });

        return duration + delay + 0.3f;
    }

    public void ActivateClearFlag(float duration)
    {
        Vector3 backup_scale = CompleteTag.transform.localScale;
        // The tag starts at three times its size and shrinks back to its saved scale over
        // duration; BumpInitScale fires as it lands.
        CompleteTag.transform.localScale = new Vector3(3f, 3f, 1f);
        CompleteTag.SetActive(true);
        DOVirtual.DelayedCall(duration, BumpInitScale);

        CompleteTag.transform.DOScale(backup_scale, duration).SetEase(Ease.OutQuad);
    }

    public void BumpInitScale()
    {
        SoundManager.instance.PlaySound("Sound/SoundFX/level_stamp", 1.0f, 1.0f, 0f);

        // The whole item squashes to 95% and springs back with overshoot over 0.3 s, the extra
        // time counted in PlayClearedAnimation's result.
        transform.localScale = new Vector3(0.95f, 0.95f, 1f);
        transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
    }
}

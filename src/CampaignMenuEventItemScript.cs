/*
 * Shows one event as a list row: its cover image, ribbon colour, deadline timer, level gate,
 * reward preview and progress percentages. ConfigureItem stores the event and its progression,
 * registers the row with the loading manager and requests the cover texture. It then applies the
 * level gate and calls UpdateVisual. The texture callback, onSpriteLoaded, reports the row as
 * loaded. UpdateVisual switches between the started and unstarted layouts and computes the ratios,
 * while UpdateSubText, called from Update at a throttled rate, rewrites the subtitle and the
 * out-of-time state. PlayClearedAnimation chains ActivateClearFlag and BumpInitScale through
 * DOTween delayed calls.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using DG.Tweening;

public class CampaignMenuEventItemScript : IListItem {
    /// <summary>
    /// Null means the event has not been started; UpdateVisual and UpdateSubText branch on this,
    /// and where they need event data they cast it to EventProgression.
    /// </summary>
    private CampaignProgression _progression;
    private EventDefinition _eventDefinition;

    public GameObject StartedRoot;
    public GameObject UnstartedRoot;
    public GameObject StartButtonObject;
    public LocalizedTextField RequiredLevelText;
    public LocalizedTextField TitleText;
    public Text SubTitleText;

    public OfferDisplay ItemRewardDisplay;
    public OfferDisplay MonsterRewardDisplay;

    public GameObject NewFlag;
    public GameObject CompleteTag;
    public ProgressBar ProgressBar;
    public Text ProgressStatus;

    public Text ChestCompletion;
    public Text CommonCompletion;
    public Text RareCompletion;

    public Image BackCover;
    public Button OpenButton;

    public Text OutOfTimeText;
    public TimerText TimeToStartText;

    public Image Ribbon;

    /// <summary>
    /// Time gate for UpdateSubText: each refresh adds one second to it, so the subtitle normally
    /// refreshes about once per second.
    /// </summary>
    private float _lastUpdate;
    /// <summary>
    /// Set in ConfigureItem; UpdateSubText reads it so that it never re-enables OpenButton on a
    /// locked, unstarted event.
    /// </summary>
    private bool _hasRequiredLevel;

    /// <summary>
    /// Kept so the texture can be handed back to ImageManager when it is replaced or when the row
    /// is destroyed.
    /// </summary>
    private Texture2D _texture = null;

    public EventDefinition EventDef {
        get {
            return _eventDefinition;
        }
    }

    public CampaignProgression Progression {
        get {
            return _progression;
        }
        // Assigning a progression immediately redraws the row.
        set {
            _progression = value;
            UpdateVisual();
        }
    }

    public void ConfigureItem(EventDefinition eventDef, CampaignProgression progression, bool playCleared = false) {
        // Putting the gate ten seconds in the past makes the next UpdateSubText call refresh at
        // once. Because the gate only advances by one per refresh, it then refreshes on
        // consecutive frames until it catches up with Time.time.
        _lastUpdate = Time.time - 10;
        _progression = progression;
        _eventDefinition = eventDef;
        // Paired with ReportObjectLoaded in onSpriteLoaded, which fires when the cover texture
        // arrives.
        LoadingManager.Instance.RegisterObjectToLoad(this);

        // The cover stays hidden until onSpriteLoaded has a sprite to show.
        BackCover.gameObject.SetActive(false);
        ImageManager.Instance.GetTexture("Events/" + _eventDefinition.Cover + ".jpg", onSpriteLoaded, true);

        if (string.IsNullOrEmpty(eventDef.Color) == false) {
            Ribbon.color = Utils.ParseColor(eventDef.Color);
        }

        // An end date of DateTime.MaxValue is treated as "no end", so the countdown is hidden.
        if (eventDef.GetEndDateTime(DateTime.Now) == DateTime.MaxValue) {
            TimeToStartText.gameObject.SetActive(false);
        } else {
            TimeToStartText.gameObject.SetActive(true);
            TimeToStartText.ReferenceDate = eventDef.GetEndDateTime(DateTime.Now);
        }

        // When the player's level is too low, the start button is replaced by the required-level
        // text and OpenButton is disabled here.
        if (ProgressionManager.Instance.PlayerProgression.XpLevel >= eventDef.MinLevel) {
            _hasRequiredLevel = true;
            StartButtonObject.SetActive(true);
            RequiredLevelText.gameObject.SetActive(false);
        } else {
            _hasRequiredLevel = false;
            OpenButton.interactable = false;
            StartButtonObject.SetActive(false);
            RequiredLevelText.gameObject.SetActive(true);
            RequiredLevelText.LocalizedText = string.Format(LocalizationManager.Instance.Localize("event_minlevel_text"), eventDef.MinLevel);
        }

        UpdateVisual(playCleared);
    }

    /// <summary>
    /// Any texture held from an earlier load is released first. The `this != null` test relies on
    /// Unity's destroyed-object comparison: if the row or its cover is gone, the new texture goes
    /// straight back to ImageManager.
    /// </summary>
    private void onSpriteLoaded(string texName, Texture2D tex) {
        ReleaseTexture();
        if (this != null && BackCover != null) {
            _texture = tex;
            // The sprite covers the whole texture and uses a centred pivot.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            BackCover.sprite = sprite;
            BackCover.gameObject.SetActive(true);
            LoadingManager.Instance.ReportObjectLoaded(this);
        } else {
            ImageManager.Instance.ReleaseTexture(tex);
        }
    }

    private void ReleaseTexture() {
        ImageManager.Instance.ReleaseTexture(_texture);
        _texture = null;
    }

    private void OnDestroy() {
        ReleaseTexture();
    }

    public void Update() {
        UpdateSubText();
    }

    /// <summary>
    /// The refresh runs only once Time.time has passed the gate.
    /// </summary>
    private void UpdateSubText() {
        if (_lastUpdate < Time.time) {
            _lastUpdate++;
            if (_eventDefinition == null) return;

            string leftText;
            bool overtimed = false;

            if (_progression == null) {
                // Unstarted events show their full allotted time. A TimeSpan tick is 100 ns, so
                // one hour is 3.6e10 ticks; for example, 1.5 hours gives 5.4e10 ticks, which is
                // 1h30m. A value of zero or less means there is no time limit.
                if (_eventDefinition.HoursToComplete <= 0) {
                    leftText = LocalizationManager.Instance.Localize("no_time_limit");
                } else {
                    var span = new System.TimeSpan((long)Math.Ceiling(3.6e10 * _eventDefinition.HoursToComplete));
                    leftText = string.Format(
                        LocalizationManager.Instance.Localize("time_to_complete"),
                        LocalizationManager.Instance.LocalizeTime(span));
                }
            } else {
                // Started events ask the progression for the remaining time, where
                // TimeSpan.MaxValue means unlimited. A span of zero or less marks the event as out
                // of time.
                var span = ((EventProgression)_progression).GetTimeLeft(_eventDefinition);

                if (span != TimeSpan.MaxValue) {
                    leftText = string.Format(
                        LocalizationManager.Instance.Localize("time_left"),
                        LocalizationManager.Instance.LocalizeTime(span));
                    var days = span.TotalMilliseconds;
                    if (days <= 0) overtimed = true;
                } else {
                    leftText = LocalizationManager.Instance.Localize("no_time_limit");
                }
            }

            OutOfTimeText.gameObject.SetActive(overtimed);
            // The button is only touched when the level requirement is met or the event has
            // started, so a locked, unstarted event keeps the disabled state set in ConfigureItem.
            if (_hasRequiredLevel || StartedRoot.activeSelf) {
                OpenButton.interactable = !overtimed;
            }
            // An out-of-time event gets a greyed cover.
            BackCover.color = overtimed ? new Color(0.75f, 0.75f, 0.75f) : Color.white;

            // The subtitle is the lower-cased difficulty key, followed by the remaining-time text
            // only while time remains. An out-of-time event shows only the difficulty.
            if (!overtimed) {
                SubTitleText.text = LocalizationManager.Instance.Localize(
                    String.Format("$difficulty_{0} - {1}", _eventDefinition.difficulty.ToString().ToLower(), leftText));
            } else {
                SubTitleText.text = LocalizationManager.Instance.Localize(
                    String.Format("$difficulty_{0}", _eventDefinition.difficulty.ToString().ToLower(), leftText));
            }

            // Font sizes are refitted after the text has changed length.
            BestFitStaticFont.UpdateFontSizes(gameObject);
        }
    }

    /// <summary>
    /// A non-null newProgression replaces the stored one. JustBeenCleared keeps CompleteTag hidden
    /// so that PlayClearedAnimation can reveal it later.
    /// </summary>
    public void UpdateVisual(bool JustBeenCleared = false, EventProgression newProgression = null) {
        if (newProgression != null) {
            this._progression = newProgression;
        }
        StartedRoot.SetActive(_progression != null);
        UnstartedRoot.SetActive(_progression == null);
        // The "new" flag shows until the event id appears in the player's SeenEvents list.
        NewFlag.SetActive(ProgressionManager.Instance.PlayerData.SeenEvents.IndexOf(_eventDefinition.Id) == -1);

        TitleText.LocalizedText = (_eventDefinition.Caption ?? _eventDefinition.Id);

        UpdateSubText();

        // Monster rewards use MonsterRewardDisplay when it is assigned; every other case falls
        // through to ItemRewardDisplay.
        if (_eventDefinition.ClearedReward.ItemType == ValuableType.Monster && MonsterRewardDisplay != null) {
            MonsterRewardDisplay.gameObject.SetActive(true);
            if (ItemRewardDisplay != null) {
                ItemRewardDisplay.gameObject.SetActive(false);
            }
            MonsterRewardDisplay.InitWithValuable(_eventDefinition.ClearedReward);
        } else {
            ItemRewardDisplay.gameObject.SetActive(true);
            if (MonsterRewardDisplay != null) {
                MonsterRewardDisplay.gameObject.SetActive(false);
            }
            ItemRewardDisplay.InitWithValuable(_eventDefinition.ClearedReward);
        }

        if (_progression != null) {
            // Dungeons count toward the objective only when NeedCompleteDungeons is set, and each
            // quest item is capped at its required count. Example: 4 dungeons with 2 cleared, plus
            // one item needing 10 with 15 collected, gives a total of 14 and a count of 12; the
            // ratio is about 0.857 and the label shows 85.
            long objectiveTotal = 0;
            long objectiveCount = 0;
            if (_eventDefinition.NeedCompleteDungeons) {
                //Add dungeon count
                objectiveTotal += _eventDefinition.Dungeons.Count;
                objectiveCount += _progression.CountDungeonCleared();
            }
            // Add QuestItems
            foreach(var questItem in _eventDefinition.QuestItemsToCollect) {
                objectiveTotal += questItem.Count;
                objectiveCount += Math.Min(
                    questItem.Count, ((EventProgression)_progression).GetQuestItemCount(questItem.Id));
            }
            
            var ratio = (float)objectiveCount / (float)objectiveTotal;
            this.ProgressBar.Value = ratio;
            this.ProgressStatus.text = string.Format(LocalizationManager.Instance.Localize("event_objective_caption"),
                Mathf.FloorToInt(ratio * 100f));

            CompleteTag.SetActive(_progression.IsCleared(_eventDefinition) && !JustBeenCleared);

            // Each loot percentage is floored, and a total of zero shows 0%. For example, 3 opened
            // chests out of 7 displays 42%.
            int chestTotal = CampaignsDefinitionManager.Instance.QuestIndex.CountChestsByRange(_eventDefinition.Dungeons);
            int commonTotal = _eventDefinition.CountTotalLoots(true, false, false);
            int rareTotal = _eventDefinition.CountTotalLoots(false, true, false);

            ChestCompletion.text = (chestTotal > 0 ? Mathf.FloorToInt(_progression.CountOpenedChest() / (float)chestTotal * 100f) : 0).ToString() + "%";
            CommonCompletion.text = (commonTotal > 0 ? Mathf.FloorToInt(_progression.CountCommonLoot() / (float)commonTotal * 100f) : 0).ToString() + "%";
            RareCompletion.text = (rareTotal > 0 ? Mathf.FloorToInt(_progression.CountRareLoot() / (float)rareTotal * 100f) : 0).ToString() + "%";
        } else {
            CompleteTag.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the tag and stops running tweens, then shows the stamp after the delay. The returned
    /// time is the stamp duration plus the delay plus 0.3 s for the bump, so the default is 0.85 s.
    /// </summary>
    public float PlayClearedAnimation(float delay = 0.25f) {
        float duration = 0.3f;
        CompleteTag.SetActive(false);
        CompleteTag.transform.KillAllTweens();
        this.KillAllTweens();

        // This local copy is what the delayed lambda captures.
        float duration_tmp = duration;
        DOVirtual.DelayedCall(delay, () => {
            ActivateClearFlag(duration_tmp);
        });
        return duration + delay + 0.3f;
    }

    /// <summary>
    /// The tag's current scale becomes the tween target. The tag then starts at three times that
    /// size and eases back with OutBack, and the row bump is scheduled to start exactly when the
    /// shrink ends.
    /// </summary>
    public void ActivateClearFlag(float duration) {
        var targetScale = CompleteTag.transform.localScale;
        CompleteTag.transform.localScale = new Vector3 (3, 3, 1);
        CompleteTag.SetActive(true);
        DOVirtual.DelayedCall(duration, BumpInitScale);
        CompleteTag.transform.DOScale(targetScale, duration).SetEase(Ease.OutBack);
    }

    /// <summary>
    /// Plays the stamp sound and bounces the whole row back from 95% scale over 0.3 s.
    /// </summary>
    public void BumpInitScale() {
        SoundManager.instance.PlaySound("Sound/SoundFX/level_stamp", 1f, 1f, 0f);
        transform.localScale = new Vector3 (0.95f, 0.95f, 1);
        transform.DOScale (Vector3.one, 0.3f).SetEase (Ease.OutBounce);
    }

    public override GameObject GetMovablePanel() {
        return gameObject;
    }
}

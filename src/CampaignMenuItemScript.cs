/*
 * Shows one story campaign as a list row: a title banner, campaign number, dungeons cleared, a
 * thumbnail, chest and loot progress bars, and state flags. Awake resolves the child components by
 * path under "Panel", hides the flags and sets CampaignIndex to -1. ConfigureItem then fills every
 * widget from a definition and its progression. For a new campaign it also creates a notification
 * widget subscribed to OnCampaignsUpdated; OnDestroy removes that subscription. AnimCleared and
 * PlayShiningEffect schedule their effects with DOTween delayed calls and return timing values
 * that callers can chain.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using DG.Tweening;

public class CampaignMenuItemScript : IListItem {
	[SerializeField] private Material _shiningMaterial;
	private CampaignDefinition _campaignDefinition;
	private CampaignProgression _campaignProgression;
	private bool _isConfigured;
	private Text _title;
	private Text _campaignCounter;
	private Image _titleBanner;
	private Text _dungeonCleared;
	private Text _chestText;
	private ProgressBar _chestProgress;
	private Text _commonLootText;
	private ProgressBar _commonLootProgress;
	private Text _rareLootText;
	private ProgressBar _rareLootProgress;
    private GameObject _newFlag;
    private GameObject _clearedFlag;
	private GameObject _completedFlag;
	private DungeonThumbnailScript _dungeonThumbnail;
	private UIParticles _particle;
	private NumberedNotificationWidget _newWidget;
	/// <summary>
	/// This format string is localized once, when the instance is constructed, so
	/// LocalizationManager must already be available at that point.
	/// </summary>
	string dungeon_loc_key = LocalizationManager.Instance.Localize("campaignmenu_dungeoncleared_number");

	public CampaignDefinition CampaignDef { get { return _campaignDefinition; } set { _campaignDefinition = value; } }
	public CampaignProgression CampaignProg { get { return _campaignProgression; } set { _campaignProgression = value; } }
	public int CampaignIndex { get; set; }
	public bool IsConfigured { get { return _isConfigured; } }

	/// <summary>
	/// Looks up the component on every access.
	/// </summary>
	public Button Button { get { return gameObject.GetComponent<Button>(); } }

	void Awake () {
		_isConfigured = false;
		ResolveGameObjects();
		ToogleFlags(false, false, false);
		this.CampaignIndex = -1;
	}

    /// <summary>
    /// Removes the widget's subscription so the manager event no longer calls into a destroyed
    /// widget.
    /// </summary>
    void OnDestroy() {
        if (_newWidget != null) {
            CampaignsDefinitionManager.Instance.OnCampaignsUpdated -= _newWidget.OnSourceUpdate;
        }
    }

	/// <summary>
	/// The null check on _title makes the lookup run once; every path is relative to the "Panel"
	/// child.
	/// </summary>
	void ResolveGameObjects() {
		if (_title == null) {
			var panel = transform.FindChild("Panel").gameObject;
			_title = panel.FindComponent<Text>("Title/Text");
			_campaignCounter = panel.FindComponent<Text>("Title/CampaignCounter");
			_titleBanner = panel.FindComponent<Image>("Title");
			_dungeonCleared = panel.FindComponent<Text>("DungeonCleared");
			_chestText = panel.FindComponent<Text>("Chest/Text");
			_commonLootText = panel.FindComponent<Text>("CommonLoot/Text");
			_rareLootText = panel.FindComponent<Text>("RareLoot/Text");
			_particle = panel.FindComponent<UIParticles>("Particles");
			_chestProgress = panel.FindComponent<ProgressBar>("Chest/Progress/ProgressBar");
			_commonLootProgress = panel.FindComponent<ProgressBar>("CommonLoot/Progress/ProgressBar");
			_rareLootProgress = panel.FindComponent<ProgressBar>("RareLoot/Progress/ProgressBar");
			_dungeonThumbnail = panel.FindComponent<DungeonThumbnailScript>("DungeonThumbnail");
			_newFlag = panel.transform.FindChild ("NewFlag").gameObject;
			_clearedFlag = panel.transform.FindChild ("ClearedFlag").gameObject;
			_completedFlag = panel.transform.FindChild ("CompletedFlag").gameObject;
		}
	}

	public void ConfigureItem(CampaignProgression progress, CampaignDefinition campaign, bool showCleared = true) {
		_isConfigured = true;
		CampaignDef = campaign;
		CampaignProg = progress;
		Color color = Color.white;
		// Retrieve destination's color:
		DungeonDefinition destination = campaign.GetDungeon(progress.Dungeons.Count-1);
		if(destination.DungeonIndex != null){
			MonsterDefinition chiefMonster = MonsterDefinitionManager.Instance.GetMonster(destination.DungeonIndex.BossId);
			if(chiefMonster != null)
				color = Utils.ColorFromElement(chiefMonster.Element);
		}
		this.SetTitle(campaign.Caption ?? campaign.Id, color);
		// The counter is the campaign's 1-based position in the current chapter; a campaign not
		// found there gives IndexOf -1, which shows as 0.
		this.SetCampaignCounter(CampaignsDefinitionManager.Instance.CurrentChapter.IndexOf(CampaignDef) + 1 );
		SetDungeonCleared(progress.CountDungeonCleared(), campaign.Dungeons.Count);
		// The thumbnail uses the same furthest dungeon, paired with its progress entry.
		_dungeonThumbnail.ConfigureThumbnail(campaign.GetDungeon(progress.Dungeons.Count-1), progress.Dungeons[progress.Dungeons.Count-1], 0.35f);

		int chestTotal = CampaignsDefinitionManager.Instance.QuestIndex.CountChestsByRange(campaign.Dungeons);
		int chestCount = progress.CountOpenedChest();
		this.SetChest(chestCount, chestTotal);
		this.SetCommonLoot(progress.CountCommonLoot(), CampaignDef.CountTotalLoots(true, false, false));
		this.SetRareLoot(progress.CountRareLoot(), CampaignDef.CountTotalLoots(false, true, false));
		// The cleared and completed flags appear only when showCleared is true, which lets a
		// caller hide them until AnimCleared plays.
		ToogleFlags(progress.IsNew(),
		            progress.IsCleared(campaign) && showCleared,
		            progress.IsCompleted(campaign) && showCleared);
		// New campaigns get a numbered badge on the panel whose count refreshes whenever campaigns
		// are updated.
		if (progress.IsNew()) {
			_newWidget = NumberedNotificationWidget.Instantiate(CampaignsDefinitionManager.Instance.GetStoryCampaignsNewNumberInfos,
			                               new Vector2(371.1f, -24.7f),
			                               GetMovablePanel().transform,
			                               false);
			CampaignsDefinitionManager.Instance.OnCampaignsUpdated += _newWidget.OnSourceUpdate;
		}
	}

	public void SetTitle(string title, Color bannerColor) {
		if (_title != null) {
			_title.text = LocalizationManager.Instance.Localize(title);
		}
		_titleBanner.color = bannerColor;

	}

	void SetCampaignCounter(int currentIndex) {
		_campaignCounter.text = string.Format(LocalizationManager.Instance.Localize("campaignmenu_campaignnumber"), currentIndex);
	}

	public void SetDungeonCleared(int current, int total) {
		if (_dungeonCleared != null) {
			_dungeonCleared.text = string.Format(dungeon_loc_key, current, total);
		}
	}

	/// <summary>
	/// A total of zero leaves the bar and text untouched. Example: 5 of 8 chests sets the bar to
	/// 0.625 and the text to "62 %".
	/// </summary>
	public void SetChest(int current, int total) {
		if (_chestProgress != null && _chestText != null && total > 0) {
			float ratio = current/(float)total;
			_chestProgress.Value = ratio;
			_chestText.text = Mathf.FloorToInt(ratio * 100f) + " %";
		}
	}

	public void SetCommonLoot(int current, int total) {
		if (_commonLootProgress != null && _commonLootText != null && total > 0) {
			float ratio = current/(float)total;
			_commonLootProgress.Value = ratio;
			_commonLootText.text = Mathf.FloorToInt(ratio * 100f) + " %";
		}
	}

	public void SetRareLoot(int current, int total) {
		if (_rareLootProgress != null && _rareLootText != null && total > 0) {
			float ratio = current/(float)total;
			_rareLootProgress.Value = ratio;
			_rareLootText.text = Mathf.FloorToInt(ratio * 100f) + " %";
		}
	}

	/// <summary>
	/// Picks the completed flag if the campaign is completed, otherwise the cleared flag; either
	/// way it uses the cleared flag's scale as the target. The flag is hidden and set to three
	/// times size, then after the delay it is shown and eased back, with the row bump once the
	/// shrink ends. The return value is the delay plus 0.6 s.
	/// </summary>
	public float AnimCleared(float delay = 0.0f) {
        GameObject targetFlag = null ;
        if (_campaignProgression.IsCompleted (_campaignDefinition)) {
            targetFlag = _completedFlag;
        } else {
            targetFlag = _clearedFlag;
        }
        var targetScale = _clearedFlag.transform.localScale;

        float duration = 0.3f;
        targetFlag.SetActive(false);
        targetFlag.transform.localScale = new Vector3 (3, 3, 0);
        targetFlag.transform.KillAllTweens ();

        DOVirtual.DelayedCall(delay,    () => ActivateClearFlag (targetFlag));
        DOVirtual.DelayedCall(delay+duration, BumpInitScale);
        targetFlag.transform.DOScale(targetScale, duration).SetEase (Ease.OutBack).SetDelay(delay);
        return duration + delay + 0.3f;
    }

	public void BumpInitScale() {
		SoundManager.instance.PlaySound("Sound/SoundFX/level_stamp", 1f, 1f, 0f);
		transform.localScale = new Vector3 (0.95f, 0.95f, 1);
		transform.DOScale (Vector3.one, 0.3f).SetEase (Ease.OutBounce);
	}

    // helper
    public void ActivateClearFlag(GameObject targetFlag){
        targetFlag.SetActive(true);
    }

	/// <summary>
	/// The cleared flag is suppressed whenever the completed flag is on, so at most one of the two
	/// is visible.
	/// </summary>
	public void ToogleFlags(bool NewFlagState, bool clearedFlagState, bool completedFlagState) {
        if (_newFlag != null) {
            _newFlag.SetActive (NewFlagState);
        }
        if (_clearedFlag != null) {
            _clearedFlag.SetActive (clearedFlagState && !completedFlagState);
        }
		if (_completedFlag != null) {
			_completedFlag.SetActive (completedFlagState);
		}
	}

	/// <summary>
	/// Returns only the delay; the sound and particles start at that moment.
	/// </summary>
	public float PlayShiningEffect(float delay = 0.0f) {
		DOVirtual.DelayedCall(delay, ShineEffect);
		return delay;
	}

	void ShineEffect() {
		SoundManager.instance.PlaySound("Sound/SoundFX/level_arrive", 1f, 1f, 0f);
		_particle.IsEmitting = true;
	}

	/// <summary>
	/// The "Panel" child is the part that moves, and the new-campaign widget is parented to it.
	/// </summary>
	public override GameObject GetMovablePanel() {
		return transform.FindChild("Panel").gameObject;
	}
}

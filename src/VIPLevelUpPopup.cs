/*
 * Shows the VIP level-up celebration and applies the new level's perks. Start looks up three ray
 * images, and Update spins each one every frame, so Start must run first. InitializeText fills the
 * title and two detail texts from the VIP config. It then grants the new level's refills, raid
 * tickets and full fight tokens, saves, marks the popup ready and starts fireworks. Each firework
 * is taken from the pool and released back to it four seconds later.
 */
using System;
using System.Text;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class VIPLevelUpPopup : PopUpGeneric
{
	#region Attributes

	/// <summary>
	/// Ray images found in Start and turned every frame by Update, each at its own speed.
	/// </summary>
	private Image _ray1;
	private Image _ray2;
	private Image _ray3;
	private long idx;

	#endregion Attributes

	#region Constructor & static methods

	/// <summary>
	/// Starts not ready; InitializeText switches it to ready once texts and rewards are in place.
	/// </summary>
	public VIPLevelUpPopup() : base() { _isReady = false; }

	#endregion Constructor & static methods

	#region Properties

	public override bool NeedScalePreviousPopUps { get { return true; } }

	#endregion Properties

	#region MonoBehaviour

	// Use this for initialization
	void Start()
	{
		// Update dereferences all three every frame, so each named child must exist under this
		// object.
		_ray1 = Utils.FindComponent<Image>(gameObject, "Ray1");
		_ray2 = Utils.FindComponent<Image>(gameObject, "Ray2");
		_ray3 = Utils.FindComponent<Image>(gameObject, "Ray3");
	}

	// Update is called once per frame
	void Update()
	{
		// Angles are in degrees, so the rays turn clockwise at 2.5, about 5.8 (2.321 × 2.5) and
		// about 8.3 (3.321 × 2.5) degrees per second, and they never line up for long.
		_ray1.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 2.5f);
		_ray2.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 2.321f * 2.5f);
		_ray3.transform.localEulerAngles += new Vector3(0, 0, -Time.deltaTime * 3.321f * 2.5f);
	}

	#endregion MonoBehaviour

	#region Methods

	public void OkAction()
	{
		OnPopUpValidated();
		OnPopUpClosed();
	}

	/// <summary>
	/// Both oldLevel and the player's current level index VIPLevels directly, so each must be a
	/// valid index in the config array.
	/// </summary>
	public void InitializeText(int oldLevel)
	{
		long newLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;

		Text titre = Utils.FindComponent<Text>(gameObject, "PopUp/Title");
		titre.text = String.Format(LocalizationManager.Instance.Localize("viplevelup_title"), newLevel);

		Text details = Utils.FindComponent<Text>(gameObject, "PopUp/Details");
		VIPLevel[] vipLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
		// A next level exists only if index newLevel + 1 exists: with 6 entries and newLevel 5, 6
		// > 6 fails and the max-level text is used instead.
		if (vipLevels.Length > newLevel + 1)
		{
			// Example: next level needs 1000 points and the player holds 850, so 150 is shown as
			// missing.
			long missingPoints =
				vipLevels[newLevel + 1].VIPPointsRequired -
				ProgressionManager.Instance.PlayerData.GetSpecialItemCount("VIPPoint");
			details.text = String.Format(LocalizationManager.Instance.Localize("viplevelup_congrats"), missingPoints);
		}
		else
		{
			details.text = LocalizationManager.Instance.Localize("viplevelup_maxcongrats");
		}

		// Header line, then raid tickets, food refills and PvP tokens, each showing the new value
		// and its gain over oldLevel.
		StringBuilder sb = new StringBuilder();
		Text details2 = Utils.FindComponent<Text>(gameObject, "PopUp/Details2");
		sb.Append(LocalizationManager.Instance.Localize("viplevelup_details"));
		sb.Append(Environment.NewLine);
		sb.Append(StatReport(
			"viplevelup_raidtickets",
			vipLevels[newLevel].RaidTicketsPerDay,
			vipLevels[oldLevel].RaidTicketsPerDay));
		sb.Append(Environment.NewLine);
		sb.Append(StatReport(
			"viplevelup_foodrefill",
			vipLevels[newLevel].FoodRefillPerDay,
			vipLevels[oldLevel].FoodRefillPerDay));
		sb.Append(Environment.NewLine);
		sb.Append(StatReport(
			"viplevelup_pvptokens",
			vipLevels[newLevel].MaxFightToken,
			vipLevels[oldLevel].MaxFightToken));
		details2.text = sb.ToString();
		details2.GetComponent<BestFitStaticFont>().UpdateSize();

		// Refills left are overwritten with the new daily allowance, while raid tickets are only
		// raised to it, so a player already holding more keeps them.
		ProgressionManager.Instance.PlayerData.EnergyRefillLeft = (long)vipLevels[newLevel].FoodRefillPerDay;
		int amount = vipLevels[newLevel].RaidTicketsPerDay;
		if (ProgressionManager.Instance.PlayerData.GetSpecialItemCount("RaidTicket") < amount)
		{
			ProgressionManager.Instance.PlayerData.SetSpecialItemCount("RaidTicket", amount);
		}
		ProgressionManager.Instance.PlayerProgression.CurrentFightTokens =
			ProgressionManager.Instance.PlayerProgression.MaxFightTokens;
		// Saved once, after all three perk changes, so they are written together.
		ProgressionManager.Instance.SaveProgressionToDisk(false);
		MenuManager.Instance.HeaderPanel.UpdateHeader(0.5f);

		// Marked ready only after the rewards are saved; the fireworks start last.
		updateReadystate(true);
		DoFireWorks();
	}

	/// <summary>
	/// Example: new 5 and old 3 give a black "5" and "(+2)"; equal values leave the diff string
	/// empty. The localized label takes them as {0} and {1}.
	/// </summary>
	private object StatReport(string labelLocKey, int newValue, int oldValue)
	{
		String newValueStr = string.Format("<color=#000000>{0}</color>", newValue);
		long diff = newValue - oldValue;
		string diffStr = String.Empty;
		if (diff != 0)
		{
			diffStr = string.Format("<color=#CE72FF>(+{0})</color>", diff);
		}
		return String.Format(LocalizationManager.Instance.Localize(labelLocKey), newValueStr, diffStr);
	}

	public override void OnPopUpOpened()
	{
		FrameRateController.Instance.DeclareActivity(5f);
		base.OnPopUpOpened();
	}

	private void DoFireWorks()
	{
		// Delays and positions pair by index: top centre at 0 s, right at 0.3 s, left at 0.6 s,
		// all at z 80.
		float[] delays = new float[] { 0, 0.3f, 0.6f };
		Vector3[] positions = new Vector3[]
		{
			new Vector3(0, 3.82f, 80),
			new Vector3(2.37f, 2.36f, 80),
			new Vector3(-2.37f, 2.36f, 80)
		};
		for (int i = 0; i < delays.Length; ++i)
		{
			// The copy gives each lambda its own index; the shared loop variable would read 3 when
			// the delayed calls run.
			int sndex = i;
			DOVirtual.DelayedCall(delays[i], () => LaunchFireWorks(positions[sndex]));
		}
	}

	private void LaunchFireWorks(Vector3 pos)
	{
		// Pooled firework placed on the UI_FX layer under UIFXCamera at pos, keeping its size.
		GameObject go = PoolManager.Instance.Instantiate("FXPrefabs/Firework2");
		FrameRateController.Instance.DeclareActivity(4f);
		go.layer = LayerMask.NameToLayer("UI_FX");
		Utils.KeepSizeButChangeParent(go.transform, GameObject.Find("UIFXCamera").transform, pos);
		GameObject go_tmp = go;
		DOVirtual.DelayedCall(4, () => DestroyLoot(go_tmp));
	}

	/// <summary>
	/// Hands the firework back to the pool instead of destroying it.
	/// </summary>
	private void DestroyLoot(GameObject obj)
	{
		PoolManager.Instance.Release(obj);
	}

	/// <summary>
	/// Stacks the full VIP table on top with a scale-up animation; Configure marks it ready.
	/// </summary>
	public void ClickOnDetailsButton()
	{
		VIPPopUp popup = PopUpManager.Instance.PushPopup("VIPPopup", 0, PopUpManager.EPopUpAnimation.ScaleUp) as VIPPopUp;
		popup.Configure();
	}

	#endregion Methods
}

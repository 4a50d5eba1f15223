/*
 * Builds the VIP level table and the player's progress toward the next level. Start shows the
 * point count and fills a grid with one row per level from 1 up, each with required points and
 * perks. The current level's row is highlighted, and the list is scrolled toward it. Progress
 * shows points still missing and a bar, or a max-level message at the last level.
 * ComputeNewVerticalScrollPosition reads the grid height that Start sets, so it must run after
 * that sizing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class VIPPopUp : PopUpGeneric
{
	#region Attributes

	/// <summary>
	/// References set on the prefab; Start reads or fills every one of them.
	/// </summary>
	[SerializeField]
	private Text _vipPointsCount;
	[SerializeField]
	private LocalizedTextField _vipPointsName;
	[SerializeField]
	private GridLayoutGroup _grid;
	[SerializeField]
	private GameObject _cellPrefab;
	[SerializeField]
	private ScrollRect _scroll;
	[SerializeField]
	private Sprite _selectedSprite;

	[SerializeField]
	private Text _vipPointsLevelStatus;
	[SerializeField]
	private Text _vipPointsForNextLevel;
	[SerializeField]
	private Text _vipPointsProgress;
	[SerializeField]
	private ProgressBar _vipPointsProgressBar;

	#endregion Attributes

	#region Constructors

	#endregion Constructors

	#region Properties

	#endregion Properties

	#region MonoBehaviour

	// Use this for initialization
	private void Start()
	{
		long nbPoints = ProgressionManager.Instance.PlayerData.GetSpecialItemCount("VIPPoint");
		_vipPointsCount.text = nbPoints.ToString();
		// Singular name for 0 or 1 point, plural above.
		_vipPointsName.LocalizedText = nbPoints <= 1 ? "vippopup_vippoint" : "vippopup_vippoint_plural";

		VIPLevel[] vipLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
		int currentVIPIndex = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;

		// Level 0 gets no row, so the grid is sized for Length − 1 rows: 6 levels with cells 100
		// high and spacing 10 give 5 × 110 = 550.
		if (vipLevels != null && vipLevels.Length > 0)
		{
			(_grid.transform as RectTransform).sizeDelta = new Vector2(_grid.cellSize.x, (_grid.cellSize.y + _grid.spacing.y) * (vipLevels.Length - 1));

			// Row i shows level i, so row index is level minus one.
			for (int i = 1; i < vipLevels.Length; ++i)
			{
				GameObject go = (GameObject)Instantiate(_cellPrefab);
				Text level = Utils.FindComponent<Text>(go, "Level");
				level.text = "VIP " + i;
				Text points = Utils.FindComponent<Text>(go, "VIPPointsRequired");
				points.text = vipLevels[i].VIPPointsRequired.ToString();
				Text bonus = Utils.FindComponent<Text>(go, "Bonus");
				// These rows always use the plural templates, whatever the count.
				string refillTmpl = LocalizationManager.Instance.Localize("vippopup_refillbonus_plural");
				string ticketTmpl = LocalizationManager.Instance.Localize("vippopup_raidticketbonus_plural");
				string tokenTmpl = LocalizationManager.Instance.Localize("vippopup_pvptokensmax");

				bonus.text =
					String.Format(refillTmpl, vipLevels[i].FoodRefillPerDay) + Environment.NewLine +
					String.Format(ticketTmpl, vipLevels[i].RaidTicketsPerDay) + Environment.NewLine +
					String.Format(tokenTmpl, vipLevels[i].MaxFightToken);
				Image markBG = Utils.FindComponent<Image>(go, "BG");
				Image mark = Utils.FindComponent<Image>(go, "Current");
				// The row whose entry equals the current level's gets the Current marker and an
				// opaque background; the others are half transparent.
				if (vipLevels[i] == vipLevels[currentVIPIndex])
				{
					mark.gameObject.SetActive(true);
					markBG.color = new Color(1, 1, 1, 1);
				}
				else
				{
					mark.gameObject.SetActive(false);
					markBG.color = new Color(1, 1, 1, 0.5f);
				}

				go.transform.SetParent(_grid.transform);
				go.transform.localScale = Vector3.one;
			}

			// The current level's row index is level − 1; at level 0 the scroll position is left
			// as it is.
			if (currentVIPIndex > 0)
			{
				_scroll.verticalNormalizedPosition = ComputeNewVerticalScrollPosition(currentVIPIndex - 1);
			}

			// At or past the last level there is no next target, so the bar is full and the max
			// text is shown.
			if (currentVIPIndex >= vipLevels.Length - 1)
			{
				_vipPointsForNextLevel.text = String.Empty;
				_vipPointsProgress.text = LocalizationManager.Instance.Localize("vip_level_max");
				_vipPointsProgressBar.Value = 1;
			}
			else
			{
				long ptRequiredForCurrentLevel = vipLevels[currentVIPIndex].VIPPointsRequired;
				long ptRequiredForNextLevel = vipLevels[currentVIPIndex + 1].VIPPointsRequired;

				// Example: current level needs 500, next 1200, player has 800, giving 300
				// obtained, 700 total, 400 needed and a bar at about 0.43.
				long ptObtainedForNextLevel = nbPoints - ptRequiredForCurrentLevel;
				long ptTotalForNextLevel = ptRequiredForNextLevel - ptRequiredForCurrentLevel;
				long ptNeededForNextLevel = ptTotalForNextLevel - ptObtainedForNextLevel;
				_vipPointsForNextLevel.text = String.Format(
					LocalizationManager.Instance.Localize("vip_missing_points"),
					ptNeededForNextLevel,
					currentVIPIndex + 1);
				_vipPointsProgress.text = ptObtainedForNextLevel + "/" + ptTotalForNextLevel;
				_vipPointsProgressBar.Value = (float)ptObtainedForNextLevel / (float)ptTotalForNextLevel;
			}
			_vipPointsLevelStatus.text = String.Format(
				LocalizationManager.Instance.Localize("vip_level_status"),
				currentVIPIndex);

			BestFitStaticFont.UpdateFontSize(_vipPointsLevelStatus);
			BestFitStaticFont.UpdateFontSize(_vipPointsForNextLevel);
			BestFitStaticFont.UpdateFontSize(_vipPointsProgress);
		}
	}

	/// <summary>
	/// Returns 1 (top) for rows in the first half view, 0 (bottom) for the last half view, and
	/// otherwise centres the row. Example: cells 110, view 440 (4 rows, half 2), 10 rows, grid
	/// 1100. Index 5 gives top 605, 605 × 1.4 − 220 = 627, 627 / 1100 ≈ 0.57, so the result is
	/// about 0.43.
	/// </summary>
	public float ComputeNewVerticalScrollPosition(int index)
	{
		float totalGridSize = (_grid.transform as RectTransform).sizeDelta.y;
		int nbElems = GlobalGameConfigManager.Instance.GameConfig.VIPLevels.Length - 1;
		float cellSizeY = _grid.cellSize.y + _grid.spacing.y;
		float scrollSize = (_scroll.transform as RectTransform).sizeDelta.y;
		// Only whole rows count; the cast truncates.
		int nbElemInView = (int)(scrollSize / cellSizeY);

		if (index < (nbElemInView / 2))
		{
			return 1.0f;
		}
		else if (index >= (nbElems - nbElemInView / 2))
		{
			return 0.0f;
		}
		float scrollTop = (index + 0.5f) * cellSizeY;
		float verticalNormalizedPosition = 1.0f - ((scrollTop * (1 + scrollSize / totalGridSize) - 0.5f * scrollSize) / totalGridSize);
		return verticalNormalizedPosition;
	}

	#endregion MonoBehaviour

	#region Methods

	/// <summary>
	/// Declines, then closes.
	/// </summary>
	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}

	/// <summary>
	/// Returns itself so the caller can chain after pushing the popup.
	/// </summary>
	public VIPPopUp Configure()
	{
		updateReadystate(true);
		return this;
	}

	#endregion Methods
}

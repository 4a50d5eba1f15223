/*
 * Builds a list entry for one PvP opponent, showing name, level, league, rank, points for a win,
 * three team cards and the team's computed strength. Selecting it stores the opponent on the PvP
 * manager, marks the prefight menu for an attack and pushes that menu. The button stays disabled
 * until RefreshButton turns it back on.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class PvPOpponentMenuItem : IListItem
{
	[SerializeField] private GameObject _panel;
	[SerializeField] private ContentImage _divisionImage;
	[SerializeField] private Text _divisionName;
	[SerializeField] private Text _playerLevel;
	[SerializeField] private Text _divisionRank;
	[SerializeField] private Text _pointsToWin;
	[SerializeField] private Text _playerName;
	[SerializeField] private DropSlot[] _dropSlots;
    [SerializeField] private Text _teamStrengthLabel;
    [SerializeField] private Text _teamStrength;
    [SerializeField] private Button _selectButton;

    public override GameObject GetMovablePanel()
    {
        return _panel;
    }

    public void Init(PvpFighter fighter)
	{        
		string levelStr = string.Format(LocalizationManager.Instance.Localize("ally_rank"), fighter.Level);
		_playerName.text = LocalizationManager.AutoCaps(fighter.Nickname);
		_playerLevel.text = levelStr;
		_divisionRank.text = "#" + fighter.Rank;
		_divisionName.text = LocalizationManager.Instance.Localize("league_" + fighter.leagueLevel);
		_divisionImage.LoadImage("PvP/league_" + fighter.leagueLevel + ".png");

		// The localized short points label is appended straight after the number, with no space.
		_pointsToWin.text = "+" + fighter.PointsOfWin + LocalizationManager.Instance.Localize("pvp_points_short");
        _selectButton.onClick.AddListener(() => { GoToPreFightMenu(fighter); });

		// i takes the values 0, 3 and 6, so only those three team members are shown, in drop slots
		// i / 3 (0, 1, 2). The team needs at least seven entries and there must be three slots.
		for (int i = 0; i < 7; i += 3)
		{
			var m = MenuMonsterCardScript.Instantiate(fighter.Team[i], false, null);
			m.SetShortClick();
            m.DisplaySpecialText(0);
			_dropSlots[i / 3].Card = m;
			_dropSlots[i / 3].SetSlotEnabled(true);
		}

        _teamStrengthLabel.text = LocalizationManager.Instance.Localize("pvp_teamstrengthlabel");
        // The computed strength is truncated to an integer, so 1234.9 displays as 1234.
        _teamStrength.text = ((int)TeamData.ComputeTeamStrength(fighter.Team)).ToString();

        BestFitStaticFont.UpdateFontSize(_playerName);
        BestFitStaticFont.UpdateFontSize(_teamStrengthLabel);
        BestFitStaticFont.UpdateFontSize(_teamStrength);
    }

    private void GoToPreFightMenu(PvpFighter opponent)
    {
        // Blocks repeat clicks while the prefight screen is pushed.
        _selectButton.interactable = false;

        PvPManager.Instance.SelectedOpponent = opponent;
        // Both values are set before the push so the prefight screen can read the opponent and the
        // attack mode.
        PvPManager.Instance.ConfigPrefightMenuForAttack = true;
        MenuManager.Instance.PushMenu("PvPPrefightScreen", MenuManager.EMenuAnimation.ALLSWIPELEFT);
    }

    public void RefreshButton()
    {
        _selectButton.interactable = true;
    }
}

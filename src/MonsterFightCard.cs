using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A team monster's card on the dungeon HUD (InGameHudView.GetCardByMonster). A tap attacks with
/// the monster once its initiative gauge is full, a tap on its skill button starts its skill once
/// ready, and a hold shows the skill. What it shows is kept as state.
/// </summary>
public class MonsterFightCard : MonoBehaviour
{
	public MonsterFightModel monsterFightModel;

	/// <summary>
	/// The gauge as shown, 0..1.
	/// </summary>
	public float InitiativeGauge;
	public bool ShowsReady;
	public bool ShowsAbilityReady;
	public int AbilityCountDown;
	public bool IsAffectedByAbility;
	public List<string> AbilityIcons = new List<string>();
	public bool HasTutoFinger;

	private Button _button;

	public PlayerMonster Monster
	{
		get { return monsterFightModel != null ? monsterFightModel.Monster : null; }
	}

	public void Configure(MonsterFightModel model)
	{
		monsterFightModel = model;
		if (_button == null)
		{
			_button = GetComponent<Button>();
			if (_button == null)
				_button = gameObject.AddComponent<Button>();
			_button.onClick.AddListener(OnClick);
		}
		UpdateInitiativeTurn();
		UpdateAbility();
	}

	public void UpdateInitiativeTurn()
	{
		if (monsterFightModel == null)
			return;
		InitiativeGauge = Mathf.Clamp01(monsterFightModel.InitiativeTurn / FightManager.TOTAL_ATTACK_QUANTUM);
		ShowsReady = monsterFightModel.IsReady;
	}

	public void UpdateAbility()
	{
		if (monsterFightModel == null)
			return;
		ShowsAbilityReady = monsterFightModel.AbilityReady;
	}

	public void OnClick()
	{
		InGameHudView.Instance.OnCardClicked(this);
	}

	public void OnAbilityClick()
	{
		InGameHudView.Instance.OnAbilityClicked(this);
	}

	public void OnHold()
	{
		InGameHudView.Instance.OnCardHeld(this);
	}
}

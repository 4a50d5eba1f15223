using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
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
	private Tween _hold;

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
			GameObject abilityButton = new GameObject("AbilityButton");
			abilityButton.transform.SetParent(transform, false);
			abilityButton.AddComponent<Button>().onClick.AddListener(OnAbilityClick);
			// A hold as long as a menu card's (MenuMonsterCardScript); released sooner, it is no hold.
			EventTrigger.Entry down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
			down.callback.AddListener(data => _hold = DOVirtual.DelayedCall(0.5f, OnHold));
			EventTrigger.Entry up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
			up.callback.AddListener(data => _hold.Kill());
			gameObject.AddComponent<EventTrigger>().triggers.AddRange(new[] { down, up });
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

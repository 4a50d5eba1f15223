using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The dungeon HUD: the team's cards with their initiative gauges and skills, the team's shared HP
/// pool (the run is lost when it is empty), the run's counters, the enemies' gauges, the tutorial
/// fingers and the back key. MazeScript sets it up for each run; what it shows is kept as state.
/// </summary>
public class InGameHudView : MonoBehaviour
{
	private static InGameHudView _instance;

	public static InGameHudView Instance
	{
		get { return _instance; }
	}

	private MazeScript _maze;
	private readonly List<MonsterFightCard> _cards = new List<MonsterFightCard>();
	// Per enemy shown: x the life left (0..1), y the attack gauge (1 = attacks now).
	private readonly Dictionary<EnnemyScript, Vector2> _enemies = new Dictionary<EnnemyScript, Vector2>();

	private int _hpLeft;
	private int _maxHp;
	private long _torchLeft;
	private bool _creditTorches;

	public List<PlayerMonster> MonsterTeam = new List<PlayerMonster>();

	public long Coins;
	public long Xp;
	public long Level;
	public int SilverKeys;
	public long GoldKeys;
	public long CommonMysteryBoxes;
	public long RareMysteryBoxes;
	/// <summary>
	/// The run's treasure: the last special item, quest item or StarBox found, or null.
	/// </summary>
	public string SpecialItem;
	public bool MonstersShown;
	/// <summary>
	/// The text of the sign the player faces, or null.
	/// </summary>
	public string SignText;
	/// <summary>
	/// The last short message for the player ("door_locked_silver"...), or null.
	/// </summary>
	public string Message;

	void Awake()
	{
		_instance = this;
	}

	void OnDestroy()
	{
		if (_instance == this)
			_instance = null;
	}

	public List<MonsterFightCard> Cards
	{
		get { return _cards; }
	}

	public int MaxHp
	{
		get { return _maxHp; }
	}

	/// <summary>
	/// The team's HP pool, kept between 0 and the team's full HP. Emptying it loses the run.
	/// </summary>
	public int HpLeft
	{
		get { return _hpLeft; }
		set
		{
			_hpLeft = Mathf.Clamp(value, 0, _maxHp);
			if (_hpLeft <= 0 && _maze != null)
				_maze.TeamHpEmpty();
		}
	}

	/// <summary>
	/// Torches are the player's energy: the ones found in the run are credited at once.
	/// </summary>
	public long TorchLeft
	{
		get { return _torchLeft; }
		set
		{
			if (_creditTorches && value > _torchLeft)
				ProgressionManager.Instance.PlayerData.AddEnergy(value - _torchLeft);
			_torchLeft = value;
		}
	}

	/// <summary>
	/// Sets the HUD up for a run: one card for each team monster, the HP pool full and the counters
	/// from the player's data. In the first dungeon the cards stay hidden until ShowMonsters.
	/// </summary>
	public void Init(MazeScript maze, List<PlayerMonster> team, int hp, bool showMonsters)
	{
		Clear();
		_maze = maze;
		MonsterTeam = team;
		_maxHp = hp;
		_hpLeft = hp;

		PlayerProgressionModel player = ProgressionManager.Instance.PlayerProgression;
		_creditTorches = false;
		TorchLeft = ProgressionManager.Instance.PlayerData.CurrentEnergy;
		_creditTorches = true;
		Coins = 0;
		Xp = (long)ProgressionManager.Instance.PlayerData.Xp;
		Level = (long)player.XpLevel;
		SilverKeys = 0;
		GoldKeys = ProgressionManager.Instance.PlayerData.GetSpecialItemCount(ChestSpecialItem.GoldKey);
		CommonMysteryBoxes = 0;
		RareMysteryBoxes = 0;
		SpecialItem = null;
		SignText = null;
		Message = null;
		MonstersShown = showMonsters;

		Transform zone = transform;
		if (UIComponentManager.Instance != null && UIComponentManager.Instance.CardsZone != null)
			zone = UIComponentManager.Instance.CardsZone.transform;

		bool tutorial = TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon);
		GlobalGameConfigModel config = GlobalGameConfigManager.Instance.GameConfig;
		for (int i = 0; i < team.Count; i++)
		{
			PlayerMonster monster = team[i];
			int cooldown = monster.Definition.abilityCooldown;
			if (tutorial)
			{
				cooldown = monster.MonsterId == config.TutorialAbilityMonster ? config.TutorialSmallAbilityCounter : config.TutorialBigAbilityCounter;
			}
			GameObject cardObject = new GameObject("Card" + i);
			cardObject.AddComponent<RectTransform>();
			cardObject.transform.SetParent(zone, false);
			MonsterFightCard card = cardObject.AddComponent<MonsterFightCard>();
			card.Configure(new MonsterFightModel(monster, cooldown));
			cardObject.SetActive(showMonsters);
			_cards.Add(card);
		}
		UpdateAbilitiesDisplay();
	}

	/// <summary>
	/// Drops the run's cards and enemies.
	/// </summary>
	public void Clear()
	{
		foreach (MonsterFightCard card in _cards)
		{
			if (card != null)
				Destroy(card.gameObject);
		}
		_cards.Clear();
		_enemies.Clear();
		_maze = null;
		_maxHp = 0;
		_hpLeft = 0;
		_creditTorches = false;
	}

	public MonsterFightCard GetCardByMonster(Monster monster)
	{
		foreach (MonsterFightCard card in _cards)
		{
			if (card.Monster == monster)
				return card;
		}
		return null;
	}

	public void ShowMonsters()
	{
		MonstersShown = true;
		foreach (MonsterFightCard card in _cards)
			card.gameObject.SetActive(true);
	}

	public void SetSpecialItem(string itemId)
	{
		SpecialItem = itemId;
	}

	/// <summary>
	/// Refreshes each card's skill state: its counter, its icons and whether a skill acts on it.
	/// </summary>
	public void UpdateAbilitiesDisplay()
	{
		foreach (MonsterFightCard card in _cards)
		{
			card.UpdateAbility();
			card.AbilityIcons = FightManager.Instance.GetAbilityIconsForMonster(card.Monster);
			card.AbilityCountDown = FightManager.Instance.GetAbilityCountDown(card.Monster);
			card.IsAffectedByAbility = FightManager.Instance.IsAffectedByAbility(card.Monster, true);
		}
	}

	/// <summary>
	/// Refreshes an enemy's life and attack gauges.
	/// </summary>
	public void UpdateEnemy(EnnemyScript enemy, bool animate)
	{
		if (enemy == null)
			return;
		float life = enemy.MaxLife > 0 ? Mathf.Clamp01(enemy.Life / (float)enemy.MaxLife) : 0f;
		float attack = 1f - Mathf.Clamp01(enemy.AttackIn / FightManager.TOTAL_ATTACK_QUANTUM);
		_enemies[enemy] = new Vector2(life, attack);
	}

	/// <summary>
	/// The shown gauges of an enemy: x its life left (0..1), y its attack gauge.
	/// </summary>
	public Vector2 GetEnemyDisplay(EnnemyScript enemy)
	{
		Vector2 value;
		return _enemies.TryGetValue(enemy, out value) ? value : Vector2.zero;
	}

	public void ClearTutoFingers()
	{
		foreach (MonsterFightCard card in _cards)
			card.HasTutoFinger = false;
	}

	/// <summary>
	/// In the first dungeon's fights, points a finger at each card ready to attack, unless the
	/// tutorial hides the hands for now.
	/// </summary>
	public void UpdateTutoFingers(bool animate)
	{
		ClearTutoFingers();
		if (_maze == null || !_maze.InFight || !TutorialManager.Instance.StateIs(TutorialStep.FirstDungeon))
			return;
		if (TutorialManager.Instance.TutoFightHandDisabled || !TutorialManager.Instance.CanShowHands())
			return;
		foreach (MonsterFightCard card in _cards)
			card.HasTutoFinger = card.monsterFightModel.IsReady;
	}

	public int TutoFingerCount
	{
		get
		{
			int count = 0;
			foreach (MonsterFightCard card in _cards)
			{
				if (card.HasTutoFinger)
					count++;
			}
			return count;
		}
	}

	public void OnCardClicked(MonsterFightCard card)
	{
		if (_maze != null)
			_maze.Attack(card);
	}

	public void OnAbilityClicked(MonsterFightCard card)
	{
		if (_maze != null)
			_maze.UseAbility(card);
	}

	/// <summary>
	/// A hold on a card shows its skill.
	/// </summary>
	public void OnCardHeld(MonsterFightCard card)
	{
		TutorialManager.Instance.AbilityShown();
	}

	/// <summary>
	/// The back key in a dungeon asks whether to leave it; leaving loses the run. The first dungeon
	/// cannot be left.
	/// </summary>
	public void HandleAndroidBackButton(CallbackInvoker.EventCallback release)
	{
		if (_maze != null && _maze.IsRunning && !TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon))
		{
			MazeScript maze = _maze;
			PopUpManager.Instance.ShowQuestionPopUp("leave_dungeon_title", "leave_dungeon_body", "accept_button", "decline_button",
				sender => maze.AbandonDungeon());
		}
		if (release != null)
			release(null);
	}
}

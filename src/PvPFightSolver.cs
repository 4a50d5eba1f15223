/*
 * Simulates a player-versus-player monster fight to its end, with randomness drawn from a
 * generator seeded by the model's two seeds. PvPFightModel holds both teams as grids indexed
 * [wave, slot]. PvPFightSolver turns the current wave of each side into MonsterState arrays, and
 * SolveFight repeatedly calls NextAttack until one side has lost its last wave. Each step either
 * lets one ready monster hit a chosen target or advances time until some monster is ready again.
 * Abilities are handled by FightManager, which reads and changes this solver's state, while the
 * solver tracks when slot 2's fury skill is ready.
 */
using UnityEngine;
using System.IO;
using System;

/// <summary>
/// Pairs a dungeon definition with a difficulty level.
/// </summary>
public class DungeonDefSearchItem
{
	public DungeonDefinition Dungeon;
	public int Difficulty;

	public DungeonDefSearchItem(DungeonDefinition definition, int difficulty)
	{
		this.Dungeon = definition;
		this.Difficulty = difficulty;
	}
}
/// <summary>
/// Input for one fight. The solver reads rows 0 to 2 as waves and slot 2 as the fury monster, so
/// each team needs at least three rows of TEAM_SIZE monsters.
/// </summary>
public class PvPFightModel
{
	public PlayerMonster[,] playerTeam;
	public PlayerMonster[,] opponentTeam;
	public uint seedA;
	public uint seedB;
	public bool reversed;

	public PvPFightModel(PlayerMonster[,] playerTeam, PlayerMonster[,] opponentTeam)
	{
		this.playerTeam = playerTeam;
		this.opponentTeam = opponentTeam;
		// Range(int, int) excludes its upper bound, so each seed lies in 1..999999; the
		// parameterless constructor leaves both seeds at zero.
		seedA = (uint) UnityEngine.Random.Range(1,1000000);
		seedB = (uint) UnityEngine.Random.Range(1,1000000);
	}

	public PvPFightModel()
	{
	}

	/// <summary>
	/// Swaps the sides and toggles reversed. The solver inverts its tie-break coin when reversed,
	/// so with the same seeds that coin still favours the same physical team as before the swap.
	/// </summary>
	internal void Reverse()
	{
		reversed = !reversed;
		
		PlayerMonster[,] tmp = this.playerTeam;
		playerTeam = opponentTeam;
		opponentTeam = tmp;
	}
}
public class PvPFightSolver
{
	private PvPFightModel _model;
	private bool _playerWin = false;

	private int _playerWave = 0;
	private int _opponentWave = 0;
	private SimpleRandom _random = new SimpleRandom();

	private MonsterState[] _playerState;
	private MonsterState[] _opponentState;

	/// <summary>
	/// Decides which side acts when both have a ready monster in the same step; it flips after each
	/// such tie, so simultaneous readiness alternates.
	/// </summary>
	private bool _playerPriority = true;

	/// <summary>
	/// Countdown of the side's own attacks until slot 2's fury skill becomes available; it is reset
	/// from the new slot 2 whenever a wave is loaded.
	/// </summary>
	public int PlayerFury = 3;
	public int OpponentFury = 3;
	public bool PlayerFuryUsed = false;
	public bool OpponentFuryUsed = false;
	private bool _fightComplete = false;
	/// <summary>
	/// Set when SwichWaves loads a new wave, and cleared by SwitchWaves once the new wave's leader
	/// and fight-start abilities have been started.
	/// </summary>
	private bool _playerWaveIsDead = false;
	private bool _opponentWaveIsDead = false;

	StringWriter _log;
	/// <summary>
	/// Turn number used only for the log.
	/// </summary>
	int _attack = 1;

	public PvPFightSolver(PvPFightModel pvPModel)
	{
		_model = pvPModel;

		_playerState = InitWave(0, pvPModel.playerTeam);
		_opponentState = InitWave(0, pvPModel.opponentTeam);
		PlayerFury = pvPModel.playerTeam[0,2].Definition.abilityCooldown;
		OpponentFury = pvPModel.opponentTeam[0,2].Definition.abilityCooldown;
		_random.Init(pvPModel.seedA, pvPModel.seedB);
		// The first draw from the freshly seeded generator decides initial priority, so the same
		// seeds always give the same first tie-break.
		_playerPriority = _random.GetUniform() > 0.5;
		if (pvPModel.reversed)
			_playerPriority = !_playerPriority;
	}

	public StringWriter Log
	{
		get
		{
			return _log;
		}
		set
		{
			_log = value;
		}
	}

	/// <summary>
	/// Builds the winner's wave index, the seed string, then one "-id,hp,attackIn" entry per slot,
	/// or "-X" for an empty slot. It reports the opponent until _playerWin is set, so it is
	/// meaningful only after the fight is complete.
	/// </summary>
	public string GetWinnerStats()
	{
		MonsterState[] state = _playerWin ? _playerState : _opponentState;
		string desc = _playerWin ? _playerWave.ToString() : _opponentWave.ToString();
		desc += "-" + _random.SeedStr;
		for (int i = 0; i < FightManager.TEAM_SIZE; i++)
		{
		    if (state[i] == null)
		    {
		        desc += "-X";
		    }
		    else
		    {
		        desc += string.Format("-{0},{1},{2}", state[i].Monster.MonsterId,state[i].HPLeft, state[i].AttackIn);
		    }
		}

		return desc;
	}

	/// <summary>
	/// Matches by reference within the current wave only; returns -1 if the state belongs to
	/// neither current array.
	/// </summary>
	public int GetIndexOfState(MonsterState st, bool fromPlayerMonters = true)
	{
		if (fromPlayerMonters)
		{
			for (int i = 0; i < _playerState.Length; i++)
			{
				if (_playerState[i] == st)
					return i;
			}
			return -1;
		}
		for (int i = 0; i <  _opponentState.Length; i++)
		{
			if (_opponentState[i] == st)
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Abilities draw from the same generator as the fight, so their rolls stay tied to the seeds.
	/// </summary>
	internal int NextRand(int max)
	{
		return _random.GetUniform(max);
	}


	public MonsterState[] PlayerState
	{
		get
		{
			return _playerState;
		}
	}

	public MonsterState[] OpponentState
	{
		get
		{
			return _opponentState;
		}
	}

	/// <summary>
	/// Searches only the current waves, opponent side first; returns null for a monster from a wave
	/// not on the field.
	/// </summary>
	public MonsterState GetStateByMonster(PlayerMonster mon)
	{
		foreach (MonsterState state in _opponentState)
		{
			if (state != null && state.Monster == mon)
				return state;
		}
		foreach (MonsterState state in _playerState)
		{
			if (state != null && state.Monster == mon)
				return state;
		}
		return null;
	}

	/// <summary>
	/// Scans every wave of the model's player team, not just the current one.
	/// </summary>
	public bool IsFromPlayerTeam(PlayerMonster mon)
	{
		PlayerMonster[,] team = _model.playerTeam;
		int n = team.GetLength(0);
		int m = team.GetLength(1);
		for (int i = 0; i < n; i++)
		{
			for (int j = 0; j < m; j++)
			{
				var t = team[i, j];
				if (t == mon)
					return true;
			}
		}

		return false;
	}

	public bool PlayerWin
	{
		get
		{
			return _playerWin;
		}
	}

	public bool FightComplete
	{
		get
		{
			return _fightComplete;
		}
	}

	public int PlayerWave
	{
		get
		{
			return _playerWave;
		}
	}

	public int OpponentWave
	{
		get
		{
			return _opponentWave;
		}
	}

	public bool IsPlayerWaveDead
	{
		get
		{
			return WaveIsDead(_playerState);
		}
	}

	public bool IsOpponentWaveDead
	{
		get
		{
			return WaveIsDead(_opponentState);
		}
	}

	/// <summary>
	/// Takes the first living monster with AttackIn 0 on each side, in slot order. If neither side
	/// has one, time advances instead and the result has no attacker. Returns null once the fight
	/// is complete, or when no living monster exists on either side.
	/// </summary>
	public AttackDesc NextAttack()
	{
		if (_log != null)
			_log.WriteLine("Turn " + (_attack++));
		if (_fightComplete)
			return null;
		AttackDesc result = new AttackDesc();

		MonsterState attacker = null;
		MonsterState attacker2 = null;
		foreach (MonsterState monSt in _playerState)
		{
			if (monSt == null || monSt.IsDead) continue;
			if (monSt.AttackIn == 0 && attacker == null)
			{
				attacker = monSt;
				break;
			}
		}
		foreach (MonsterState monSt in _opponentState)
		{
			if (monSt == null || monSt.IsDead) continue;
			if (monSt.AttackIn == 0 && attacker2 == null)
			{
				attacker2 = monSt;
				break;
			}
		}
		// Both sides are ready at once: priority picks one and is then flipped for the next tie.
		if (attacker != null && attacker2 != null)
		{
			if (_playerPriority)
				attacker2 = null;
			else
				attacker = null;
			_playerPriority = !_playerPriority;
		}

		result.IsCritical = false;
		if (attacker != null)
		{
			// player to attack
			result.PlayerAttacks = true;
			result.attacker = attacker;
			result.target = FindBestTarget(result.attacker, _opponentState);
			if (_log != null)
				_log.WriteLine("Attack Target: " + result.target.Monster.MonsterId + "   HPLeft:" + result.target.HPLeft);
				if (result.target == null)
					Debug.Log("hell");
			float criticalRateModulation;
			criticalRateModulation = FightManager.Instance.ComputeAbilityModulation(result.attacker.Monster, result.attacker.Monster, result.target.Monster, AbilityAction.ChangeCriticalRate);
			float criticalRate = GlobalGameConfigManager.Instance.GameConfig.CriticalRate * criticalRateModulation;
			// CriticalRate is a percentage. With a rate of 10 and modulation 1.5 the threshold is
			// 15, so a uniform draw below 0.15 is a critical hit.
			result.IsCritical = _random.GetUniform() * 100 < criticalRate;
			result.DP = ComputeAttackDamage(result.attacker.Monster, result.target.Monster, result.IsCritical, out result.coeff);
			// HP is clamped at 0 because IsDead tests for exactly 0.
			result.target.HPLeft = System.Math.Max(0, result.target.HPLeft - result.DP);
			// The attacker's timer is reset to full; the attack itself consumes no time, only
			// AdvanceTime does.
			result.attacker.AttackIn = result.attacker.AttackInMax;
			if (result.target.HPLeft == 0 && _log != null)
				_log.WriteLine(_random.SeedStr + ": Target is dead (by player attack " + result.attacker.Monster.MonsterId + " -> " + result.target.Monster.MonsterId + ")");
			// Any attack by this side counts toward the fury countdown, but only while slot 2 of
			// the current wave is alive and its skill is unused. With a cooldown of 3, the third
			// such attack brings it to 0.
			if (PlayerFuryUsed == false)
			{
				if (_playerState[2].IsDead == false)
					PlayerFury = System.Math.Max(0, PlayerFury - 1);
			}
			// Checked right after the hit, so a wiped wave is replaced before the next step.
			SwichWaves();
		}
		else if (attacker2 != null)
		{
			// Mirror of the player branch with the sides swapped.
			result.PlayerAttacks = false;
			result.attacker = attacker2;
			result.target = FindBestTarget(result.attacker, _playerState);
			if (_log != null)
				_log.WriteLine("Attack Target: " + result.target.Monster.MonsterId + "   HPLeft:" + result.target.HPLeft);
				if (result.target == null)
					Debug.Log("hell");
			float criticalRateModulation;
			criticalRateModulation = FightManager.Instance.ComputeAbilityModulation(result.attacker.Monster, result.attacker.Monster, result.target.Monster, AbilityAction.ChangeCriticalRate);
			float criticalRate = GlobalGameConfigManager.Instance.GameConfig.CriticalRate * criticalRateModulation;
			result.IsCritical = _random.GetUniform() * 100 < criticalRate;
			result.DP = ComputeAttackDamage(result.attacker.Monster, result.target.Monster, result.IsCritical, out result.coeff);
			result.target.HPLeft = System.Math.Max(0, result.target.HPLeft - result.DP);
			result.attacker.AttackIn = result.attacker.AttackInMax;
			if (result.target.HPLeft == 0 && _log != null)
				_log.WriteLine(_random.SeedStr + ": Target is dead (by opponent attack " + result.attacker.Monster.MonsterId + " -> " + result.target.Monster.MonsterId + ")");
			if (OpponentFuryUsed == false)
			{
				if (_opponentState[2].IsDead == false)
					OpponentFury = System.Math.Max(0,OpponentFury - 1);
			}
			SwichWaves();
		}
		else
		{
			result.ElapsedTime = AdvanceTime();
			if (_log != null)
				_log.WriteLine("Elapsed time :"+result.ElapsedTime.ToString());
			// float.MaxValue means AdvanceTime found no living monster at all.
			if (result.ElapsedTime == float.MaxValue)
				return null; // error
		}

		if (result != null && _log != null)
		{
			if (result.attacker != null)
				_log.WriteLine(_random.SeedStr + ": Attack : " + (result.PlayerAttacks ? "Player" : "Opponent") + "  " + result.attacker.Index + " -> " + result.target.Index + "  (DP:" +result.DP + "  Critical:" + result.IsCritical + " HPLeft:" + result.target.HPLeft + ")");
			else
			   _log.WriteLine(_random.SeedStr + ": Move only");
		}
		return result;
	}

	/// <summary>
	/// Replaces a wiped wave with the next row while waves 0..2 remain; otherwise it ends the
	/// fight. The opponent check runs second, so if both final waves are dead the player wins.
	/// </summary>
	public void SwichWaves()
	{
		if (WaveIsDead(_playerState))
		{
			if (_playerWave < 2)
			{
				if (_log != null)
					_log.WriteLine(_random.SeedStr + ": Next Player Wave");
				_playerState = InitWave(++_playerWave, _model.playerTeam);
				_playerWaveIsDead = true;
				PlayerFury = _model.playerTeam[_playerWave,2].Definition.abilityCooldown;
				PlayerFuryUsed = false;
			}
			else
			{
				_playerWin = false;
				_fightComplete = true;
			}
		}

		if (WaveIsDead(_opponentState))
		{
			if (_opponentWave < 2)
			{
				if (_log != null)
					_log.WriteLine(_random.SeedStr + ": Next Opponent Wave");
				_opponentState = InitWave(++_opponentWave, _model.opponentTeam);
				_opponentWaveIsDead = true;
				OpponentFury = _model.opponentTeam[_opponentWave, 2].Definition.abilityCooldown;
				OpponentFuryUsed = false;
			}
			else
			{
				_playerWin = true;
				_fightComplete = true;
			}
		}
	}

	/// <summary>
	/// Starts the monster's leader ability as a permanent effect if its definition names one;
	/// callers pass only slot 0.
	/// </summary>
	private void StartLeaderSkill(MonsterState monsterState)
	{
		if (!string.IsNullOrEmpty(monsterState.Monster.Definition.LeaderAbility))
		{
			AbilityDefinition ab = AbilityDefinitionsManager.Instance.GetAbility(monsterState.Monster.Definition.LeaderAbility);
			FightManager.Instance.StartPermanentAbilityPvP(_log, ab, monsterState.Monster, this, true);
		}
	}

	/// <summary>
	/// First pass: time until the next monster is ready is the minimum of AttackIn / initiative
	/// modulation. Second pass: each timer drops by that time times its modulation. Example: A at
	/// 500 with modulation 1 and B at 300 with modulation 1.5 give 200; A ends at 300 and B at 0.
	/// This relies on the modulation being the same in both passes.
	/// </summary>
	private float AdvanceTime()
	{
		float result = float.MaxValue;
		foreach (MonsterState monSt in _playerState)
		{
			if (monSt == null || monSt.IsDead) continue;
			float initiativeModulation = FightManager.Instance.ComputeAbilityModulation(monSt.Monster, null, null, AbilityAction.ChangeInitiative);
			result = Mathf.Min(result, monSt.AttackIn / initiativeModulation);
		}
		foreach (MonsterState monSt in _opponentState)
		{
			if (monSt == null || monSt.IsDead) continue;
			float initiativeModulation = FightManager.Instance.ComputeAbilityModulation(monSt.Monster, null, null, AbilityAction.ChangeInitiative);
			result = Mathf.Min(result, monSt.AttackIn / initiativeModulation);
		}
		foreach (MonsterState monSt in _playerState)
		{
			if (monSt == null || monSt.IsDead)
				continue;
			float initiativeModulation = FightManager.Instance.ComputeAbilityModulation(monSt.Monster, null, null, AbilityAction.ChangeInitiative);
			monSt.AttackIn -= result * initiativeModulation;
			// Values within rounding error of zero are snapped to 0 so NextAttack's exact equality
			// check finds the ready monster.
			if (monSt.AttackIn < 0.0001f)
				monSt.AttackIn = 0;
		}
		foreach (MonsterState monSt in _opponentState)
		{
			if (monSt == null || monSt.IsDead)
				continue;
			float initiativeModulation = FightManager.Instance.ComputeAbilityModulation(monSt.Monster, null, null, AbilityAction.ChangeInitiative);
			monSt.AttackIn -= result * initiativeModulation;
			if (monSt.AttackIn < 0.0001f)
				monSt.AttackIn = 0;
		}
		return result;
	}

	/// <summary>
	/// Empty slots count as dead.
	/// </summary>
	private bool WaveIsDead(MonsterState[] wave)
	{
		for (int i = 0; i < FightManager.TEAM_SIZE; i++)
		{
			if (wave[i] != null && wave[i].IsDead == false)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Order matters: abilities are cleared first, then each side's leader skill and fight-start
	/// abilities start before the first step. Each loop pass applies pending wave restarts, casts a
	/// ready fury skill, takes a step, fires the attack-reaction abilities, then lets FightManager
	/// clean up.
	/// </summary>
	public bool SolveFight()
	{
		_playerWaveIsDead = false;
		_opponentWaveIsDead = false;
		FightManager.Instance.ClearAllAbilities();
		
		// start permanent ability for front monster
		StartLeaderSkill(this.PlayerState[0]);
		// start 'fightstart skill'
		FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, this, fromPlayerTeam : true, silent : true);
		
		StartLeaderSkill(this.OpponentState[0]);
		FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, this, fromPlayerTeam : false, silent : true);
		
		AttackDesc currentAttack = NextAttack();
		while (!_fightComplete)
		{
			SwitchWaves();
			AbilityDefinition skillToStart = SkillToStart();
			// The caster is slot 2 of the side that made the previous step.
			if (skillToStart != null && currentAttack != null)
			{
				Monster mon;
				if (currentAttack.PlayerAttacks)
				{
					mon = PlayerState[2].Monster;
				}
				else
				{
					mon = OpponentState[2].Monster;
				}
				FightManager.Instance.StartAbilityPvP(_log, skillToStart, mon, this, currentAttack.PlayerAttacks, silent : true);
			}
			// Runs again in case a wave replacement was flagged while the skill ran.
			SwitchWaves();
			currentAttack = NextAttack();

			// The attacking side receives AfterPlayerAttack and the defending side
			// AfterEnemyAttack; move-only steps trigger neither.
			if (currentAttack != null && currentAttack.attacker != null)
			{
				if (!currentAttack.PlayerAttacks)
				{
					FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterPlayerAttack, this, fromPlayerTeam : false, silent : true, attacker : currentAttack.attacker.Monster, target : currentAttack.target.Monster);
					FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterEnemyAttack, this, fromPlayerTeam : true, silent : true, attacker : currentAttack.attacker.Monster, target : currentAttack.target.Monster);
				}
				else
				{
					FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterPlayerAttack, this, fromPlayerTeam : true, silent : true, attacker : currentAttack.attacker.Monster, target : currentAttack.target.Monster);
					FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterEnemyAttack, this, fromPlayerTeam : false, silent : true, attacker : currentAttack.attacker.Monster, target : currentAttack.target.Monster);
				}
			}
			FightManager.Instance.CleanUpAbilities();
		}

		FightManager.Instance.ClearAllAbilities();
		return _playerWin;
	}

	/// <summary>
	/// Restarts abilities for any side whose wave was replaced: it stops that side's permanent
	/// ability, then starts the new front monster's leader skill and the fight-start abilities.
	/// </summary>
	private void SwitchWaves()
	{
		if (_playerWaveIsDead)
		{
			FightManager.Instance.StopPermanentAbility(this, playerSide : true);
			StartLeaderSkill(PlayerState[0]);
			FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, this, fromPlayerTeam : true, silent : true);
			_playerWaveIsDead = false;
		}
		
		if (_opponentWaveIsDead)
		{
			FightManager.Instance.StopPermanentAbility(this, playerSide : false);
			StartLeaderSkill(OpponentState[0]);
			FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, this, fromPlayerTeam : false, silent : true);
			_opponentWaveIsDead = false;
		}
	}

	/// <summary>
	/// Every slot in the row must hold a monster, since MonsterState reads its definition.
	/// </summary>
	private MonsterState[] InitWave(int idx, PlayerMonster[,] playerTeam)
	{
		MonsterState[] state = new MonsterState[FightManager.TEAM_SIZE];
		for ( int i = 0; i < FightManager.TEAM_SIZE; i++)
		{
			state[i] = new MonsterState(playerTeam[idx, i], i);
		}
		return state;
	}

	/// <summary>
	/// Prefers a target the hit would kill, ignoring crits; among killable targets it takes the one
	/// with the smallest AttackIn. If none can be killed, it takes the highest damage, breaking
	/// ties by smallest AttackIn. Earlier slots win exact ties. Example: 40 and 30 damage against
	/// 100 HP each gives the first slot. Returns null if every target is dead.
	/// </summary>
	private MonsterState FindBestTarget(MonsterState playerToAttack, MonsterState[] opponentState)
	{
		if (playerToAttack.Monster.Definition.MonsterID == "Ifrit")
			Debug.Log("Ifrit going to attack");
		MonsterState bestState = null;
		int maxDmgTaken = 0;
		bool hasAttackableCandidate = false;
		for (int i = 0; i < FightManager.TEAM_SIZE; i++)
		{
			MonsterState state = opponentState[i];
			if (state.IsDead)
				continue;
			if (bestState == null)
			{
				bestState = state;
				float coef;
				maxDmgTaken = ComputeAttackDamage(playerToAttack.Monster, state.Monster, false, out coef);
			}

			// the dp don't take critical into account because we don't want it to compute the RNG gods
			float coeff;
			int dmTake = ComputeAttackDamage(playerToAttack.Monster, state.Monster, false, out coeff);

			// The first killable target always replaces a non-killable best, whatever damage that
			// one would take.
			if (dmTake >= state.HPLeft)
			{
				if ( (hasAttackableCandidate == false || (hasAttackableCandidate && state.AttackIn < bestState.AttackIn)) )
				{
					maxDmgTaken = dmTake;
					bestState = state;
				}
				hasAttackableCandidate = true;
			}
			else if (dmTake > maxDmgTaken && hasAttackableCandidate == false)
			{
				bestState = state;
				maxDmgTaken = dmTake;
			}
			else if (dmTake == maxDmgTaken && hasAttackableCandidate == false && state.AttackIn < bestState.AttackIn)
			{
				bestState = state;
				continue;
			}
		}
		return bestState;
	}

	/// <summary>
	/// Damage is Dp times the damage modulation times the elemental coefficient, rounded to int;
	/// the coefficient is also returned through coef.
	/// </summary>
	public int ComputeAttackDamage(PlayerMonster attacker, Monster target, bool isCritical, out float coef)
	{
		float dp = (float)attacker.Dp;
		float attackDamageModulation = FightManager.Instance.ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeAttackDamage);
		dp = dp * attackDamageModulation;

		// elemental property
		MonsterElement attMonsterElement = FightManager.Instance.ComputeMonsterElement(attacker);
		MonsterElement targetMonsterElement = FightManager.Instance.ComputeMonsterElement(target);

		coef = FightManager.Instance.ComputeAttackCoef(attMonsterElement, targetMonsterElement);

		if (isCritical)
		{
			float criticalDamage = GlobalGameConfigManager.Instance.GameConfig.CriticalDamage * 0.01f;
			float criticalDamageModulation = FightManager.Instance.ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeCriticalDamage);
			// CriticalDamage is a percentage, and modulation scales only the bonus part. Example:
			// Dp 100, CriticalDamage 150, crit modulation 2 gives 100 × (1 + 0.5 × 2) = 200; a
			// coefficient of 1.2 then gives 240.
			dp = dp * (1.0f + (criticalDamage - 1.0f)*criticalDamageModulation);
		}

		return (int) Mathf.Round(dp * coef);
	}


	/// <summary>
	/// Checks the player side before the opponent. It only returns the ability and does not mark
	/// fury as used.
	/// </summary>
	internal AbilityDefinition SkillToStart()
	{
		if (PlayerFury == 0 && PlayerState[2].IsDead == false && PlayerFuryUsed == false)
		{
			return AbilityDefinitionsManager.Instance.GetAbility(PlayerState[2].Monster.Definition.Ability);
		}
		if (OpponentFury == 0 && OpponentState[2].IsDead == false && OpponentFuryUsed == false)
		{
			return AbilityDefinitionsManager.Instance.GetAbility(OpponentState[2].Monster.Definition.Ability);
		}
		return null;
	}

	/// <summary>
	/// fromTeam true means the player side. The total is split evenly among living monsters with
	/// integer division, so 100 over 3 gives 33 each. Each heal is capped at the monster's full Hp,
	/// and nothing happens if all are dead.
	/// </summary>
	internal void Heal(int totalHPGiven, bool fromTeam)
	{
		MonsterState[] state = _playerState;
		if (fromTeam == false)
			state = _opponentState;
		int aliveCount = 0;
		for (int i = 0; i < state.Length; i++)
		{
			if (state[i].IsDead == false)
				aliveCount++;
		}

		if (aliveCount == 0)
			return;
		int hpByMonster = totalHPGiven / aliveCount;
		for (int i = 0; i < state.Length; i++)
		{
			if (state[i].IsDead == false)
			{
				// heal
				state[i].HPLeft = System.Math.Min(state[i].HPLeft + hpByMonster, state[i].Monster.Hp);
				if (_log != null)
					_log.WriteLine(state[i].Monster.ToString() + " is healed by +" + hpByMonster + "   HPLeft:" + state[i].HPLeft );
			}
		}
	}


}

/// <summary>
/// AttackIn counts down from AttackInMax = 1000 / AttackInitiative; an initiative of 4 gives 250.
/// The timer starts full, so no one acts before the first time advance.
/// </summary>
public class MonsterState
{
	public PlayerMonster Monster;
	public float AttackIn;	// in 'ms'
	public float AttackInMax;

	public int HPLeft;
	public int FuryCounter;
	public int Index;

	public MonsterState(PlayerMonster mon, int index)
	{
		Monster = mon;
		Index = index;

		MonsterDefinition def = Monster.Definition;
		AttackInMax = 1000 / (float)def.AttackInitiative;
		AttackIn = AttackInMax;
		HPLeft = mon.Hp;
		FuryCounter = def.abilityCooldown;
	}

	public bool IsDead
	{
		get 
		{
			return (HPLeft == 0);
		}
	}
}


/// <summary>
/// Result of one step. attacker and target are null on a move-only step, which sets ElapsedTime
/// instead; coeff is the elemental multiplier used.
/// </summary>
public class AttackDesc
{
	public MonsterState attacker;
	public MonsterState target;
	public bool IsCritical;
	public int DP;
	public float coeff;
	public float ElapsedTime;
	public bool PlayerAttacks;
}

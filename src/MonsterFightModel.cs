/// <summary>
/// What a team monster's HUD card tracks through a dungeon run: its initiative gauge, from 0 to
/// FightManager.TOTAL_ATTACK_QUANTUM (full means it may attack), and its skill counter, the team
/// attacks left before its skill is ready.
/// </summary>
public class MonsterFightModel
{
	public PlayerMonster Monster;
	public float InitiativeTurn;
	/// <summary>
	/// The skill of the monster, or null when it has none (materials).
	/// </summary>
	public string Ability;
	public int AbilityCooldown;
	public int AbilityCounter;

	public MonsterFightModel(PlayerMonster monster, int abilityCooldown)
	{
		Monster = monster;
		Ability = monster.Definition.Ability;
		AbilityCooldown = abilityCooldown;
		AbilityCounter = abilityCooldown;
	}

	public bool IsReady
	{
		get { return InitiativeTurn >= FightManager.TOTAL_ATTACK_QUANTUM; }
	}

	public bool AbilityReady
	{
		get { return !string.IsNullOrEmpty(Ability) && AbilityCounter <= 0; }
	}
}

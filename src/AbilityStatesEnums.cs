/// <summary>
/// Vocabulary for abilities: when one fires, what it does, whom it hits, how long it lasts, which
/// element it filters on, at which fight moment it is checked, and where its effect is anchored.
/// All members are numbered implicitly, so reordering them changes their integer values.
/// </summary>
public enum AbilityTrigger {
    Instant,
    AfterPlayerAttack,
    AfterEnemyAttack,
    AfterAnyAttack,
    AfterAbilityHolderAttack,
    AfterAbilityTargetAttack,
    AtFightStart,
    AtFightEnd,
    WhenHPUnderN,
}

public enum AbilityAction {
    ChangeAttackDamage,
    ChangeCriticalDamage,
    ChangeCriticalRate,
    ChangeInitiative,
    ModifyElement,
    ModifyInitiativeTurn,
    SpawnHP,    
    DealDamages,
}

public enum AbilityTarget {
    AbilityHolder,
    AttackTarget,
    Attacker,
    EnemyMonsters,
    PlayerMonsters,
    EnemyMonstersExceptTarget,
    PlayerMonstersExceptHolder,
    RandomEnemyMonsters,
    RandomPlayerMonsters,
}

public enum AbilityDuration {
    Once,
    NTimes,
    UntilNTargetDies,
    Forever,
}


public enum AbilityTargetFilter {
    wood,
    water,
    fire,
    shadow,
    light,
    /// <summary>
    /// The first five members match ExtendedElement's wood to light as 0 to 4, but all is 5, which
    /// ExtendedElement gives to neutral, so a numeric cast between the two turns all into neutral.
    /// </summary>
    all,
}

public enum AbilityTriggerOpportunity {
    FightStart,
    FightComplete,
    AfterAbilityStarted,
    AfterPlayerAttack,
    AfterEnemyAttack,
}

public enum AbilityFXAnchor {
    center,
    floor,
    top,
}

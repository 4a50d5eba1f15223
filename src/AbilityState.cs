using UnityEngine;
using System.Collections.Generic;
using System;
using DG.Tweening;

/// <summary>
/// A runtime representation of a performed ability by a monster, with all 
/// state that is necessary to implement changes by the ability
/// </summary>
public class AbilityState {

  public AbilityState(AbilityDefinition ability, Monster holder) {
    Holder = holder;
    Ability = ability;
    bool ret = false;
    // Maps AbilityLevel 1..maxLevel onto 0..1, for example level 3 of 5 gives 0.5. A non-null
    // holder must be a PlayerMonster.
    float lvlmod = holder == null ? 0 : ((Holder as PlayerMonster).AbilityLevel-1) / (ability.maxLevel-1f);
    // Once and Forever trigger once. Other durations take the rounded DurationParam at this
    // level.
    if (this.Ability.Duration == AbilityDuration.Once || this.Ability.Duration == AbilityDuration.Forever) {
      this.TriggerCounter = 1;
    } else {
      this.TriggerCounter = Mathf.RoundToInt(AbilityDefinition.ParseParamValue(Ability.DurationParam,lvlmod, out ret));
    }
  }

  public bool IsStateAction() {
    AbilityAction action = this.Ability.Action;
    return action == AbilityAction.ChangeCriticalDamage || 
           action == AbilityAction.ChangeCriticalRate || 
           action == AbilityAction.ChangeAttackDamage ||
           action == AbilityAction.ChangeInitiative || 
           action == AbilityAction.ModifyElement;
  }

  public float ComputeModulation(Monster targetMonster) {
    // Monsters not in StateMonsters get 1, which leaves the value unchanged.
    for (int idx = 0; idx < this.StateMonsters.Count; idx++) {
      Monster current = this.StateMonsters[idx];
      if (targetMonster == current) {
        bool ret = false;
        // The same level mapping as in the constructor.
        float level = Holder == null ? 0 : ((Holder as PlayerMonster).AbilityLevel - 1) / (Ability.maxLevel - 1f);
        float param = AbilityDefinition.ParseParamValue(this.Ability.ActionParam, level, out ret);
        if (ret) {
          // assume that they all returning ints, i.E. 13 meaning 13%
          param /= 100;
        }
        return param;
      }
    }
    return 1f;
  }

  public Monster Holder;
  public AbilityDefinition Ability;
  public List<Monster> StateMonsters = new List<Monster>();
  public List<GameObject> StateFXs;
  public bool IsPermanent = false;
  public int TriggerCounter = 0;
}

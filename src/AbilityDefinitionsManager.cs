/*
 * Keeps a single shared table of ability definitions keyed by id. The table is filled from an
 * asynchronously loaded JSON file and queried through GetAbility.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Ability definitions manager. Singleton
/// </summary>
public class AbilityDefinitionsManager : InitialLoadable {

  private AbilityDefinitionsManager() { }
  private static AbilityDefinitionsManager _instance = new AbilityDefinitionsManager();
  public static AbilityDefinitionsManager Instance { get { return _instance; } }

  public override void LoadContent() {
    base.LoadContent();
    FileManager.Instance.GetJSONObjectAsync<Abilities>("Abilities.json", this.OnJSONLoaded, true);
  }

  /// <summary>
  /// Rebuilds the table from scratch on each load, and a later entry with a repeated id replaces
  /// the earlier one. It counts as loaded only if at least one ability arrived, but completion is
  /// signalled either way.
  /// </summary>
  private void OnJSONLoaded(string fileName, Abilities abilities) {
    _abilities.Clear();
    if (abilities != null && abilities.AbilitiesList != null) {
      foreach (AbilityDefinition ability in abilities.AbilitiesList) {
        _abilities[ability.Id] = ability;
      }
    }
    this._isLoaded = abilities != null && _abilities.Count > 0;
    OnLoadingComplete();
  }

  /// <summary>
  /// returns the definition for a certain ability id
  /// </summary>
  /// <param name="abilityId"></param>
  /// <returns></returns>
  public AbilityDefinition GetAbility(string abilityId) {
    // Null or empty ids, and ids missing from the table, both yield null.
    if (string.IsNullOrEmpty(abilityId)) {
      return null;
    }
    AbilityDefinition ability = null;
    _abilities.TryGetValue(abilityId, out ability);
    return ability;
  }

  private Dictionary<string, AbilityDefinition> _abilities = new Dictionary<string, AbilityDefinition>();

}

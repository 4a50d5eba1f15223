/*
 * Computes combat damage and runs monster abilities for two kinds of fight. In dungeon fights in a
 * maze, enemies are EnnemyScript objects and the player team comes from InGameHudView. In PvP
 * arena fights, state lives in a PvPFightSolver and ArenaScript draws the effects. Every started
 * ability becomes an AbilityState in one shared list, _activeAbilities, which both modes read:
 * damage formulas multiply in matching modifiers from it, element lookups consult it, and the
 * Infer methods walk it at each trigger opportunity to fire effects. Visual FX are spawned per
 * ability, kept in the state, and later faded and destroyed by the cleanup methods; a dungeon
 * fight needs StartFight before abilities start.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DG.Tweening;
using System;
using System.IO;

/// <summary>
/// The single shared instance is reached through Instance, and the private constructor keeps other
/// code from creating a second one, so all callers share the same ability list.
/// </summary>
public class FightManager
{
    /// <summary>
    /// Upper bound of an initiative counter in dungeon fights: ModifyInitiativeTurn clamps new
    /// values into 0..10 and measures its percentages against this value.
    /// </summary>
    public static float TOTAL_ATTACK_QUANTUM = 10.0f;
    public static float TURN_ATTACK_QUANTUM = 1;
    // The monsters of a PvP wave, read by ArenaScript.
    public const int TEAM_SIZE = 3;

    /// <summary>
    /// Set by StartFight; EnemyScriptByMonster searches it by reference outside the arena.
    /// </summary>
    private List<EnnemyScript> _ennemyScripts;
    /// <summary>
    /// Set by StartFight. Its CurrentFight gates StartAbility, its ViewDirection orients FX offsets
    /// and its fight transform becomes the parent of spawned 3D FX.
    /// </summary>
    private MazeScript _maze;
    /// <summary>
    /// Snapshot of the HUD team taken by StartFight. PlayerMonstersExceptHolder and
    /// RandomPlayerMonsters read this copy, while the PlayerMonsters target reads the live HUD
    /// team.
    /// </summary>
    List<Monster> _playerMonsters = new List<Monster>();
    /// <summary>
    /// Monsters of the enemies passed to StartFight, in the same order.
    /// </summary>
    List<Monster> _ennemyMonsters = new List<Monster>();
    /// <summary>
    /// Every started ability state of both modes. Order matters: later entries win element
    /// overrides, come first in icon lists and set the countdown shown for a holder.
    /// </summary>
    List<AbilityState> _activeAbilities = new List<AbilityState>();

    /// <summary>
    /// Created eagerly when the class is first used, so Instance is never null.
    /// </summary>
    private static FightManager _instance = new FightManager();
    public static FightManager Instance
    {
        get
        {
            return _instance;
        }
    }

    FightManager()
    {
    }

    /// <summary>
    /// Sums Hp over the current HUD team; an empty team gives 0.
    /// </summary>
    public int GetTeamHP()
    {
        int totalHP = 0;
        foreach (var monster in InGameHudView.Instance.MonsterTeam)
        {
            totalHP += monster.Hp;
        }

        return totalHP;
    }

    /// <summary>
    /// Damage of a player monster hitting target, built in order: base DP, times matching
    /// ChangeAttackDamage modifiers, times an optional critical factor, times the element
    /// coefficient and a random luck factor, then rounded. With DP 100, no modifiers, an
    /// AttackMatrix entry of 150 (coef 1.5), luck 95 (0.95) and a critical at CriticalDamage 150
    /// with no critical modifier: 100 becomes 150, then 150 × 1.5 × 0.95 = 213.75, returned as 214.
    /// coef is passed out so callers can show the element effect.
    /// </summary>
    public int PlayerAttackDamage(PlayerMonster attacker, Monster target, out bool isCritical, out float coef)
    {
        float baseDp = attacker.Dp;
        // During the tutorial, up to and including the first dungeon, DP comes from the config
        // instead of the monster.
        if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon))
        {
            baseDp = GlobalGameConfigManager.Instance.GameConfig.TutorialMonstersDP;
        }


        float damages = baseDp;
        // The attacker is passed both as the monster the modulation is computed for and as the
        // attacker checked against each ability's attacker filter.
        damages *= ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeAttackDamage);

        isCritical = false;
        MonsterElement attackerElement = ComputeMonsterElement(attacker);
        MonsterElement targetElement = ComputeMonsterElement(target);
        coef = ComputeAttackCoef(attackerElement, targetElement);
        
        // Luck is a percent drawn between the config bounds and scaled to a factor, so a draw of
        // 95 multiplies the damage by 0.95.
        float luckCoef = UnityEngine.Random.Range(GlobalGameConfigManager.Instance.GameConfig.AttackLuckMin, GlobalGameConfigManager.Instance.GameConfig.AttackLuckMax) / 100.0f;
        float criticalRate = GlobalGameConfigManager.Instance.GameConfig.CriticalRate;
        // Abilities with ChangeCriticalRate scale the percent chance; a rate of 10 with a 1.5
        // modifier gives 15.
        criticalRate *= ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeCriticalRate);

        // Tutorial hits are made predictable: luck is fixed at 1, and a rate of -1 can never beat
        // a roll in 0..100, so no critical happens.
        if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon))
        {
            luckCoef = 1.0f;
            criticalRate = -1.0f; 
        }

        // A hit of zero damage never rolls for a critical, and isCritical stays false.
        if (damages != 0)
        {
            // Random.value lies in 0..1, so scaling it by 100 compares it against the rate as a
            // percent.
            isCritical = UnityEngine.Random.value * 100.0f < criticalRate;
        }


        if (isCritical)
        {
            // CriticalDamage is a percent, so 150 becomes a factor of 1.5.
            float criticalDamageCoef = GlobalGameConfigManager.Instance.GameConfig.CriticalDamage * 0.01f;
            // The modifier scales only the bonus above 1. With a 1.5 factor and a modifier of 2,
            // damages grow by 1 + 0.5 × 2 = 2.0 instead of 1.5.
            float criticalDamageAbilityCoef = ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeCriticalDamage);
            // Apply Ability modifier on critical coefficient
            damages *= 1.0f + (criticalDamageCoef - 1.0f) * criticalDamageAbilityCoef;
        }

        // Element coefficient and luck apply after the critical, so they scale the critical bonus
        // too.
        return (int)Mathf.Round(damages * coef * luckCoef);
    }

    /// <summary>
    /// Damage of an enemy hitting the player team, which takes the hit as a whole. The element
    /// coefficient is averaged over team members, weighted by each one's current HP. With members
    /// at 300 and 100 HP and coefficients 2.0 and 0.5, the sum is 600 + 50 = 650 over 400 HP,
    /// giving 1.625.
    /// </summary>
    public int MonsterAttackDamage(NPCMonster attacker)
    {

        // Difficulty scales enemy DP through dpMul, before any ability modifier.
        Difficulty d = GlobalGameConfigManager.Instance.ApplicableDifficulty;

        // A null defender passes every defender filter in MatchTarget, so only the action and the
        // attacker filter decide which modifiers count.
        float damages = d.dpMul * attacker.Dp * ComputeAbilityModulation(attacker, attacker, null, AbilityAction.ChangeAttackDamage);

        float totalHP = 0;
        float coefSum = 0;
        MonsterElement attackerElement = ComputeMonsterElement(attacker);
        foreach (var monster in InGameHudView.Instance.MonsterTeam)
        {
            float monsterHP = monster.Hp;
            totalHP += monsterHP;
            MonsterElement targetElement = ComputeMonsterElement(monster);
            coefSum += ComputeAttackCoef(attackerElement, targetElement) * monsterHP;
        }
        // Turns the HP-weighted sum into a weighted average.
        coefSum /= totalHP;

        return Mathf.RoundToInt(damages * coefSum);
    }

    /// <summary>
    /// Looks up the element pair in the config AttackMatrix, indexed by the integer values of the
    /// two enums, and turns its percent into a factor: 150 gives 1.5, and 100 leaves damage
    /// unchanged.
    /// </summary>
    public float ComputeAttackCoef(MonsterElement attacker, MonsterElement target)
    {
        int attackerElem = (int)attacker;
        int targetElem = (int)target;
        return GlobalGameConfigManager.Instance.GameConfig.AttackMatrix[attackerElem][targetElem] / 100.0f;
    }

    /// <summary>
    /// Starts a dungeon fight. It stores the maze and enemies and rebuilds both monster lists from
    /// scratch, so no monsters from an earlier fight remain. States already in _activeAbilities are
    /// kept.
    /// </summary>
    public void StartFight(MazeScript maze, List<EnnemyScript> ennemies)
    {
        _ennemyScripts = ennemies;
        _maze = maze;
        // The lists are cleared and refilled in place rather than replaced.
        _playerMonsters.Clear();
        foreach (var monster in InGameHudView.Instance.MonsterTeam)
            _playerMonsters.Add(monster);

        _ennemyMonsters.Clear();
        foreach (var ennemy in ennemies)
            _ennemyMonsters.Add(ennemy.Monster);

        InGameHudView.Instance.UpdateAbilitiesDisplay();
    }

    /// <summary>
    /// Ends a dungeon fight in two passes: first FX fade, then state removal.
    /// </summary>
    public void FightComplete()
    {
        // Remove all fight-specifi abilities
        for (int i = 0; i < _activeAbilities.Count; i++)
        {
            // Every state, permanent ones included, has its FX particles stopped, and each FX
            // object is destroyed 3 seconds later so the effect fades out. The permanent states
            // themselves survive the second pass.
            var state = _activeAbilities[i];
            if (state.StateFXs != null)
            {
                foreach (var fx in state.StateFXs)
                {
                    if (fx != null)
                    {   
                        Utils.StopParticles(fx);
                        
                        // Each delayed call captures its own reference to this object.
                        GameObject tmpGO = fx;
                        tmpGO.AddComponent<KillOnDisableBehaviour>();
                        DOVirtual.DelayedCall(3, () => DestroyFxCallback(tmpGO));        
                    }
                }
            }
        }

        // Removes only non-permanent states. Stepping i back after RemoveAt keeps the element that
        // slid into slot i from being skipped.
        for (int i = 0; i < _activeAbilities.Count; i++)
        {
            if (!_activeAbilities[i].IsPermanent)
            {
                _activeAbilities.RemoveAt(i--);
            }
        }

        InGameHudView.Instance.UpdateAbilitiesDisplay();
    }

    /// <summary>
    /// Starts the ability named in the monster's definition. Does nothing for a null monster or for
    /// a name the definitions manager does not resolve.
    /// </summary>
    public void StartAbility(Monster monster)
    {
        if (monster == null)
        {
            return;
        }

        AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(monster.Definition.Ability);
        if (ability != null)
        {
            StartAbility(ability, monster);
        }
    }

    /// <summary>
    /// Starts a dungeon ability. It resolves the targets once, stores the state, fires abilities
    /// waiting on AfterAbilityStarted (and every Instant state, this new one included), then plays
    /// the FX. Needs StartFight to have set _maze; with no current fight, nothing starts.
    /// </summary>
    public void StartAbility(AbilityDefinition ability, Monster monster)
    {
        if (ability == null)
        {
            return;
        }

        if (monster == null)
        {
            return;
        }

        if (_maze.CurrentFight == null)
        {
            return;
        }

        AbilityState state = new AbilityState(ability, monster);
        // No attacker or defender is given here, so only the holder and the team lists can become
        // targets.
        state.StateMonsters = ResolveAbilityTarget(ability.ApplyTo, ability.applyToFilter, monster);
        // Added before InferAbilities, so a new Instant ability fires at once as part of this
        // call.
        _activeAbilities.Add(state);

        InferAbilities(AbilityTriggerOpportunity.AfterAbilityStarted, monster);

        if (ability.StartFX != null)
        {
            // Start FX are one-shot: each object is destroyed its Delay plus 6 seconds after
            // spawning.
            ApplyAbilityFX(ability.StartFX, state.StateMonsters, 6f);
        }
        if (ability.stateFX != null)
        {
            // State FX are kept in the state so the cleanup methods can fade them when the ability
            // ends.
            state.StateFXs = ApplyAbilityFX(ability.stateFX, state.StateMonsters);
        }

        InGameHudView.Instance.UpdateAbilitiesDisplay();
    }

    /// <summary>
    /// PvP version of StartAbility. It logs, marks the side's fury as used, stores the state and
    /// fires AfterAbilityStarted triggers against the solver's state. silent skips all FX but still
    /// stores the state and fires the triggers.
    /// </summary>
    public void StartAbilityPvP(StringWriter log, AbilityDefinition ability, Monster monster, PvPFightSolver fight, bool fromPlayerTeam, bool silent = false)
    {
        if (log != null)
        {
            log.WriteLine((fromPlayerTeam ? "Player" : "Opponent") + " " + monster.MonsterId + " start Skill : " + ability.GetDescriptionString(monster as PlayerMonster, false));
        }

        if (ability == null)
        {
            return;
        }

        if (monster == null)
        {
            return;
        }

        // The fury flag of a side is set only when slot 0 of that side holds a state.
        if (fromPlayerTeam)
        {
            if (fight.PlayerState[0] != null)
                fight.PlayerFuryUsed = true;
        }
        else
        {
            if (fight.OpponentState[0] != null)
                fight.OpponentFuryUsed = true;
        }
        
        // The state is added before the triggers run, so a new Instant state fires at once.
        AbilityState state = new AbilityState(ability, monster);
        // Targets are resolved relative to the side: with fromPlayerTeam false, the opponent team
        // counts as the player's monsters.
        state.StateMonsters = ResolveAbilityTargetPvP(ability.ApplyTo, ability.applyToFilter, fight, fromPlayerTeam, monster);
        _activeAbilities.Add(state);

        InferAbilitiesPvP(AbilityTriggerOpportunity.AfterAbilityStarted, fight, fromPlayerTeam, silent, monster);

        if (!silent)
        {
            if (ability.StartFX != null)
            {
                ApplyAbilityFX(ability.StartFX, state.StateMonsters, 6f, fromPlayerTeam, fight);
            }
            if (ability.stateFX != null)
            {
                state.StateFXs = ApplyAbilityFX(ability.stateFX, state.StateMonsters, fromPlayerTeam, fight);
            }
        }
    }

    /// <summary>
    /// Starts an ability flagged permanent. FightComplete keeps such a state, and
    /// StopPermanentAbility removes it per side. Unlike StartAbility, it needs no current fight and
    /// fires no triggers.
    /// </summary>
    public void StartPermanentAbility(AbilityDefinition ability, Monster monster)
    {
        if (ability == null)
        {
            return;
        }

        AbilityState state = new AbilityState(ability, monster);
        state.IsPermanent = true;
        state.StateMonsters = ResolveAbilityTarget(ability.ApplyTo, ability.applyToFilter, monster);
        _activeAbilities.Add(state);

        if (ability.stateFX != null)
        {
            state.StateFXs = ApplyAbilityFX(ability.stateFX, state.StateMonsters);
        }
        InGameHudView.Instance.UpdateAbilitiesDisplay();
    }

    /// <summary>
    /// PvP leader skill: stored as permanent and targeted from the holder's own side as reported by
    /// the solver. No triggers are fired.
    /// </summary>
    public void StartPermanentAbilityPvP(StringWriter log, AbilityDefinition ability, PlayerMonster monster, PvPFightSolver fight, bool silent = false)
    {
        if (log != null)
        {
            log.WriteLine("Start leader Skill : " + ability.Id);
        }

        if (ability == null)
        {
            return;
        }


        AbilityState state = new AbilityState(ability, monster);
        state.IsPermanent = true;
        state.StateMonsters = ResolveAbilityTargetPvP(ability.ApplyTo, ability.applyToFilter, fight, fight.IsFromPlayerTeam(monster), monster);
        
        _activeAbilities.Add(state);

        // silent drops only the state FX; the state is still stored.
        if (ability.stateFX != null && !silent)
        {
            state.StateFXs = ApplyAbilityFX(ability.stateFX, state.StateMonsters, fight.IsFromPlayerTeam(monster), fight);
        }
    }

    /// <summary>
    /// Spawns FX that clean themselves up: each object is destroyed fx.Delay + clearDelay seconds
    /// later, so a Delay of 0.5 with a clearDelay of 6 keeps it for 6.5 seconds. The list is not
    /// returned, so no state tracks these objects.
    /// </summary>
    void ApplyAbilityFX(AbilityFXDescription fx, List<Monster> stateMonsters, float clearDelay, bool fromTeam = true, PvPFightSolver fight = null)
    {
        List<GameObject> fxs = ApplyAbilityFX(fx, stateMonsters, fromTeam, fight);
        
        for(int i = 0; i<fxs.Count; i++)
        {
            GameObject tmpGo = fxs[i];
            
            tmpGo.AddComponent<KillOnDisableBehaviour>();
            DOVirtual.DelayedCall(fx.Delay + clearDelay, () => DestroyFxCallback(tmpGo));        
        }
    }

    /// <summary>
    /// Runs from delayed calls. The null check uses Unity's overloaded equality, so an object
    /// already destroyed elsewhere is skipped. Any exception is only logged, so it does not escape
    /// the tween callback.
    /// </summary>
    void DestroyFxCallback(GameObject obj)
    {
        try
        {
            if (obj != null)
            {
                MonoBehaviour.Destroy(obj);
            }
        }
        catch(Exception e)
        {
            Debug.LogWarning("Error while releasing FX : "+e.Message);
        }
    }

    /// <summary>
    /// A null or empty color string leaves the FX untouched; otherwise the string is parsed by
    /// Utils.ParseColor.
    /// </summary>
    void RecolorFX(GameObject instance, string recolor)
    {
        if (!String.IsNullOrEmpty(recolor))
        {
            Color c = Utils.ParseColor(recolor);
            RecolorFX(instance, c);
        }
    }

    /// <summary>
    /// Tints a particle system's start color, or else an Image's color while keeping that Image's
    /// own alpha. It then does the same on each child, so a whole prefab hierarchy is tinted.
    /// </summary>
    void RecolorFX(GameObject instance, Color recolor)
    {
        ParticleSystem instanceSystem = instance.GetComponent<ParticleSystem>();

        if (instanceSystem != null)
        {
            instanceSystem.startColor = recolor;
        }
        else
        {
            Image instanceImage = instance.GetComponent<Image>();
            if (instanceImage != null)
            {
                Color c = recolor;
                // Keep the current alpha
                c.a = instanceImage.color.a;
                instanceImage.color = c;
            }
        }

        // Recursive search
        for (int i = 0; i < instance.transform.childCount; i++)
        {
            RecolorFX(instance.transform.GetChild(i).gameObject, recolor);
        }
    }

    /// <summary>
    /// Spawns one ability FX and returns the new objects. There are three placements: one instance
    /// at a team center or fight center (SpawnInCenter), one per target on its UI card when the
    /// prefab path starts with FX/UI/, or one per target in 3D on its enemy script. A missing
    /// prefab spawns no objects, but the per-enemy reactions at the end still run, and outside
    /// SpawnInCenter so do the screen flash and sound.
    /// </summary>
    List<GameObject> ApplyAbilityFX(AbilityFXDescription startFX, List<Monster> stateMonsters, bool PlayerSide = true, PvPFightSolver pvpFight = null)
    {
        string resourcesPath = startFX.Prefab;
        UnityEngine.Object targetFXPrefab = null;
        if (!String.IsNullOrEmpty(resourcesPath))
        {
            targetFXPrefab = Resources.Load<GameObject>(resourcesPath);
        }

        List<GameObject> list = new List<GameObject>();
        // Offsets are authored for a viewer facing north, and these coefficients rotate them to
        // the maze view direction. In the arena, the north orientation is always used.
        int sideXCoeff = 0;
        int sideZCoeff = 0;
        if(ArenaScript.Instance.IsActive)
        {
            sideXCoeff = 1;
        }
        else
        {
            // Worked case for ViewDirection 1: sideZ is 1, so x = OffsetZ and z = -OffsetX. For
            // direction 2, both offsets simply flip sign.
            switch (_maze.ViewDirection)
            {
                case 0://Check North
                    sideXCoeff = 1;
                    break;
                case 1: //Check East
                    sideZCoeff = 1;
                    break;
                case 2: //Check South
                    sideXCoeff = -1;
                    break;
                case 3: //Check West
                    sideZCoeff = -1;
                    break;
            }
        }
        
        if (startFX.SpawnInCenter)
        {
            if (targetFXPrefab != null)
            {
                Transform t = null;
                // In the arena, the center transform of one team is taken, chosen by the negated
                // side flag; in a maze, the current fight's transform. With neither, t stays null
                // and the instance is left at the scene root.
                if (ArenaScript.Instance.IsActive)
                    t = ArenaScript.Instance.GetTeamCenterTransform(!PlayerSide);
                else if(_maze.CurrentFight != null)
                    t = _maze.CurrentFight.transform;

                var instance = UnityEngine.Object.Instantiate(targetFXPrefab) as GameObject;
                RecolorFX(instance, startFX.Recolor);

                list.Add(instance);
                // The parent is set before localPosition, so the rotated offset is measured from
                // the chosen center.
                instance.transform.SetParent(t, true);
                Vector3 fxpos = Vector3.zero;
                fxpos.x += startFX.OffsetX * sideXCoeff + startFX.OffsetZ * sideZCoeff;
                fxpos.z += -startFX.OffsetX * sideZCoeff + startFX.OffsetZ * sideXCoeff;
                fxpos.y += startFX.OffsetY;
                instance.transform.localPosition = fxpos;
                instance.transform.localScale = Vector3.one;

                ArenaScript.Instance.ReferenceSpawnedFXs(instance);
            }
        }
        else
        {
            // Unless SameTarget is set, the FX picks its own targets from its own ApplyTo and
            // filter, with no holder, attacker or defender, instead of using the ability's
            // targets.
            if (!startFX.SameTarget)
            {
                if(ArenaScript.Instance.IsActive)
                    stateMonsters = ResolveAbilityTargetPvP(startFX.ApplyTo, startFX.applyToFilter, pvpFight, PlayerSide);
                else
                    stateMonsters = ResolveAbilityTarget(startFX.ApplyTo, startFX.applyToFilter);
            }

            // The screen flash waits for ImpactDelay, then fades from the parsed color to
            // transparent over FlashDuration.
            if (startFX.Flash != null)
            {
                Color col = Utils.ParseColor(startFX.Flash);
                DOVirtual.DelayedCall(startFX.ImpactDelay, () =>
                {
                    UIComponentManager.Instance.AddFading.FadeFromTo(col, new Color(0.0f, 0.0f, 0.0f, 0.0f), startFX.FlashDuration);
                });
            }

            // Sound
            if (!String.IsNullOrEmpty(startFX.SoundFX))
            {
                // SoundFX is a name under Sound/SoundFX/; an empty name plays nothing.
                SoundManager.instance.PlaySound("Sound/SoundFX/" + startFX.SoundFX);
            }

            // Per monster FX
            foreach (var monster in stateMonsters)
            {
                // UI FX are recognized only by the prefix of their resource path.
                if (resourcesPath != null && resourcesPath.StartsWith("FX/UI/"))
                {
                    // UI
                    GameObject cardObj = null;
                    if(ArenaScript.Instance.IsActive)
                    {
                        cardObj = ArenaScript.Instance.GetCardByMonster(monster);
                    }
                    else
                    {
                        MonsterFightCard card = InGameHudView.Instance.GetCardByMonster(monster);
                        if (card != null)
                            cardObj = card.gameObject;
                    }

                    if (cardObj != null && targetFXPrefab != null)
                    {
                        Vector3 fxpos = new Vector3(0, 0, 0);
                        fxpos.x += startFX.OffsetX;
                        fxpos.y += startFX.OffsetY;
                        var instance = UnityEngine.Object.Instantiate(targetFXPrefab) as GameObject;
                        list.Add(instance);
                        
                        // Parented without keeping the world position, so the card's transform
                        // places the FX and the X and Y offsets set its local position.
                        instance.transform.SetParent(cardObj.transform, false);
                        RecolorFX(instance, startFX.Recolor);
                        instance.transform.localPosition = fxpos;
                        instance.transform.localScale = Vector3.one;
                    }
                }
                else
                {
                    // 3d
                    var npc = EnemyScriptByMonster(monster);
                    // Only targets with a living enemy script get a 3D FX. In a maze,
                    // EnemyScriptByMonster searches enemy scripts only, so player monsters get
                    // none.
                    if (npc != null && !npc.IsDead && targetFXPrefab != null)
                    {
                        var offsetY = npc.MonsterCenterY;
                        Vector3 fxpos;
                        // Anchor picks the height: floor at 0, center at the monster's center
                        // height, and any other value at its top.
                        if (startFX.Anchor == AbilityFXAnchor.floor)
                        {
                            fxpos = new Vector3(0, 0, 0);
                        }
                        else if (startFX.Anchor == AbilityFXAnchor.center)
                        {
                            fxpos = new Vector3(0, offsetY, 0);
                        }
                        else
                        {
                            fxpos = new Vector3(0, npc.MonsterTop, 0);
                        }
                        fxpos.x += startFX.OffsetX * sideXCoeff + startFX.OffsetZ * sideZCoeff;
                        fxpos.z += -startFX.OffsetX * sideZCoeff + startFX.OffsetZ * sideXCoeff;
                        fxpos.y += startFX.OffsetY;

                        var instance = UnityEngine.Object.Instantiate(targetFXPrefab) as GameObject;

                        // Follow
                        GameObject followed = null;
                        // Grounded FX follow the enemy's root object. Others follow its sprite and
                        // are shifted by the negated sprite OffsetX along the view axis.
                        if (startFX.Grounded)
                        {
                            followed = npc.gameObject;
                        }
                        else
                        {
                            followed = npc.SpriteRenderer.gameObject;
                            var decalX = -npc.OffsetX;
                            fxpos.x += decalX * sideXCoeff;
                            fxpos.z += -decalX * sideZCoeff;
                        }
                        // With NoFollow, the FX is placed once in world space at the followed
                        // object's position plus the offset, and stays there.
                        if (!startFX.NoFollow)
                        {
                            var follow = instance.AddComponent<GameObjectFollow>();
                            follow.SetPosition(fxpos, followed, npc);
                        }
                        else
                        {
                            instance.transform.position = followed.transform.position + fxpos;
                        }

                        RecolorFX(instance, startFX.Recolor);
                        // A delayed FX is hidden now and shown after Delay; the callback checks
                        // for null in case the object was destroyed first.
                        if (startFX.Delay != 0)
                        {
                            instance.SetActive(false);
                            DOVirtual.DelayedCall(startFX.Delay, () => ActivateGameObjectCallback(instance));
                        }

                        list.Add(instance);

                        // Outside the arena, the FX is reparented to the fight while keeping its
                        // world position.
                        if(!ArenaScript.Instance.IsActive)
                            instance.transform.SetParent(_maze.CurrentFight.transform, true);

                        instance.transform.localScale = Vector3.one;

                        ArenaScript.Instance.ReferenceSpawnedFXs(instance);
                    }
                }
            }
        }

        // Reactions of the hit monsters. In a maze only NPC monsters react; in the arena any
        // monster with a script reacts. Each reaction is scheduled at ImpactDelay so it lines up
        // with the flash.
        foreach (var monster in stateMonsters)
        {
            if (monster is NPCMonster || ArenaScript.Instance.IsActive)
            {
                EnnemyScript ennemy;
                if(ArenaScript.Instance.IsActive)
                    ennemy = ArenaScript.Instance.EnemyScriptByMonster(monster);
                else
                    ennemy = EnemyScriptByMonster(monster);

                // Inactive or dead enemies get no reaction. This is checked now, not when the
                // delayed call runs.
                if (ennemy != null && ennemy.gameObject != null && ennemy.gameObject.activeInHierarchy && !ennemy.IsDead)
                {
                    if (startFX.ShakeDuration > 0)
                    {
                        DOVirtual.DelayedCall(startFX.ImpactDelay, () =>
                        {
                            ennemy.Shake(startFX.ShakeAmplitude, startFX.ShakeFrequency, startFX.ShakeDuration);
                        });
                    }

                    if (startFX.Bounce > 0)
                    {
                        var ennemyTmp = ennemy;
                        DOVirtual.DelayedCall(startFX.ImpactDelay, () =>
                        {
                            // A Bounce of 1 gives scale factors of 1.2 and 0.7; larger values
                            // exaggerate both.
                            ennemyTmp.Bounce(1 + 0.2f * startFX.Bounce, 1 - 0.3f * startFX.Bounce, 0.1f, 0.6f, 0, 1.0f);
                        });
                    }

                    if (startFX.MonsterFlash != null)
                    {
                        Color col = Utils.ParseColor(startFX.MonsterFlash);
                        var ennemyTmp = ennemy;
                        DOVirtual.DelayedCall(startFX.ImpactDelay, () =>
                        {
                            ennemyTmp.FlashColor(col, startFX.MonsterFlashDuration);
                        });
                    }
                }
            }


        }

        // Only spawned objects are returned; flashes, sounds and reactions are not tracked.
        return list;
    }

    // Remove permanent ability
    internal void StopPermanentAbility(PvPFightSolver pvpSolver, bool playerSide)
    {
        // Holders are sorted by the solver's side test, so only the given side's permanent states
        // are faded and removed. Each removal steps i back, so the next state, now at slot i, is
        // still visited.
        for (int i = 0; i < _activeAbilities.Count; i++)
        {
            // Only stop permanent for current side
            if (_activeAbilities[i].IsPermanent && pvpSolver.IsFromPlayerTeam(_activeAbilities[i].Holder as PlayerMonster) == playerSide)
            {
                // Fade out all permanent effects
                if (_activeAbilities[i].StateFXs != null)
                {
                    foreach (var fx in _activeAbilities[i].StateFXs)
                    {
                        if (fx != null)
                        {
                            Utils.StopParticles(fx);

                            GameObject tmpGO = fx;
                            tmpGO.AddComponent<KillOnDisableBehaviour>();
                            // Fades over 3 seconds, like FightComplete.
                            DOVirtual.DelayedCall(3, () => DestroyFxCallback(tmpGO));        
                        }
                    }
                }

                _activeAbilities.RemoveAt(i--);
            }
        }
    }

    /// <summary>
    /// Null-checked because the FX may have been destroyed before its delay ran out.
    /// </summary>
    void ActivateGameObjectCallback(GameObject obj)
    {
        if (obj != null)
        {
            obj.SetActive(true);
        }
    }

    /// <summary>
    /// Retires every state whose TriggerCounter is zero or below, whatever its IsPermanent flag,
    /// and fades its FX over 3 seconds. For states still live, it prunes their dead FX.
    /// DealAbilityDamagesPvP also runs it after each skill hit on a living target.
    /// </summary>
    public void CleanUpAbilities()
    {
        for (int i = 0; i < _activeAbilities.Count; i++)
        {
            if (_activeAbilities[i].TriggerCounter <= 0)
            {
                if (_activeAbilities[i].StateFXs != null)
                {
                    foreach (var fx in _activeAbilities[i].StateFXs)
                    {
                        if (fx != null)
                        {
                            Utils.StopParticles(fx);

                            GameObject tmpGO = fx;
                            tmpGO.AddComponent<KillOnDisableBehaviour>();
                            DOVirtual.DelayedCall(3, () => DestroyFxCallback(tmpGO));        
                        }
                    }
                }

                _activeAbilities.RemoveAt(i--);
            }
            else if (_activeAbilities[i].StateFXs != null)
            {
                // remove deactivated gameobjects
                List<GameObject> obj2remove = new List<GameObject>();
                foreach (var fx in _activeAbilities[i].StateFXs)
                {
                    // Unity's null check is also true for destroyed objects, so those are dropped
                    // together with the inactive ones.
                    if (fx == null || !fx.activeInHierarchy)
                    {
                        if (fx != null)
                        {
                            MonoBehaviour.Destroy(fx);
                        }
                        obj2remove.Add(fx);
                    }
                    else
                    {
                        // Check attached target 
                        var follow = fx.GetComponent<GameObjectFollow>();
                        bool removeFx = false;
                        // An FX following an enemy that is inactive or dead is faded and destroyed
                        // after 5 seconds. It stays in StateFXs until a later pass finds it null
                        // or inactive.
                        if (follow != null && follow.EnnemyTarget != null)
                        {
                            if (!follow.EnnemyTarget.gameObject.activeInHierarchy || follow.EnnemyTarget.IsDead)
                                removeFx = true;
                            else if (follow.EnnemyTarget.IsDead)
                                removeFx = true;
                        }

                        if (removeFx)
                        {
                            Utils.StopParticles(fx);

                            GameObject tmpGO = fx;
                            tmpGO.AddComponent<KillOnDisableBehaviour>();
                            DOVirtual.DelayedCall(5, () => DestroyFxCallback(tmpGO));        
                        }
                    }
                }
                foreach (var obj in obj2remove)
                {
                    _activeAbilities[i].StateFXs.Remove(obj);
                }
            }
        }
    }

    /// <summary>
    /// Drops every state without touching its FX objects.
    /// </summary>
    public void ClearAllAbilities()
    {
        _activeAbilities.Clear();
    }

    /// <summary>
    /// Fires stored abilities for one trigger opportunity in a dungeon fight. Instant states fire
    /// on every opportunity, the others only on their own, and WhenHPUnderN states are not fired
    /// here. Attacker, target and damage pass through to TriggerAbility for targeting and percent
    /// effects.
    /// </summary>
    public void InferAbilities(AbilityTriggerOpportunity abilityTriggerOpportunity, Monster attacker = null, Monster target = null, int AttackDamages = 0)
    {
        // Iterates the live list directly, so TriggerAbility must not add or remove states
        // synchronously; its damage runs in a delayed call.
        foreach (var state in _activeAbilities)
        {
            switch (state.Ability.Trigger)
            {
                case AbilityTrigger.Instant:
                    TriggerAbility(state, attacker, target, AttackDamages);
                    break;
                case AbilityTrigger.AfterPlayerAttack:
                    if (abilityTriggerOpportunity == AbilityTriggerOpportunity.AfterPlayerAttack)
                    {
                        TriggerAbility(state, attacker, target, AttackDamages);
                    }
                    break;
                case AbilityTrigger.AfterEnemyAttack:
                    if (abilityTriggerOpportunity == AbilityTriggerOpportunity.AfterEnemyAttack)
                    {
                        TriggerAbility(state, attacker, target, AttackDamages);
                    }
                    break;
                case AbilityTrigger.AtFightStart:
                    if (abilityTriggerOpportunity == AbilityTriggerOpportunity.FightStart)
                    {
                        TriggerAbility(state, attacker, target, AttackDamages);
                    }
                    break;
                case AbilityTrigger.WhenHPUnderN:
                    break;
            }
        }
    }

    /// <summary>
    /// PvP version of InferAbilities. Instant states fire whatever their side; the others fire only
    /// when their holder is on the acting side, or when they have no holder.
    /// </summary>
    public void InferAbilitiesPvP(AbilityTriggerOpportunity abilityTriggerOpportunity, PvPFightSolver fight, bool fromPlayerTeam, bool silent, Monster attacker = null, Monster target = null, int AttackDamages = 0)
    {
        // Copied first, because a silent DealDamages hit runs CleanUpAbilities at once, which can
        // remove states from _activeAbilities while this loop runs.
        List<AbilityState> abilites = new List<AbilityState>(_activeAbilities);
        foreach (var state in abilites)
        {
            bool ActivePlayer = true;
            // A state with no holder counts as belonging to the acting side.
            if (state.Holder != null)
                ActivePlayer = fromPlayerTeam == fight.IsFromPlayerTeam(state.Holder as PlayerMonster);
            
            switch (state.Ability.Trigger)
            {
                case AbilityTrigger.Instant:
                    TriggerAbilityPvP(state, attacker, target, AttackDamages, fromPlayerTeam, fight, silent);
                    break;
                case AbilityTrigger.AfterPlayerAttack:
                    // continue moves to the next state, the same effect as break here.
                    if (!ActivePlayer) continue;
                    if (abilityTriggerOpportunity == AbilityTriggerOpportunity.AfterPlayerAttack)
                    {
                        TriggerAbilityPvP(state, attacker, target, AttackDamages, fromPlayerTeam, fight, silent);
                    }
                    break;
                case AbilityTrigger.AfterEnemyAttack:
                    if (!ActivePlayer) continue;
                    if (abilityTriggerOpportunity == AbilityTriggerOpportunity.AfterEnemyAttack)
                    {
                        TriggerAbilityPvP(state, attacker, target, AttackDamages, fromPlayerTeam, fight, silent);
                    }
                    break;
                case AbilityTrigger.AtFightStart:
                    if (!ActivePlayer) continue;
                    if (abilityTriggerOpportunity == AbilityTriggerOpportunity.FightStart)
                    {
                        TriggerAbilityPvP(state, attacker, target, AttackDamages, fromPlayerTeam, fight, silent);
                    }
                    break;
                case AbilityTrigger.WhenHPUnderN:
                    break;
            }            
        }
    }

    /// <summary>
    /// Finds the live script of a monster: through the arena when it is active, otherwise among the
    /// fight's enemy scripts by reference. A dead match, or no match, gives null, so callers treat
    /// dead enemies like missing ones. Outside the arena, this needs StartFight to have set the
    /// script list.
    /// </summary>
    EnnemyScript EnemyScriptByMonster(Monster monster)
    {
        if (ArenaScript.Instance.IsActive)
        {
            var arenaNmi = ArenaScript.Instance.EnemyScriptByMonster(monster);
            if (arenaNmi != null && !arenaNmi.IsDead)
            {
                return arenaNmi;
            }
        }
        else
        {
            foreach (var ennemy in _ennemyScripts)
            {
                if (ennemy.Monster == monster)
                {
                    if (!ennemy.IsDead)
                    {
                        return ennemy;
                    }
                    return null;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Runs one firing of a PvP ability against the solver's MonsterState records instead of scene
    /// objects.
    /// </summary>
    void TriggerAbilityPvP(AbilityState state, Monster attacker, Monster target, int attackDamages, bool fromTeam, PvPFightSolver fight, bool silent)
    {
        FrameRateController.Instance.DeclareActivity(2);

        // Decrement turn counter if needed
        if (state.Ability.Duration != AbilityDuration.Forever)
        {
            // Limited abilities fire only while TriggerCounter is above zero, and the count drops
            // before the effect. A counter of 2 gives two firings, after which CleanUpAbilities
            // can retire the state.
            if (state.TriggerCounter <= 0) return;

            state.TriggerCounter--;
        }

        // Some ability are used a modifier only
        if (state.IsStateAction()) return;

        List<Monster> stateMonsters;

        // Do not resolve monster target each time, reuse state monsters
        if (state.Ability.ResolveTargetOnce)
        {
            // Reuses the targets fixed when the ability started.
            stateMonsters = state.StateMonsters;
        }
        else
        {
            // Otherwise the targets are resolved again on each firing with the current attacker
            // and target, which must pass the ability's attacker and defender filters.
            stateMonsters = ResolveAbilityTargetPvP(state.Ability.ApplyTo, state.Ability.applyToFilter, fight, fromTeam, state.Holder, attacker, target, state.Ability.attackerFilter, state.Ability.defenderFilter);
        }

        if (!silent && state.Ability.triggerFX != null)
        {
            ApplyAbilityFX(state.Ability.triggerFX, stateMonsters, 6f, fromTeam, fight);
        }

        bool isPercent;
        // Level normalized to 0..1 across the ability's levels: level 3 of 5 gives (3 - 1) / 4 =
        // 0.5. The 1f makes it a float division.
        float abilityLv = (float)(((state.Holder as PlayerMonster).AbilityLevel - 1) / (state.Ability.maxLevel - 1f));
        // paramValue and isPercent come from ActionParam at that normalized level.
        float paramValue = AbilityDefinition.ParseParamValue(state.Ability.ActionParam, abilityLv, out isPercent);
        switch (state.Ability.Action)
        {
            case AbilityAction.ModifyInitiativeTurn:
                foreach (var monster in stateMonsters)
                {
                    // The target use the new create structure
                    MonsterState mS = fight.GetStateByMonster(monster as PlayerMonster);
                    if (mS == null || mS.IsDead) continue;
                    
                    float attackInMax = mS.AttackInMax;
                    float finalQuantum;
                    if (isPercent)
                    {
                        // A percent shrinks the gap to AttackInMax: with max 10, AttackIn 4 and
                        // 50%, the result is 10 - 6 × 0.5 = 7. A flat value is set from the max,
                        // so 30 gives 10 - 3 = 7. The result is then clamped to 0..AttackInMax.
                        finalQuantum = attackInMax - (attackInMax - mS.AttackIn) * paramValue * 0.01f;
                    }
                    else
                    {
                        finalQuantum = attackInMax - attackInMax * paramValue * 0.01f;
                    }
                    finalQuantum = Mathf.Clamp(finalQuantum, 0, attackInMax);

                    mS.AttackIn = finalQuantum;

                    if (!silent)
                        ArenaScript.Instance.UpdateMonsterStatus(mS, fromTeam);
                }
                break;
            case AbilityAction.SpawnHP:
                // Heals of all targets are summed and given to the side in one Heal call. With a
                // percent, each target's share is the rounded-up percent of attackDamages, so 45
                // damage at 30% gives ceil(13.5) = 14 each.
                int receivedHP = 0;
                foreach (var monster in stateMonsters)
                {
                    MonsterState mS = fight.GetStateByMonster(monster as PlayerMonster);
                    if (mS == null || mS.IsDead) continue;
                    
                    int hp;
                    if (isPercent)
                    {
                        hp = Mathf.CeilToInt(attackDamages * paramValue * 0.01f);
                    }
                    else
                    {
                        hp = Mathf.CeilToInt(paramValue);
                    }
                    receivedHP += hp;

                    if (!silent)
                    {
                        EnnemyScript ennemyTarget = EnemyScriptByMonster(monster);
                        if (ennemyTarget != null)
                        {
                            ennemyTarget.SpawnHP(hp);
                        }
                    }
                }
                fight.Heal(receivedHP, fromTeam);
                
                if(!silent)
                    ArenaScript.Instance.UpdateAllHP();
                break;
            case AbilityAction.DealDamages:
                foreach (var monster in stateMonsters)
                {
                    Monster monsterTmp = monster; // retain a reference for the closure below
                    AbilityDefinition defTmp = state.Ability; // retain a reference for the closure below
                    
                    if (silent)
                    {
                        DealAbilityDamagesPvP(monsterTmp, attacker, defTmp, attackDamages, paramValue, isPercent, true, fight);
                    }
                    else
                    {
                        // Counts a pending arena effect. DealAbilityDamagesPvP gives it back in
                        // its non-silent run, even when the target is gone.
                        ArenaScript.Instance.AddPendingSkillEffect(1);

                        // See ApplyAbilityFX : fx are displayed as flash
                        float totalDelay = 0;
                        // The hit waits for the trigger FX impact, or for the start FX impact when
                        // there is no trigger FX, so the damage shows with the visual; with
                        // neither FX, there is no wait.
                        if (defTmp.triggerFX != null)
                            totalDelay = defTmp.triggerFX.ImpactDelay;
                        else if (defTmp.StartFX != null)
                            totalDelay = defTmp.StartFX.ImpactDelay;

                        DOVirtual.DelayedCall(totalDelay, () => { DealAbilityDamagesPvP(monsterTmp, attacker, defTmp, attackDamages, paramValue, isPercent, false, fight); });
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Applies one skill hit in PvP. A percent value takes that share of the triggering attack,
    /// scaled by the attacker's ChangeAttackDamage modifiers: 200 damage with modifier 1.1 at 25%
    /// gives 55. A flat value is scaled the same way, so 40 with modifier 1.5 gives 60. A
    /// non-neutral damage element then applies the matrix coefficient against the target's current
    /// element.
    /// </summary>
    void DealAbilityDamagesPvP(Monster target, Monster attacker, AbilityDefinition ability, int attackDamages, float paramValue, bool isPercent, bool silent, PvPFightSolver fight)
    {
        int damages;

        float attackerAbilityCoef = ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeAttackDamage);
        float anyAbilityCoef = paramValue * ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeAttackDamage);


        if (isPercent)
        {
            damages = (int)Mathf.Round(attackDamages * attackerAbilityCoef * paramValue * 0.01f);
        }
        else
        {
            damages = (int)Mathf.Round(anyAbilityCoef);
        }

        // Only targets with a live MonsterState take damage; others only give back the pending
        // effect.
        MonsterState targetState = fight.GetStateByMonster(target as PlayerMonster);
        
        // The target use the new create structure
        if (targetState != null && !targetState.IsDead)
        {
            float coef = 1.0f;
            
            if (ability.DamagesElement != ExtendedElement.neutral)
            {
                // ExtendedElement is cast to MonsterElement by value, so the matrix row used is
                // the element with the same integer value.
                coef = Instance.ComputeAttackCoef((MonsterElement)ability.DamagesElement, Instance.ComputeMonsterElement(target));
                damages = (int)Mathf.Round(damages * coef);
            }

            
            if (fight.Log != null)
                fight.Log.WriteLine("Skill deals " + damages + " damage to " + targetState.Monster.MonsterId);
            
            // HP never goes below zero, and exactly zero is the kill logged below.
            targetState.HPLeft = Mathf.Max(targetState.HPLeft - damages, 0);

            if (targetState.HPLeft == 0)
            {
                if (fight.Log != null)
                    fight.Log.WriteLine("Monster " + targetState.Monster.MonsterId + " is dead by skill");
            }

            if(!silent)
            {
                ArenaScript.Instance.HitAnimation(target, damages, coef);
            }

            // Cleanup abilities if monster is dead 
            CleanUpAbilities();

            // Runs after each hit on a living target, once cleanup is done.
            fight.SwichWaves();
        }

        if (!silent)
            ArenaScript.Instance.AddPendingSkillEffect(-1);
    }

    /// <summary>
    /// Runs one firing of a dungeon ability on scene objects: enemy scripts, HUD cards and the
    /// maze.
    /// </summary>
    void TriggerAbility(AbilityState state, Monster attacker, Monster target, int attackDamages)
    {
        FrameRateController.Instance.DeclareActivity(2);

        // Decrement turn counter if needed
        if (state.Ability.Duration != AbilityDuration.Forever)
        {
            // Same counting as TriggerAbilityPvP: nothing happens once the counter is spent.
            if (state.TriggerCounter <= 0) return;

            state.TriggerCounter--;
        }

        // Some ability are used a modifier only
        if (state.IsStateAction()) return;

        List<Monster> stateMonsters;

        // Do not resolve monster target each time, reuse state monsters
        if (state.Ability.ResolveTargetOnce)
        {
            stateMonsters = state.StateMonsters;
        }
        else
        {
            // Re-resolved on each firing with the current attacker and target, which must pass the
            // ability's attacker and defender filters.
            stateMonsters = ResolveAbilityTarget(state.Ability.ApplyTo, state.Ability.applyToFilter, state.Holder, attacker, target, state.Ability.attackerFilter, state.Ability.defenderFilter);
        }

        if (state.Ability.triggerFX != null)
        {
            // Unlike the PvP path there is no silent mode, so the trigger FX always plays.
            ApplyAbilityFX(state.Ability.triggerFX, stateMonsters, 6f);
        }

        bool isPercent;
        float abilityLv = 0f;
        // An ability with no holder uses level 0.
        if (state.Holder != null)
        {
            abilityLv = (float)(((state.Holder as PlayerMonster).AbilityLevel - 1) / (state.Ability.maxLevel - 1f));
        }

        float paramValue = AbilityDefinition.ParseParamValue(state.Ability.ActionParam, abilityLv, out isPercent);
        switch (state.Ability.Action)
        {
            case AbilityAction.ModifyInitiativeTurn:
                // Enemies with a live script get their AttackIn changed and are redrawn. Other
                // targets fall back to their HUD card, whose InitiativeTurn gets the same formula.
                // With TOTAL_ATTACK_QUANTUM 10, AttackIn 2 and 25%, the result is 10 - 8 × 0.25 =
                // 8.
                foreach (var monster in stateMonsters)
                {
                    var npc = EnemyScriptByMonster(monster);
                    if (npc != null)
                    {
                        float finalQuantum;
                        if (isPercent)
                        {
                            // Change turn by percentage
                            finalQuantum = TOTAL_ATTACK_QUANTUM - (TOTAL_ATTACK_QUANTUM - npc.AttackIn) * paramValue * 0.01f;
                        }
                        else
                        {
                            finalQuantum = TOTAL_ATTACK_QUANTUM - TOTAL_ATTACK_QUANTUM * paramValue * 0.01f;
                        }
                        finalQuantum = Mathf.Clamp(finalQuantum, 0, TOTAL_ATTACK_QUANTUM);
                        npc.AttackIn = finalQuantum;
                        InGameHudView.Instance.UpdateEnemy(npc, true);
                        npc.AdjustPosition();
                    }
                    else
                    {
                        var card = InGameHudView.Instance.GetCardByMonster(monster);
                        if (card != null)
                        {
                            float finalQuantum;
                            if (isPercent)
                            {
                                // Change turn by percentage
                                finalQuantum = TOTAL_ATTACK_QUANTUM - (TOTAL_ATTACK_QUANTUM - card.monsterFightModel.InitiativeTurn) * paramValue * 0.01f;
                            }
                            else
                            {
                                finalQuantum = TOTAL_ATTACK_QUANTUM - TOTAL_ATTACK_QUANTUM * paramValue * 0.01f;
                            }
                            finalQuantum = Mathf.Clamp(finalQuantum, 0, TOTAL_ATTACK_QUANTUM);
                            // Clamp at 0 to avoid rounding errors
                            if (finalQuantum < 0.0001f)
                            {
                                finalQuantum = 0.0f;
                            }
                            card.monsterFightModel.InitiativeTurn = finalQuantum;
                            card.UpdateInitiativeTurn();
                        }
                    }
                }
                break;
            case AbilityAction.SpawnHP:
                // Only targets with a live enemy script are healed, each on its own, unlike the
                // single team heal in PvP.
                foreach (var monster in stateMonsters)
                {
                    var npc = EnemyScriptByMonster(monster);
                    if (npc != null)
                    {
                        int hp;
                        if (isPercent)
                        {
                            hp = Mathf.CeilToInt(attackDamages * paramValue * 0.01f);
                        }
                        else
                        {
                            hp = Mathf.CeilToInt(paramValue);
                        }
                        npc.SpawnHP(hp);
                    }
                }
                break;
            case AbilityAction.DealDamages:
                foreach (var monster in stateMonsters)
                {
                    Monster monsterTmp = monster; // retain a reference for the closure below
                    AbilityDefinition defTmp = state.Ability; // retain a reference for the closure below
                    // See ApplyAbilityFX : fx are displayed as flash

                    float totalDelay = 0;
                    if (defTmp.triggerFX != null)
                        totalDelay = defTmp.triggerFX.ImpactDelay;
                    else if (defTmp.StartFX != null)
                        totalDelay = defTmp.StartFX.ImpactDelay;

                    // Every dungeon skill hit is delayed to the FX impact; attacker and
                    // attackDamages are captured as they are now.
                    DOVirtual.DelayedCall(totalDelay, () =>
                    {
                        DealAbilityDamages(monsterTmp, attacker, defTmp, attackDamages, paramValue, isPercent);
                    });
                }
                break;
        }

        InGameHudView.Instance.UpdateAbilitiesDisplay();
    }

    /// <summary>
    /// Dungeon skill hit. It uses the same damage math as the PvP version, but the element is
    /// handed to the enemy's Hit, and only live enemy scripts can be hurt.
    /// </summary>
    void DealAbilityDamages(Monster target, Monster attacker, AbilityDefinition ability, int attackDamages, float paramValue, bool isPercent)
    {
        int damages;

        float attackerAbilityCoef = ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeAttackDamage);
        float anyAbilityCoef = paramValue * ComputeAbilityModulation(attacker, attacker, target, AbilityAction.ChangeAttackDamage);

        if (isPercent)
        {
            damages = (int)Mathf.Round(attackDamages * attackerAbilityCoef * paramValue * 0.01f);
        }
        else
        {
            damages = (int)Mathf.Round(anyAbilityCoef);
        }

        var npc = EnemyScriptByMonster(target);
        if (npc != null && !npc.IsDead)
        {
            npc.Hit(_maze, damages, false, 1, ability.DamagesElement, true);
            InGameHudView.Instance.UpdateEnemy(npc, true);
        }
    }

    /// <summary>
    /// Builds the target list of an ability for a dungeon fight. If the attacker or defender fails
    /// its filter, the list is empty. Otherwise the ApplyTo case picks the monsters, then monsters
    /// whose element does not match filter are removed. The holder, attacker and target cases add
    /// nothing when that monster is null.
    /// </summary>
    public List<Monster> ResolveAbilityTarget(AbilityTarget target, AbilityTargetFilter filter, Monster holderMonster = null, Monster attackerMonster = null, Monster targetMonster = null,
                AbilityTargetFilter attackerFilter = AbilityTargetFilter.all,
                AbilityTargetFilter defenderFilter = AbilityTargetFilter.all)
    {
        List<Monster> stateMonsters = new List<Monster>();
        if (!MatchTarget(attackerMonster, attackerFilter))
        {
            return stateMonsters;
        }
        if (!MatchTarget(targetMonster, defenderFilter))
        {
            return stateMonsters;
        }
        // Fresh copy of the live HUD team, used only by the PlayerMonsters case.
        var playerMonsters = new List<Monster>();
        foreach (var monster in InGameHudView.Instance.MonsterTeam)
            playerMonsters.Add(monster);

        switch (target)
        {
            case AbilityTarget.AbilityHolder:
                if (holderMonster != null)
                {
                    stateMonsters.Add(holderMonster);
                }
                break;
            case AbilityTarget.AttackTarget:
                if (targetMonster != null)
                {
                    stateMonsters.Add(targetMonster);
                }
                break;
            case AbilityTarget.Attacker:
                if (attackerMonster != null)
                {
                    stateMonsters.Add(attackerMonster);
                }
                break;
            case AbilityTarget.EnemyMonsters:
                stateMonsters.AddRange(_ennemyMonsters);
                break;
            case AbilityTarget.PlayerMonsters:
                stateMonsters.AddRange(playerMonsters);
                break;
            case AbilityTarget.EnemyMonstersExceptTarget:
                stateMonsters.AddRange(_ennemyMonsters);
                // Remove drops only the first occurrence of the target.
                if (stateMonsters.Contains(targetMonster)) stateMonsters.Remove(targetMonster);
                break;
            case AbilityTarget.PlayerMonstersExceptHolder:
                stateMonsters.AddRange(_playerMonsters);
                if (stateMonsters.Contains(holderMonster)) stateMonsters.Remove(holderMonster);
                break;
            case AbilityTarget.RandomEnemyMonsters:
                {
                    Monster monster;
                    EnnemyScript ennemy;
                    // Keeps rolling until it finds a living enemy that has a script; with none
                    // left, no enemy is targeted.
                    if (!_ennemyMonsters.Exists(m => EnemyScriptByMonster(m) != null && !EnemyScriptByMonster(m).IsDead))
                        break;
                    do
                    {
                        int index = UnityEngine.Random.Range(0, _ennemyMonsters.Count);
                        monster = _ennemyMonsters[index];
                        ennemy = EnemyScriptByMonster(monster);
                    }
                    while (ennemy == null || ennemy.IsDead);
                    stateMonsters.Add(monster);
                }
                break;
            case AbilityTarget.RandomPlayerMonsters:
                // No liveness check here: any member of the StartFight snapshot can be picked.
                stateMonsters.Add(_playerMonsters[UnityEngine.Random.Range(0, _playerMonsters.Count)]);
                break;
        }

        // Remove monsters that do not match the filter
        if (filter != AbilityTargetFilter.all)
        {
            // Stepping i back after RemoveAt keeps the next monster from being skipped.
            for (int i = 0; i < stateMonsters.Count; i++)
            {
                Monster monster = stateMonsters[i];
                if (!MatchTarget(monster, filter))
                {
                    stateMonsters.RemoveAt(i--);
                }
            }
        }

        return stateMonsters;
    }

    /// <summary>
    /// PvP version of ResolveAbilityTarget. The team lists come from the solver's living
    /// MonsterStates and are swapped when fromPlayerTeam is false, so "player" means the caller's
    /// side. Random picks draw from the solver's NextRand instead of UnityEngine.Random, or take
    /// index 0 when NoRandom is set.
    /// </summary>
    public List<Monster> ResolveAbilityTargetPvP(AbilityTarget target, AbilityTargetFilter filter, PvPFightSolver pvpFight, bool fromPlayerTeam, Monster holderMonster = null, Monster attackerMonster = null, Monster targetMonster = null,
                AbilityTargetFilter attackerFilter = AbilityTargetFilter.all,
                AbilityTargetFilter defenderFilter = AbilityTargetFilter.all,
                bool NoRandom = false)
    {
        List<Monster> stateMonsters = new List<Monster>();
        if (!MatchTarget(attackerMonster, attackerFilter))
        {
            return stateMonsters;
        }
        if (!MatchTarget(targetMonster, defenderFilter))
        {
            return stateMonsters;
        }

        var playerMonsters = new List<Monster>();
        var opponentMonsters = new List<Monster>();

        // Null and dead states are left out of both lists.
        foreach (var monsterState in pvpFight.PlayerState)
        {
            if (monsterState != null && !monsterState.IsDead)
            {
                if (fromPlayerTeam) playerMonsters.Add(monsterState.Monster);
                else opponentMonsters.Add(monsterState.Monster);
            }
        }

        foreach (var monsterState in pvpFight.OpponentState)
        {
            if (monsterState != null && !monsterState.IsDead)
            {
                if (fromPlayerTeam) opponentMonsters.Add(monsterState.Monster);
                else playerMonsters.Add(monsterState.Monster);
            }
        }

        Monster monster;
        switch (target)
        {
            case AbilityTarget.AbilityHolder:
                if (holderMonster != null)
                {
                    stateMonsters.Add(holderMonster);
                }
                break;
            case AbilityTarget.AttackTarget:
                if (targetMonster != null)
                {
                    stateMonsters.Add(targetMonster);
                }
                break;
            case AbilityTarget.Attacker:
                if (attackerMonster != null)
                {
                    stateMonsters.Add(attackerMonster);
                }
                break;
            case AbilityTarget.EnemyMonsters:
                stateMonsters.AddRange(opponentMonsters);
                break;
            case AbilityTarget.PlayerMonsters:
                stateMonsters.AddRange(playerMonsters);
                break;
            case AbilityTarget.EnemyMonstersExceptTarget:
                stateMonsters.AddRange(opponentMonsters);
                if (stateMonsters.Contains(targetMonster)) stateMonsters.Remove(targetMonster);
                break;
            case AbilityTarget.PlayerMonstersExceptHolder:
                stateMonsters.AddRange(playerMonsters);
                if (stateMonsters.Contains(holderMonster)) stateMonsters.Remove(holderMonster);
                break;
            case AbilityTarget.RandomEnemyMonsters:
                {
                    if (opponentMonsters.Count > 0)
                    {
                        // NoRandom lets a query look at a target without drawing from the solver's
                        // sequence.
                        int index = (!NoRandom ? pvpFight.NextRand(opponentMonsters.Count) : 0);
                        monster = opponentMonsters[index];
                        stateMonsters.Add(monster);
                    }
                }
                break;
            case AbilityTarget.RandomPlayerMonsters:
                {
                    if (playerMonsters.Count > 0)
                    {
                        int index = (!NoRandom ? pvpFight.NextRand(playerMonsters.Count) : 0);
                        monster = playerMonsters[index];
                        stateMonsters.Add(monster);
                    }
                }
                break;
        }

        // Remove monsters that do not match the filter
        if (filter != AbilityTargetFilter.all)
        {
            for (int i = 0; i < stateMonsters.Count; i++)
            {
                Monster monstTmp = stateMonsters[i];
                if (!MatchTarget(monstTmp, filter))
                {
                    stateMonsters.RemoveAt(i--);
                }
            }
        }

        return stateMonsters;
    }

    /// <summary>
    /// Multiplies ComputeModulation over each state whose action matches and whose attacker and
    /// defender filters accept the two monsters. With no match the result is 1; two matches of 1.2
    /// and 1.5 give 1.8.
    /// </summary>
    public float ComputeAbilityModulation(Monster targetMonster, Monster attacker, Monster defender, AbilityAction action)
    {
        float coef = 1.0f;
        for (int i = 0; i < _activeAbilities.Count; i++)
        {
            var state = _activeAbilities[i];
            if (action == state.Ability.Action && MatchTarget(attacker, state.Ability.attackerFilter) && MatchTarget(defender, state.Ability.defenderFilter))
            {
                coef *= state.ComputeModulation(targetMonster);
            }
        }
        return coef;
    }

    /// <summary>
    /// True for a null monster or for the all filter. Otherwise the monster's current element,
    /// ability overrides included, is compared to the filter by integer value.
    /// </summary>
    bool MatchTarget(Monster monster, AbilityTargetFilter attackerFilter)
    {
        if (monster == null)
        {
            return true;
        }
        if (attackerFilter == AbilityTargetFilter.all)
        {
            return true;
        }
        return (int)ComputeMonsterElement(monster) == (int)attackerFilter;
    }

    /// <summary>
    /// Starts from the definition's element and applies each ModifyElement state that lists the
    /// monster, so the last such state in the list wins. ActionParam must be an element name for
    /// Enum.Parse.
    /// </summary>
    public MonsterElement ComputeMonsterElement(Monster monster)
    {
        MonsterElement element = monster.Definition.Element;
        for (int i = 0; i < _activeAbilities.Count; i++)
        {
            var state = _activeAbilities[i];
            if (state.Ability.Action == AbilityAction.ModifyElement && state.StateMonsters.Contains(monster))
            {
                element = (MonsterElement)Enum.Parse(typeof(MonsterElement), state.Ability.ActionParam);
            }
        }

        return element;
    }

    /// <summary>
    /// True when a non-permanent state lists the monster. With IgnoreInstant, states that are both
    /// Instant and Once do not count.
    /// </summary>
    public bool IsAffectedByAbility(Monster monster, bool IgnoreInstant = false)
    {
        bool b = false;
        for (int i = 0; i < _activeAbilities.Count; i++)
        {
            var state = _activeAbilities[i];
            if (state.StateMonsters.Contains(monster) && !state.IsPermanent)
            {
                if (!IgnoreInstant || state.Ability.Trigger != AbilityTrigger.Instant || state.Ability.Duration != AbilityDuration.Once)
                {
                    b = true;
                }
            }
        }
        return b;
    }

    /// <summary>
    /// Icons of the non-permanent states that list the monster and have an icon path. Insert(0)
    /// puts the most recently added state first.
    /// </summary>
    public List<string> GetAbilityIconsForMonster(Monster monster)
    {
        List<string> abilityIcons = new List<string>();
        foreach (var state in _activeAbilities)
        {
            if (state.StateMonsters.Contains(monster) && !state.IsPermanent && state.Ability.IconTexturePath != null)
            {
                abilityIcons.Insert(0, state.Ability.IconTexturePath);
            }
        }

        return abilityIcons;
    }

    /// <summary>
    /// TriggerCounter of the monster's own non-permanent state. When several exist, the last in the
    /// list wins, and 0 means there is none.
    /// </summary>
    public int GetAbilityCountDown(Monster monster)
    {
        int ret = 0;
        foreach (var state in _activeAbilities)
        {
            if (state.Holder == monster && !state.IsPermanent)
            {
                ret = state.TriggerCounter;
            }
        }
        return ret;
    }

    /// <summary>
    /// Resolves a named ability's targets for the holder without starting it, and reports whether
    /// any target is a player monster or has a live enemy script. An unknown name gives false.
    /// </summary>
    public bool HasAbilityTargets(string ability, Monster abilityHolder)
    {
        AbilityDefinition abilityDef = AbilityDefinitionsManager.Instance.GetAbility(ability);
        if (abilityDef != null)
        {
            var targets = ResolveAbilityTarget(abilityDef.ApplyTo, abilityDef.applyToFilter, abilityHolder);
            bool hasTarget = false;
            foreach (var monster in targets)
            {
                var npc = EnemyScriptByMonster(monster);
                if (monster is PlayerMonster || npc != null)
                {
                    hasTarget = true;
                    break;
                }
            }
            return hasTarget;
        }
        return false;
    }

    /// <summary>
    /// PvP version: targets are resolved from the holder's side with no random draw, then checked
    /// the same way.
    /// </summary>
    public bool HasAbilityTargetsPvP(string ability, Monster abilityHolder, PvPFightSolver pvpFight)
    {        
        AbilityDefinition abilityDef = AbilityDefinitionsManager.Instance.GetAbility(ability);
        if (abilityDef != null)
        {
            bool fromPlayerTeam = pvpFight.IsFromPlayerTeam(abilityHolder as PlayerMonster);
            var targets = ResolveAbilityTargetPvP(abilityDef.ApplyTo, abilityDef.applyToFilter, pvpFight, fromPlayerTeam, abilityHolder, null, null, AbilityTargetFilter.all, AbilityTargetFilter.all, true);
            bool hasTarget = false;
            foreach (var monster in targets)
            {
                // In the arena, EnemyScriptByMonster asks ArenaScript, so opponents with a live
                // script count too.
                var npc = EnemyScriptByMonster(monster);
                if (monster is PlayerMonster || npc != null)
                {
                    hasTarget = true;
                    break;
                }
            }
            return hasTarget;
        }
        return false;
    }

}

/*
 * Runs an XP fusion screen where the player picks one target monster and up to five fuel monsters,
 * previews the XP, level and gold cost, then confirms to consume the fuel and raise the target's
 * XP and possibly its ability level. Inventory clicks route a card into the target slot or the
 * first free fuel slot. Each change re-runs UpdateTicks, UpdateDisplay and UpdateXp. Confirming
 * goes from Fusion through the rare and evo-material question popups to DoFusion, which rolls
 * luck, saves the result and hands a pre-fusion copy of the target to the nested ResultZone for
 * the level-up animation. The static fields _luckLevel, _reachedLvlMax and _reachedAbilityMax
 * carry the roll outcome from DoFusion into ResultZone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

using AssemblyCSharp;

public class XpFusionMenuScript : FusionMenuScript
{
    /// <summary>
    /// Created once in ResolveComponents and reused by every fusion; DoFusion resolves its game
    /// objects again each time, and ResultZone's own guard keeps that one-time.
    /// </summary>
    private ResultZone _result;
    /// <summary>
    /// Gauge for the projected XP ratio after fusion; _CurrentXpGauge shows the target's present
    /// ratio, and UpdateXp tweens both together.
    /// </summary>
    private ProgressBar _XpGauge = null;
    private ProgressBar _CurrentXpGauge = null;
    [SerializeField]
    private Sprite _notFullBar = null;
    [SerializeField]
    private Sprite _fullBar = null;
    /// <summary>
    /// True only when the projected ratio computed in UpdateXp is exactly 1; it is read later, when
    /// the gauge tween completes.
    /// </summary>
    private bool _fullXp = false;

    // Result Data for UI
    private int _monsterXp;
    /// <summary>
    /// _monsterXp holds the post-fusion XP after the XpMax clamp, and this holds the rolled ability
    /// level; DoFusion writes both, and SaveFusionResult and UpdateResult read them.
    /// </summary>
    private int _monsterAbilityLvl;
    /// <summary>
    /// Static so the nested ResultZone can read it directly; true only when this fusion takes the
    /// target from below LvlMax to LvlMax or above.
    /// </summary>
    private static bool _reachedLvlMax;
    /// <summary>
    /// True only when the ability level moves from below its maxLevel to maxLevel in this fusion;
    /// LevelUpEnd uses it for a challenge.
    /// </summary>
    private static bool _reachedAbilityMax;

    /// <summary>
    /// Preview label rewritten by UpdateXp with the XP gain and, after the tutorial, a level
    /// suffix.
    /// </summary>
    public Text XPBonusText;

    /// <summary>
    /// The force flags record that the player already accepted a warning popup, so
    /// CheckBeforeFusion skips that check when it is re-entered; Start, DoFusion and a cancelled
    /// popup clear them.
    /// </summary>
    private bool _forceRareFusion = false;
    private bool _forceEvoMaterialFusion = false;

    /// <summary>
    /// Set by SaveFusionResult to the number of fuel monsters removed, then reported to the
    /// "FusionMonsters" challenge in BackToMenu.
    /// </summary>
    public int TotalSacrificedUnitsForFusion = 0;
    /// <summary>
    /// Count of FusionMaterial monsters among the last fusion's fuel, counted in SaveFusionResult
    /// and reported in BackToMenu.
    /// </summary>
    private int _fusionMaterialInFuel = 0;

    /// <summary>
    /// 0 for no luck, 1 or 2 for the two bonus tiers. DoFusion writes it through XpGainWithLuck's
    /// out parameter. DisplaySuccess uses it to index three-entry arrays, so it must stay within
    /// 0..2.
    /// </summary>
    private static int _luckLevel = 0;

    #region MonoBehaviour
    /// <summary>
    /// Clears the force flags and the sacrifice counter and empties both gauges. The gauges are
    /// dereferenced here, so they must be resolved by the time Start runs.
    /// </summary>
    override protected void Start()
    {
        base.Start();
        _forceRareFusion = false;
        _forceEvoMaterialFusion = false;
        TotalSacrificedUnitsForFusion = 0;
        UpdateFuelGrid();
        _XpGauge.Value = 0.0f;
        _CurrentXpGauge.Value = 0.0f;
    }
    #endregion MonoBehaviour

    #region IMenu
    /// <summary>
    /// The _XpGauge null check makes this block one-time, so repeated calls do not instantiate a
    /// second fuel grid.
    /// </summary>
    protected override void ResolveComponents()
    {
        base.ResolveComponents();

        if (_XpGauge == null)
        {
            _XpGauge = Utils.FindComponent<ProgressBar>(_TargetZone.gameObject, "XPBar/Gauge");
            _CurrentXpGauge = Utils.FindComponent<ProgressBar>(_TargetZone.gameObject, "XPBar/CurrentGauge");

            _result = new ResultZone();

            _fuelGrid = Utils.InstantiatePrefab("MonsterGrid", _fuelGridSlot.transform, Vector3.zero).GetComponent<MonsterGrid>();          
            // The grid has five slots, matching the fixed 0..4 loops over _monsters and the fuel
            // grid throughout this class.
            _fuelGrid.InitializeGrid(1, 5);
            _fuelGrid.transform.localScale = new Vector3(0.9f, 0.9f, 1f);
        }
    }

    override public void OnDisplayed()
    {
        base.OnDisplayed();
        // During the fusion tutorial rail, the tutorial is given the inventory, target and fuel
        // grids so it can drive them.
        if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
        {
            TutorialManager.Instance.OnArrivedInFusionMenu(_inventoryBox, _targetMonsterGrid, _fuelGrid);
        }
    }
    #endregion IMenu
    #region FusionMenuScript

    /// <summary>
    /// Handles three cases. A ticked card is toggled back out of whichever grid holds it. With no
    /// target set, the card becomes the target after material types and fully maxed monsters are
    /// rejected. With a target set, the card goes into the first free fuel slot unless it is in a
    /// team or in PvP.
    /// </summary>
    protected override void InventoryClicked(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        if (senderCard == null || gridSource == null) return;

        if (senderCard.Ticked) // If the card is already ticked, then it is a toggle, unselect card
        {
            // Check in which grid it is to "untick" the correct card
            if (_targetMonsterGrid.Contains(senderCard.PlayerMonster)) // if it is in TargetGrid
            {
                // The target grid holds its copy at index 0, so that copy is passed instead of the
                // inventory card; this lets TargetClickedEvent animate the copy back to the
                // inventory card. A ticked card found in neither grid falls through and nothing
                // happens.
                TargetClickedEvent(_targetMonsterGrid.GetCard(0), _targetMonsterGrid);
                return;
            }

            if (_fuelGrid.Contains(senderCard.PlayerMonster)) // if it is in FuelGrid
            {
                // The fuel grid holds a separate card instance, so it is found by the monster's
                // index rather than by senderCard.
                FuelGridClicked(_fuelGrid.GetCard(_fuelGrid.IndexOf(senderCard.PlayerMonster)), _fuelGrid);
                return;
            }
        }
        else if (_target == null) // if it isn't ticked and no target has been selected
        {
            // May be null for a monster without an ability; it is used only in the max check
            // below.
            AbilityDefinition newAbility = AbilityDefinitionsManager.Instance.GetAbility(senderCard.PlayerMonster.Definition.Ability);
            if (senderCard.Monsterdef.Type == MonsterType.EvoMaterial)
            {
                PopUpManager.Instance.ShowMessage("fusionmenu_evomaterialfuse_title", "fusionmenu_evomaterialfuse_body", "ok_button",
                    -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                return;
            }
            if (senderCard.Monsterdef.Type == MonsterType.FusionMaterial)
            {
                PopUpManager.Instance.ShowMessage("fusionmenu_fusionmaterialfuse_title", "fusionmenu_fusionmaterialfuse_body", "ok_button",
                         -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                    return;
            }
            if (senderCard.Monsterdef.Type == MonsterType.SellMaterial)
            {
                PopUpManager.Instance.ShowMessage("fusionmenu_sellmaterialfuse_title", "fusionmenu_sellmaterialfuse_body", "ok_button",
                         -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                return;
            }
            // A monster at LvlMax is refused only if it also cannot gain ability levels, meaning
            // it has no ability or is already at maxLevel. For example, a monster at LvlMax with
            // ability 2 of 5 is still accepted, and fusing can then only raise its ability.
            if(senderCard.PlayerMonster.Level == senderCard.PlayerMonster.Definition.LvlMax)
            {
                if (newAbility == null || senderCard.PlayerMonster.AbilityLevel == newAbility.maxLevel)
                {
                    PopUpManager.Instance.ShowMessage("fusionmenu_lvlmaxreached_title", "fusionmenu_lvlmaxreached_body", "ok_button",
                                -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                    return;
                }
            }

            // We create a copy of the card, without StatPanel
            MenuMonsterCardScript target = MenuMonsterCardScript.Instantiate(senderCard.PlayerMonster, false);

            // _target keeps the real PlayerMonster, while the grid shows a separate card copy. The
            // field is set before the updates below because UpdateTicks and UpdateXp read it.
            _target = senderCard.PlayerMonster;
            _targetMonsterGrid.SetCard(0, target);

            UpdateFuelGrid();
            AnimateCards(senderCard, target);
            UpdateTicks();
            UpdateDisplay();
            UpdateXp();
        }

        else//the card isn't ticked and a target we select another food.
        {
            // Looks for the first empty slot among 0..4. The team and PvP checks run only once a
            // free slot exists, so with all five slots full the "fuel full" popup shows even for a
            // team monster.
            int i = 0;
            while (i < 5)
            {
                if (_fuelGrid.GetCard(i) == null) //we find a slot loking for a holder's fuel
                {
                    if (senderCard.InTeam == MonsterFusability.InTeam)
                    {
                        // During the tutorial rail, team and PvP monsters are ignored silently,
                        // without a popup.
                        if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail)) return;

                        PopUpManager.Instance.ShowMessage("evomenu_inteampopup_title", "evomenu_inteampopup_body", "ok_button",
                            -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                        return;
                    }
                    else if (senderCard.InTeam == MonsterFusability.InPvp)
                    {
                        if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail)) return;

                        PopUpManager.Instance.ShowMessage("evomenu_inpvppopup_title", "evomenu_inpvppopup_body", "ok_button",
                            -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                        return;
                    }
                    else
                    {
                        MenuMonsterCardScript target = MenuMonsterCardScript.Instantiate(senderCard.PlayerMonster, false);

                        // _monsters is indexed the same way as the fuel grid slots;
                        // FuelGridClicked clears both at the same index to keep them in step.
                        _monsters[i] = senderCard.PlayerMonster;
                        _fuelGrid.SetCard(i, target);

                        AnimateCards(senderCard, target);
                        UpdateTicks();
                        UpdateDisplay();
                        UpdateXp();
                        return;
                    }
                }
                i++;
            }

            // Reached only when all five fuel slots are occupied.
            PopUpManager.Instance.ShowMessage("fusionmenu_fuel_full_title", "fusionmenu_fuel_full_body", "ok_button",
                -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
        }
    }
    
    /// <summary>
    /// Rebuilds every inventory slot's state from scratch: the glow is cleared first, then each
    /// card is ticked as target or fuel. While a target is set, FusionMaterial cards glow.
    /// </summary>
    protected override void UpdateTicks()
    {
        for (int i = 0; i < _inventoryBox.Grid.Length; i++)
        {
            MenuMonsterCardScript card = _inventoryBox.Grid.GetCard(i);
            DropSlot slot = _inventoryBox.Grid.GetSlot(i);

            if (slot != null)
                slot.DisableGlow();

            if (card != null)
            {
                card.SetTicked(_target == card.PlayerMonster , _fuelGrid.Contains(card.PlayerMonster));

                if (slot != null && Target != null && card.Monsterdef.Type == MonsterType.FusionMaterial)
                    slot.EnableGlow();
            }
        }
    }

    /// <summary>
    /// Returns a fuel card to the inventory, then clears the grid slot and the matching _monsters
    /// entry at the same index so the XP and cost previews drop that monster.
    /// </summary>
    protected override void FuelGridClicked(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        int senderCardIndex = _fuelGrid.IndexOf(senderCard.PlayerMonster);

        AnimateCards(senderCard, _inventoryBox.Grid.GetCard(senderCard.PlayerMonster), false);
       
        _fuelGrid.SetCard(senderCardIndex, null);
        _monsters[senderCardIndex] = null;

        UpdateXp();
        UpdateTicks();
        UpdateDisplay();
    }

    /// <summary>
    /// Clears the target slot and _target before the refresh, so UpdateXp takes its no-target
    /// branch and both gauges tween to 0.
    /// </summary>
    protected override void TargetClickedEvent(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        AnimateCards(senderCard, _inventoryBox.Grid.GetCard(senderCard.PlayerMonster), false);
        _targetMonsterGrid.SetCard(0, null);

        _target = null;
        UpdateFuelGrid();
        UpdateTicks();
        UpdateXp();
        UpdateDisplay();
    }

    /// <summary>
    /// Refreshes the preview text and both gauges. Running gauge tweens are killed first so quick
    /// successive clicks do not leave several tweens fighting over Value.
    /// </summary>
    private void UpdateXp()
    {
        Utils.KillAllTweens(_XpGauge);
        Utils.KillAllTweens(_CurrentXpGauge);
        // The preview sum has no luck bonus, so the real gain in DoFusion can be higher than
        // shown.
        int xpGain = XpGain();//we get the total amount of xp earned by the fusion of the monster of the fuel grid.
        int levels;
        float newValue;
        float newCurrentValue;

        // XpGain returns 0 without a target, so Target is never null when the final else branch
        // runs.
        if (Target != null && Target.Level == Target.Definition.LvlMax)
        {
            XPBonusText.text = LocalizationManager.Instance.Localize("fusionmenu_lvl_max");
            
        }
        else if (xpGain == 0)
        {
            XPBonusText.text = LocalizationManager.Instance.Localize("fusionmenu_xp");
        }
        else//we display the xp earned to level up the monster of the fusion
        {
            //what is the new level of the monster target.
            levels = Target.Definition.LevelForXP(Target.Xp + xpGain) - Target.Level;    
            XPBonusText.text = LocalizationManager.Instance.Localize("$fusionmenu_xp +" + xpGain);
            // The level suffix is added only once the tutorial is complete. For example, at Level
            // 10 with a projected total XP reaching level 13, levels is 3 and "+3" is shown, or
            // "max" if 13 reaches LvlMax.
            if(TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
            {
                if (levels + Target.Level >= Target.Definition.LvlMax)
                {
                    XPBonusText.text += " <color=red>(" + LocalizationManager.Instance.Localize("monstercard_stats_lvl") + " max)</color>";
                }
                else if (levels > 0)
                {
                    XPBonusText.text += " <color=green>(" + LocalizationManager.Instance.Localize("monstercard_stats_lvl") + " +" + levels + ")</color>";
                }
                // The label's text just grew, so its best-fit size is recomputed.
                XPBonusText.GetComponent<BestFitStaticFont>().UpdateSize();
            }
            
        }

        if (Target != null)
        {
            if (Target.Level != Target.Definition.LvlMax)
            {
                // newValue is the ratio within the level at the projected XP, and newCurrentValue
                // is the ratio at the current XP, so the two gauges show the gain as the gap
                // between them.
                int xp = Target.Xp + xpGain;
                newValue = Target.GetXpRatioInLevel(xp, -1);
                newCurrentValue = Target.GetXpRatioInLevel(-1);
                // ChangeXpBarColor runs when the projected-gauge tween completes and picks the
                // sprite from this flag.
                _fullXp = newValue == 1;
                DOTween.To(() => _XpGauge.Value, (float val) => _XpGauge.Value = val, newValue, 0.2f)
                    .OnComplete(ChangeXpBarColor);
                DOTween.To(() => _CurrentXpGauge.Value, (float val) => _CurrentXpGauge.Value = val, newCurrentValue, 0.2f);
            }
            else
            {
                // At LvlMax both gauges tween to 0.9999 and _fullXp is not touched, so the sprite
                // chosen on completion follows the last non-max preview.
                DOTween.To(() => _XpGauge.Value, (float val) => _XpGauge.Value = val, 0.9999f, 0.2f)
                    .OnComplete(ChangeXpBarColor);
                DOTween.To(() => _CurrentXpGauge.Value, (float val) => _CurrentXpGauge.Value = val, 0.9999f, 0.2f);
            }
        }
        else
        {
            // With no target the gauges simply empty, and no sprite change is scheduled.
            DOTween.To(() => _XpGauge.Value, (float val) => _XpGauge.Value = val, 0, 0.2f);
            DOTween.To(() => _CurrentXpGauge.Value, (float val) => _CurrentXpGauge.Value = val, 0, 0.2f);
        }
    }

    /// <summary>
    /// Sprite names are compared so the Image is reassigned only when the sprite actually changes.
    /// </summary>
    public void ChangeXpBarColor()
    {
        Image image = _XpGauge.gameObject.GetComponent<Image>();
        if (_fullXp == true && image.sprite.name != _fullBar.name)
            _XpGauge.gameObject.GetComponent<Image>().sprite = _fullBar;
        else if (_fullXp == false && image.sprite.name != _notFullBar.name)
            _XpGauge.gameObject.GetComponent<Image>().sprite = _notFullBar;
    }

    public override int FusionCost()
    {
        return FusionCostForTarget(Target, FoodCount);
    }
	/// <summary>
	/// The cost is costPerRarity times the target's level times the fuel count, and it is 0 with no
	/// target or no fuel. For example, with the default 1000, target level 12 and 3 fuel monsters,
	/// the cost is 1000 * 12 * 3 = 36000.
	/// </summary>
	public static int FusionCostForTarget(PlayerMonster target, int foodCount = 5)
	{
		int valueToPay = 0;
		if (target == null || foodCount == 0)
			return 0;
		
		int costPerRarity = 1000; //1 comu monsters full lvl
		if (GlobalGameConfigManager.Instance.GameConfig.FusionCostPerRarity != null)
		{
			// When the config has a per-rarity list, the target's rarity name is looked up in it
			// and the result is truncated to int, replacing the default.
			costPerRarity = (int)IndexedFloatPair<string>.GetValueForIndex(GlobalGameConfigManager.Instance.GameConfig.FusionCostPerRarity, target.Definition.Rarity.ToString());        
		}
		valueToPay = target.Level;
		
		return costPerRarity * valueToPay * foodCount;
	}

    /// <summary>
    /// Sums FuseBonus over the five fuel slots, then rolls once: a roll below probaUp gives luck 1,
    /// a roll below probaUp + probaSuperUp gives luck 2, anything else gives no bonus. For example,
    /// with 0.1 and 0.05, a roll of 0.12 gives luck 2 and FusionSuccessBonus[1]. This private
    /// method is called only from DoFusion, after Fusion has confirmed a target.
    /// </summary>
    private int XpGainWithLuck(out int luckLevel)
    {
        int xpGain = 0;
        int i;
        for(i = 0; i < 5; i++)
        {
            if(Monsters[i] != null)
            {
                xpGain += FuseBonus(Monsters[i]);
            }
        }
        luckLevel = 0;
        float probaUp = GlobalGameConfigManager.Instance.GameConfig.FusionSuccessProbas[0];
        float probaSuperUp = GlobalGameConfigManager.Instance.GameConfig.FusionSuccessProbas[1];

        float luckTest = UnityEngine.Random.value;
        float xpBonusMultiplier = 1.0f;
        if (luckTest < probaUp)
        {
            luckLevel = 1;
            xpBonusMultiplier = GlobalGameConfigManager.Instance.GameConfig.FusionSuccessBonus[0];
        }
        else if(luckTest < (probaUp + probaSuperUp))
        {
            luckLevel = 2;
            xpBonusMultiplier = GlobalGameConfigManager.Instance.GameConfig.FusionSuccessBonus[1];
        }

        // The product is truncated to int, so fractional XP from the multiplier is dropped.
        xpGain = (int)(xpBonusMultiplier * xpGain);
        return xpGain;
    }

    /// <summary>
    /// The same sum as XpGainWithLuck, without the roll, for the preview. The Target guard is
    /// needed because FuseBonus dereferences Target.
    /// </summary>
    private int XpGain()
    {
        if (Target == null)
            return 0;
        int xpGain = 0;
        for (int i = 0; i < 5; i++)
        {
            if (Monsters[i] != null)
            {
                xpGain += FuseBonus(Monsters[i]);
            }
        }
        return xpGain;
    }

    /// <summary>
    /// Starts from the target's current ability level. Each fuel monster with the same ability gets
    /// one random roll against its AbilityTransmissionRatio, and each success adds 1. For example,
    /// current 2 and max 5 with three matching fuels at ratio 0.5, two of which succeed, gives 4.
    /// The result is capped at maxLevel, and the method returns 0 when the target has no ability.
    /// </summary>
    private int GetNewAbilityLvl()
    {
        AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(Target.Definition.Ability);

        int lvl = 0;
        if (ability == null)
            return lvl;

        lvl = Target.AbilityLevel;
        for (int i = 0; i < 5; i++) {
            if (Monsters[i] != null
                && Monsters[i].Definition.Ability == Target.Definition.Ability
                && UnityEngine.Random.Range(0f, 1f) <= Monsters[i].Definition.AbilityTransmissionRatio)
                lvl += 1;
        }

        lvl = Math.Min(lvl, ability.maxLevel);
        return lvl;
    }

    /// <summary>
    /// Computes (base + selfRatio * fuel XP) * relationMultiplier * starBonus, truncated to int.
    /// For example, base 100, ratio 0.1, fuel XP 500, same-element bonus 1.5 and star bonus 1.2
    /// give (100 + 50) * 1.5 * 1.2 = 270.
    /// </summary>
    private int FuseBonus(PlayerMonster m)
    {
        MonsterDefinition monsterDef = m.Definition;
        string rarityString = monsterDef.Rarity.ToString();
        float xpBoost;
        // A positive per-monster override replaces the per-rarity config value; a value of 0 or
        // below falls back to the config.
        if (monsterDef.XPGainOverride > 0)
        {
            xpBoost = monsterDef.XPGainOverride;
        } else {
            xpBoost = IndexedFloatPair<string>.GetValueForIndex(GlobalGameConfigManager.Instance.GameConfig.FusionRarityBonus, rarityString);
        }

        float xpGainMultiplier = 1f;

        float xpSelfGainRatio;
        if (monsterDef.XPGainRatioOverride > 0.0f)
        {
            xpSelfGainRatio = monsterDef.XPGainRatioOverride;
        } else {
            xpSelfGainRatio = IndexedFloatPair<string>.GetValueForIndex(GlobalGameConfigManager.Instance.GameConfig.FusionRarityXPGainRatio, rarityString);
        }
        
        // A matching MonsterId takes precedence over a matching element, so the two bonuses never
        // stack; otherwise the multiplier stays 1.
        if (m.MonsterId == Target.MonsterId) {
            xpGainMultiplier = GlobalGameConfigManager.Instance.GameConfig.FusionSameMonsterBonus;
        }
        else if (monsterDef.Element == Target.Definition.Element) {
            xpGainMultiplier = GlobalGameConfigManager.Instance.GameConfig.FusionSameElementBonus;
        }

        float xpStarBonus = IndexedFloatPair<int>.GetValueForIndex(GlobalGameConfigManager.Instance.GameConfig.FusionStarBonus, m.Stars);

        return (int)((xpBoost + (xpSelfGainRatio * m.Xp)) * xpGainMultiplier * xpStarBonus);
    }

    /// <summary>
    /// Validates in order: a target exists, at least one fuel is present, and the player has enough
    /// gold. After the tutorial the warning checks run; during the tutorial DoFusion is called
    /// directly. Without enough gold a mini shop opens, and validating it re-enters Fusion, which
    /// checks the gold again.
    /// </summary>
    protected override void Fusion()
    {
        if (Target == null)
        {
            PopUpManager.Instance.ShowMessage("fusionmenu_notargetpopup_title", "fusionmenu_notargetpopup_body", "ok_button",
                                          -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
        }
        else if (FoodCount == 0)
        {
            PopUpManager.Instance.ShowMessage("fusionmenu_nofoodpopup_title", "fusionmenu_nofoodpopup_body", "ok_button",
                                          -1.0f, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
        }
        else if (OfferManager.Instance.HasValuable(new Valuable(ValuableType.Gold, FusionCost(), null)))
        {
            if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
            {
                CheckBeforeFusion();
            }
            else
            {
                DoFusion();
            }
        }
        else
        {
            MiniShopPopUp popup = PopUpManager.Instance.ShowMiniShop("fusionmenu_notenoughcashpopup_title", "fusionmenu_notenoughcashpopup_body",
                                                                    "GoldMiniShop", "NotEnoughSCFusion",
                                                                    PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
            popup.PopUpValidated += NotEnoughGoldPopUpValidated;
        }
    }

    /// <summary>
    /// Both checks must pass. Each failing check shows a question popup and returns false, and the
    /// &amp;&amp; stops at the first failure, so only one popup shows at a time. For example, fuel
    /// holding both a rare monster and an evo material shows the rare popup; OK sets
    /// _forceRareFusion and re-enters here, which shows the evo popup, and a second OK runs
    /// DoFusion.
    /// </summary>
    private void CheckBeforeFusion()
    {
        if ((_forceRareFusion || CheckForRareFusion()) && (_forceEvoMaterialFusion || CheckForEvoMaterialFusion()))
        {
            DoFusion();
        }
    }

    /// <summary>
    /// Used as the cancel callback of both popups, so cancelling either one clears both flags and
    /// the next attempt asks again.
    /// </summary>
    private void ResetForceVariables(object sender = null)
    {
        _forceRareFusion = false;
        _forceEvoMaterialFusion = false;
    }

    private void ForceRareFusion(object sender)
    {
        _forceRareFusion = true;
        CheckBeforeFusion();
    }

    /// <summary>
    /// Any fuel of rarity rare or above that is not a FusionMaterial triggers the warning; it stops
    /// at the first match, so only one popup shows.
    /// </summary>
    private bool CheckForRareFusion()
    {
        for(int i = 0; i < 5; i++)
        {
            MenuMonsterCardScript card = _fuelGrid.GetCard(i);
            if(card != null && card.Monsterdef.Rarity >= MonsterRarity.rare && card.Monsterdef.Type != MonsterType.FusionMaterial)
            {
                PopUpManager.Instance.ShowQuestionPopUp("fusionmenu_rarewarning_title", "fusionmenu_rarewarning_body", "ok_button", "cancel_button",
                    ForceRareFusion, ResetForceVariables, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                return false;
            }
        }
        return true;
    }

    private void ForceEvoMaterialFusion(object sender)
    {
        _forceEvoMaterialFusion = true;
        CheckBeforeFusion();
    }

    /// <summary>
    /// Evo materials are refused only as targets in InventoryClicked, so they can still appear here
    /// as fuel.
    /// </summary>
    private bool CheckForEvoMaterialFusion()
    {
        for (int i = 0; i < 5; i++)
        {
            MenuMonsterCardScript card = _fuelGrid.GetCard(i);
            if (card != null && card.Monsterdef.Type == MonsterType.EvoMaterial)
            {
                PopUpManager.Instance.ShowQuestionPopUp("fusionmenu_evomaterialwarning_title", "fusionmenu_evomaterialwarning_body", "ok_button", "cancel_button",
                    ForceEvoMaterialFusion, ResetForceVariables, PopUpManager.EPopUpAnimation.ScaleUp, 0.0f);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The order matters here. The cost is charged while Target and FoodCount still describe this
    /// fusion. XP and ability are computed before SaveFusionResult writes them and removes the fuel
    /// from player data. ResultZone receives a copy holding the pre-fusion values so it can animate
    /// from the old state.
    /// </summary>
    private void DoFusion()
    {
        // Clears the accepted warnings so the next fusion asks again.
        ResetForceVariables();
        SoundManager.instance.FadeMusicVolumeControl(0.3f, 2.0f);
        FrameRateController.Instance.Mode = FrameRateMode.Fixed;
        FrameRateController.Instance.SetHighTarget();

        AnalyticsManager.Instance.TrackDesign("Fusion", 
            new string[] { 
                "target", Target.MonsterId,
                "foodCount", FoodCount.ToString()
            });
        for (int i = 0; i < 5; i++)
        {
            MenuMonsterCardScript card = _fuelGrid.GetCard(i);
            if (card != null)
                AnalyticsManager.Instance.TrackDesign("XPFuseMonster", new string[] { "id", card.PlayerMonster.MonsterId, "lvl", card.PlayerMonster.Level.ToString(), "abilityLvl", card.PlayerMonster.AbilityLevel.ToString() });
        }

        ProgressionManager.Instance.SpendCoins(FusionCost(), "Fusion");
        // FusionCost is called again with the same inputs, so the tracked amount matches the
        // amount spent.
        AnalyticsManager.Instance.TrackResource(TransactionType.Debit, "Gold", FusionCost(), "XpFusion", "MonstersX" + FoodCount);
        //we calculate the total xp to add to the xp of the Monster target.
        int xpGain = XpGainWithLuck(out _luckLevel);
        ProgressionManager.Instance.PlayerProgression.TotalFuseXP += xpGain;
        _monsterXp = Target.Xp + xpGain;
        _monsterAbilityLvl = GetNewAbilityLvl();

        // The XP gain beyond XpMax is dropped from the stored result, but TotalFuseXP above
        // already counted the full gain.
        if (_monsterXp > Target.Definition.XpMax) {
            _monsterXp = Target.Definition.XpMax;
        }

        _result.ResolveGameObjects(_resultZone.gameObject);
        _result.InitFusionMenu();
        _result._monsterGameObject.SetActive(false);

        // Unsubscribing before subscribing keeps a single handler across repeated fusions; the
        // handler also unsubscribes itself after it first runs.
        _result._monsterImage.OnTextureLoaded -= MonsterTextureLoaded;
        _result._monsterImage.OnTextureLoaded += MonsterTextureLoaded;

        // A fresh monster built from the target's fields, so the stored monster can change in
        // SaveFusionResult without disturbing the animation's starting values.
        PlayerMonster monsterTmp = new PlayerMonster();
        monsterTmp.MonsterId = _target.MonsterId;
        monsterTmp.Xp = _target.Xp;
        monsterTmp.Id = _target.Id;
        monsterTmp.AbilityLevel = _target.AbilityLevel;
        monsterTmp.StarGrowth = _target.StarGrowth;
        monsterTmp.Stars = _target.Stars;
        // Xp is set to the unclamped post-fusion value only to read Level at that XP, and then
        // restored. For example, going from below LvlMax to LvlMax or above makes _reachedLvlMax
        // true.
        bool lvlMaxBeforeFusion = monsterTmp.Level >= monsterTmp.Definition.LvlMax;
        monsterTmp.Xp = _target.Xp + xpGain;
        bool lvlMaxAfterFusion = monsterTmp.Level >= monsterTmp.Definition.LvlMax;
        monsterTmp.Xp = _target.Xp;
        _reachedLvlMax = !lvlMaxBeforeFusion && lvlMaxAfterFusion;
        AbilityDefinition abilityDef = AbilityDefinitionsManager.Instance.GetAbility(monsterTmp.Definition.Ability);
        _reachedAbilityMax = false;
        if (abilityDef != null) {
            // True only when the ability was below maxLevel before and the rolled level is at
            // maxLevel or above.
            _reachedAbilityMax = monsterTmp.AbilityLevel < abilityDef.maxLevel && !(_monsterAbilityLvl < abilityDef.maxLevel);
        }
        
        _result.SetMonster(monsterTmp);
        // quitFusion in ResultZone calls this when the player leaves the result screen.
        _result.ResultPanelQuitAction = BackToMenu;
        SaveFusionResult();
        // Blocks input on the fusion zone while the result sequence plays.
        Utils.SetInputEventsEnables(_fusionZone.gameObject, false);
        // Set only once a fusion really starts; BackToMenu clears it.
        _isInAnimationZone = true;
    }

    /// <summary>
    /// After the mini shop is validated, Fusion runs again, so the gold check is repeated.
    /// </summary>
    private void NotEnoughGoldPopUpValidated(object obj)
    {
        Fusion();
    }

    /// <summary>
    /// Writes the XP and ability level computed in DoFusion onto the monster in player data, looked
    /// up by Id. It then removes each fuel monster from player data, counts the sacrifices and
    /// FusionMaterial units, and advances per-monster challenges. The progression is written to
    /// disk only after the tutorial.
    /// </summary>
    protected void SaveFusionResult()
    {
        //we update the target target with the xp gained
        PlayerMonster m = ProgressionManager.Instance.PlayerData.GetMonsterById(Target.Id);
        m.Xp = _monsterXp;
        m.AbilityLevel = _monsterAbilityLvl;

        //we delete food from the inventory
        int numSacrifies = 0;
        _fusionMaterialInFuel = 0;
        for(int i = 0; i < 5; i++)
        {
            if(_monsters[i] != null)
            {
                if (_monsters[i].Definition.Type == MonsterType.FusionMaterial)
                    _fusionMaterialInFuel++;
                numSacrifies++;
                ProgressionManager.Instance.PlayerData.RemoveMonster(_monsters[i]);

                if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
                {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("FuseMonster_" + _monsters[i].MonsterId, 1, false, true);
                }
            }
        }
        TotalSacrificedUnitsForFusion = numSacrifies;

        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            ProgressionManager.Instance.SaveProgressionToDisk(false);
        }
    }

    /// <summary>
    /// Restores the menu after the result screen. The base Initialize receives _reachedLvlMax, and
    /// ticks and XP previews are refreshed. Challenges are updated with the counts from
    /// SaveFusionResult, the tutorial is finished when on the rail, and _isInAnimationZone is
    /// cleared last.
    /// </summary>
    protected void BackToMenu()
    {
        _bg.DOColor(new Color(0.5f, 0.5f, 0.5f), 0.4f);
        _fusionZone.gameObject.SetActive(true);
        PoolManager.Instance.ReleaseAll("PoppingText");

        Initialize(false, _reachedLvlMax);
        UpdateTicks();
        UpdateXp();

        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("FusionMonsters", TotalSacrificedUnitsForFusion, false, false);

        if (_fusionMaterialInFuel > 0)
        {
            if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
                ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("FusionMonsterDaruma", _fusionMaterialInFuel, false, false);
        }

        _fusionZone.gameObject.SetActive(false);

        if (TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail))
        {
            AnalyticsManager.Instance.LogAdjust("TutorialComplete");
            AnalyticsManager.Instance.TrackDesign("TutorialComplete");
            TutorialManager.Instance.BackToFusionMenu();
        }

        SwapToMenu();
        if (UIComponentManager.Instance.AddFading != null)
        {
            // Turns the success banner off until ResultZone.InitFusionMenu turns it back on at the
            // next fusion.
            ResultZone.AllowDisplaySucces = false;
            UIComponentManager.Instance.AddFading.StopAndReset();
        }

        _isInAnimationZone = false;
    }

    protected override void UpdateResult(GameObject obj)
    {
        base.UpdateResult(obj);

        // AnimCards returns a duration, which is used as the delay before the result panel slides
        // in.
        float time = _result.AnimCards(Monsters);
        _result.ShowResultPanel(_monsterXp, _monsterAbilityLvl, time);
    }

    /// <summary>
    /// Completes any running tween on the background and destroys the result monster, if the result
    /// zone was ever created.
    /// </summary>
    private void OnDestroy()
    {
        DOTween.Complete(_bg);
        if (_result != null)
        {
            _result.DestroyMonster();
        }
    }

    /// <summary>
    /// Runs when the result monster's texture loads. The monster center is placed at the image's
    /// center Y and the shine is moved onto it, then the view switches to the result. It
    /// unsubscribes itself so a later load does not repeat this.
    /// </summary>
    protected void MonsterTextureLoaded(object sender, EventArgs e)
    {
        Vector3 monsterCenter = new Vector3(0f, _result._monsterImage.MonsterCenterY, 0f);
        _result._monsterCenter.transform.localPosition = monsterCenter;
        _result._shine.transform.position = _result._monsterCenter.transform.position;
        SwapToResult();
        _result.ShowMonster();
        _result._monsterImage.OnTextureLoaded -= MonsterTextureLoaded;
    }
    #endregion FusionMenuScript

    /// <summary>
    /// Also kills tweens on the result XP bar, the result zone, this script and each fusion card.
    /// _result is dereferenced, so ResolveComponents must have run.
    /// </summary>
    protected override void KillTweens()
    {
        base.KillTweens();
        Utils.KillAllTweens(_result._xpBar);
        Utils.KillAllTweens(_result);
        Utils.KillAllTweens(this);
        for (int i = 0; i < _result._fusionCards.Count; i++)
            Utils.KillAllTweens(_result._fusionCards[i]);
    }

    protected override void UpdateMenu(GameObject obj)
    {
        base.UpdateMenu(obj);
		// Destroys the result monster object when switching back to the menu.
		Destroy (this._result._monsterGameObject);
    }

    /// <summary>
    /// The result screen shown after a fusion: a panel with the card, level, HP, attack and ability
    /// texts, an XP bar, and a success banner. Level-up steps run on tweens tagged "Phase2", and
    /// ability and banner steps on "Phase3". The big button first skips the animation and later
    /// confirms and leaves.
    /// </summary>
    public class ResultZone : FusionMenuScript.ResultZone
    {
        private GameObject _panel;
        protected MenuMonsterCardScript _card;
        private UnityEngine.Events.UnityAction _quitAction;

        public ProgressBar _xpBar;
        private Text _level;
        private Text _hp;
        private Text _attack;
        private Text _abilityLvl;
        private LocalizedTextField _monsterName;
        private Sequence _fxText;
        private Sequence _fxAbilityText;
        private LocalizedTextField _success;

        /// <summary>
        /// Static switch for the success banner: the outer BackToMenu sets it false, and
        /// InitFusionMenu sets it true again.
        /// </summary>
        public static bool AllowDisplaySucces = true;
                
        /// <summary>
        /// Set in ResultPanelShown to the new XP minus the monster's XP.
        /// </summary>
        protected int _xpGain;
        /// <summary>
        /// Set when any level or ability-up effect ran; DisplaySuccess uses it together with
        /// _isSkipped to pick the delay of the luck popup.
        /// </summary>
        private bool _levelUpDisplayed = false;

        /// <summary>
        /// The _panel null check makes the lookup one-time, so the card is instantiated once and
        /// kept in CardSlot at its original size.
        /// </summary>
        public override void ResolveGameObjects(GameObject resultGO)
        {
            base.ResolveGameObjects(resultGO);

            if (_panel == null)
            {
                _panel = resultGO.transform.FindChild("ResultPanel").gameObject;
                
                Transform cardSlot = resultGO.transform.FindChild("ResultPanel/CardSlot");

                _card = MenuMonsterCardScript.Instantiate(null, true);
                
                Utils.KeepSizeButChangeParent(_card.transform, cardSlot, Vector3.zero);

                _xpBar = Utils.FindComponent<ProgressBar>(resultGO, "ResultPanel/XPBar/Gauge");
                _xpBar.Value = 0.0f;

                _level = Utils.FindComponent<Text>(resultGO, "ResultPanel/Level");
                _hp = Utils.FindComponent<Text>(resultGO, "ResultPanel/HP");
                _attack = Utils.FindComponent<Text>(resultGO, "ResultPanel/Attack");
                _abilityLvl = Utils.FindComponent<Text>(resultGO, "ResultPanel/AbilityLvl");
                _success = Utils.FindComponent<LocalizedTextField>(resultGO, "Success");
                _monsterName = Utils.FindComponent<LocalizedTextField>(resultGO, "ResultPanel/MonsterName");
            }
        }

        /// <summary>
        /// When max level was just reached after the tutorial, shows the "MaxLevelReached" dialog
        /// once and leaves after it closes; in every other case it leaves at once.
        /// </summary>
        private void OnOkClicked()
        {
            if (_reachedLvlMax)
            {
                if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) && !TutorialManager.Instance.IsFirstTimeTutoPlayed("MaxLevelReached"))
                {
                    TutorialManager.Instance.SetFirstTimeTutorial("MaxLevelReached", true);
                    PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("MaxLevelReached"), afterDialog);
                }
                else
                {
                    quitFusion();
                }
            }
            else
            {
                quitFusion();
            }
        }
        
		private void afterDialog(object sender, EventArgs args)
		{
            quitFusion();
        }


		/// <summary>
		/// Hides the monster, fast-forwards, completes the phase tweens, and then hands control
		/// back to the outer menu through the quit action, which DoFusion sets to BackToMenu.
		/// </summary>
		private void quitFusion()
		{
            HideMonster();
            SkipFusion();
            CleanZone();
            if (_quitAction != null)
            {
                _quitAction();
            }
        }

        /// <summary>
        /// Write-only; quitFusion invokes the stored action only if it is set.
        /// </summary>
        public UnityEngine.Events.UnityAction ResultPanelQuitAction
        {
            set
            {
                _quitAction = value;
            }
        }

        /// <summary>
        /// Resets the skip state and re-enables the banner before the base init, then hides the
        /// panel and the success label until the animation reveals them.
        /// </summary>
        public override void InitFusionMenu()
        {
            _isSkipped = false;
            AllowDisplaySucces = true;
            base.InitFusionMenu();
            _panel.SetActive(false);
            _success.gameObject.SetActive(false);
        }

        /// <summary>
        /// Besides the base skip, jumps each tween on the panel to the time point given by its own
        /// delay and leaves it playing.
        /// </summary>
        public override void SkipFusion()
        {
            base.SkipFusion();
            if (_panel != null)
            {
                List<Tween> tweens = DOTween.TweensByTarget(_panel.transform);
                if (tweens != null)
                {
                    for (int i = 0; i < tweens.Count; i++)
                    {
                        if (tweens[i] != null)
                            tweens[i].Goto(tweens[i].Delay(), true);
                    }
                }
            }
        }

        /// <summary>
        /// Jumps the result straight to its final state. When called from the big button, it
        /// removes the skip listener, marks the zone skipped and completes every "Phase2" tween;
        /// with _isSkipped set, level-ups fired by those completions show no pop text. The bar is
        /// then set to the final ratio, the level jumps once from old to new, the ability text
        /// updates now and animates after 0.2 s, and LevelUpEnd runs.
        /// </summary>
        public void SkipLevels(PlayerMonster monster, 
            float finalRatio, int newLevel, int newAbilityLvl, bool isCalledByEvent = false)
        {
            if (isCalledByEvent)
            {
                _bigButton.onClick.RemoveAllListeners();
                _isSkipped = true;
                DOTween.Kill("Phase2", true);
                HideLevelUpBackground(0.0f, 0.0f);
                _shine.SetActive(false);
            }

            _xpBar.Value = finalRatio;
            // Cleared after the forced completions, so it reflects only the effects started below.
            _levelUpDisplayed = false;

            if (newLevel > monster.Level)
            {
                UpdateMonsterLevel(monster, monster.Level, newLevel, false, true);
            }

            AbilityDefinition skill = AbilityDefinitionsManager.Instance.GetAbility(monster.Definition.Ability);
            if (skill != null)
            {
                _abilityLvl.text = FormatValue(monster.AbilityLevel, newAbilityLvl, skill.maxLevel);
                DOVirtual.DelayedCall(0.2f, () => {
                    UpdateMonsterAbilityLevel(monster.AbilityLevel, newAbilityLvl, skill.maxLevel);
                }).SetId("Phase3");
            }

            LevelUpEnd(monster);
        }

        /// <summary>
        /// Fills the panel for the pre-fusion monster, with old and new level equal so nothing
        /// shows a change yet; a monster without an ability shows the localized "card_no_skill"
        /// text.
        /// </summary>
        public override void SetMonster(PlayerMonster monster)
        {
            base.SetMonster(monster);
            _monsterName.LocalizedText = monster.Definition.MonsterID;
            _card.SetMonster(monster, false, false, MonsterFusability.Available, true);
            UpdateMonsterStatPanelLevel(monster, monster.Level, monster.Level);

            AbilityDefinition skill = AbilityDefinitionsManager.Instance.GetAbility(monster.Definition.Ability);
            if (skill != null)
            {
                int maxLevel = skill.maxLevel;
                _abilityLvl.text = FormatValue(monster.AbilityLevel, monster.AbilityLevel, maxLevel);
            }
            else
            {
                _abilityLvl.text = LocalizationManager.Instance.Localize("card_no_skill");
            }
        }

        /// <summary>
        /// Always refreshes the stats and card level and plays the bounce and bump. Pop text
        /// appears unless a tween triggered the call during a skip. When skipped, the pop is
        /// delayed 0.3 s so the bounce comes first. The power-up sound plays only for tween-driven
        /// calls that are neither skipped nor JustChangeValues.
        /// </summary>
        public void UpdateMonsterLevel(PlayerMonster monster, int oldLevel, int level, bool isCalledByTween, bool JustChangeValues = false)
        {
            _levelUpDisplayed = true;
            UpdateMonsterStatPanelLevel(monster, oldLevel, level);
            _card.LevelUp(level, true);
            _monsterImage.Bounce(1.3f, 0.7f, 0.1f, 0.6f, 0.0f, 1.0f);
            Utils.BumpAnim(_card.transform);

            if (!isCalledByTween || (isCalledByTween && !_isSkipped))
            {
                string LevelUpPopText = LocalizationManager.Instance.Localize("fusionmenu_result_poplevelup");
                if (_isSkipped)//we need to make the bouceAnim BEFORE the healthgainpopup 
                {
                    DOVirtual.DelayedCall(0.3f, () =>
                    {
                        _fxText = LootFactory.Instance.PopText(LevelUpPopText,
                        0.4f, Color.yellow,
                        _monsterCenter.transform.position, true, _cam.gameObject, 2.0f);
                        _fxText.SetId("Phase2");
                        SoundManager.instance.PlaySound("Sound/SoundFX/hp_loot");
                    }, true);
                }
                else
                {
                    _fxText = LootFactory.Instance.PopText(LevelUpPopText,
                    0.4f, Color.yellow,
                    _monsterCenter.transform.position, true, _cam.gameObject, 0.6f);
                    _fxText.SetId("Phase2");
                }
            }

            if (_isSkipped || JustChangeValues)
                return;

            if (isCalledByTween)
            {
                SoundManager.instance.PlaySound("Sound/SoundFX/fusion_power_up");
            }
		}

        /// <summary>
        /// Each text shows old, new and max values; HP and DP are evaluated at oldLevel, level and
        /// LvlMax with the monster's stars and star growth.
        /// </summary>
        public void UpdateMonsterStatPanelLevel(PlayerMonster monster, int oldLevel, int level)
        {
            _level.text = FormatValue(oldLevel, level, monster.Definition.LvlMax);
            _hp.text = FormatValue(monster.Definition.HP(oldLevel, monster.Stars, monster.StarGrowth), 
                monster.Definition.HP(level, monster.Stars, monster.StarGrowth), 
                monster.Definition.HP(monster.Definition.LvlMax, monster.Stars, monster.StarGrowth));
            _attack.text = FormatValue(monster.Definition.DP(oldLevel, monster.Stars, monster.StarGrowth), 
                monster.Definition.DP(level, monster.Stars, monster.StarGrowth), 
                monster.Definition.DP(monster.Definition.LvlMax, monster.Stars, monster.StarGrowth));
        }

        /// <summary>
        /// Does nothing unless the level rose; otherwise it bounces the monster, updates the text,
        /// and pops green text one unit above the monster center.
        /// </summary>
        public void UpdateMonsterAbilityLevel(int oldLvl, int lvl, int maxLevel)
        {
            if (oldLvl < lvl) {
                _levelUpDisplayed = true;
                _monsterImage.Bounce(1.5f, 0.5f, 0.1f, 0.8f, 0.0f, 1.0f);
                _abilityLvl.text = FormatValue(oldLvl, lvl, maxLevel);
                string popText = LocalizationManager.Instance.Localize("fusionmenu_result_popabilitylvlup");
                _fxAbilityText = LootFactory.Instance.PopText(popText,
                0.6f, Color.green,
                _monsterCenter.transform.position + new Vector3(0.0f, 1f, 0.0f), true, _cam.gameObject, 2.0f);
                _fxAbilityText.SetId("Phase2");
                SoundManager.instance.PlaySound("Sound/SoundFX/fusion_skill_level_up");
            }
        }

        /// <summary>
        /// Places the panel below its resting position, offset by its height divided by
        /// ReScaleFactor, then slides it back over 0.2 s after delay and calls ResultPanelShown.
        /// When skipped, it snaps back and calls ResultPanelShown at once.
        /// </summary>
        public void ShowResultPanel(int newXp, int abilityLvl, float delay = 0.0f)
        {
            _monsterImage.SpriteRenderer.color = new Color(0.0f, 0.0f, 0.0f, 1.0f);
            RectTransform rt = _panel.transform as RectTransform;
            Vector2 initAnchoredPos = rt.anchoredPosition;
            Vector2 newPosition = new Vector2(initAnchoredPos.x, -rt.rect.height / MenuManager.ReScaleFactor);

            rt.anchoredPosition = newPosition;
            _panel.SetActive(true);
            PlayerMonster tmpmonster = _monster;
            // Copied into locals so the completion lambda captures these values.
            int tmpxp = newXp; int tmpALvl = abilityLvl;

            if (_isSkipped)
            {
                rt.anchoredPosition = initAnchoredPos;
                ResultPanelShown(tmpmonster, tmpxp, tmpALvl);
            }
            else
            {
                rt.DOAnchorPos(initAnchoredPos, 0.2f).SetEase(Ease.OutQuad).SetDelay(delay).OnComplete(() => {
                    ResultPanelShown(tmpmonster, tmpxp, tmpALvl);
                }).SetId("Phase2");
            }            
        }

        /// <summary>
        /// Builds the level-up timeline. Each gained level fills the bar over 0.5 s and then resets
        /// it; a final tween goes to finalRatio, then the ability step and LevelUpEnd follow. For
        /// example, level 10 to 12 with ratio 0.4 has fills at delays 0 and 0.5 and the final tween
        /// at 1.0, so cumulatedDelay reaches 1.5; the ability call runs at 2.5, and the delay then
        /// becomes 2.5 plus whatever HideLevelUpBackground returns.
        /// </summary>
        protected void ResultPanelShown(PlayerMonster monster, int newXP, int newAbilityLvl)
        {
            float time = 0.5f;
            
            //we calculate the new level, based on the new xp value 
            int newLevel = monster.Definition.LevelForXP(newXP);

            //we calculate the xp ratio in the finallevel, based on the new xp value 
            float finalRatio = monster.GetXpRatioInLevel(newXP, newLevel);

            float cumulatedDelay = 0.0f;//we need a delay between the monsters importance (the longest lvl up animation), we call it when the tweens are initialize to animate the xpbar on the new(but not final) levels
            // The new XP comes from the outer class after luck and the XpMax clamp.
            _xpGain = newXP - monster.Xp;
            SoundManager.instance.PlaySound("Sound/SoundFX/fusion_uplifting");

            if (_isSkipped)
            {
                SkipLevels(monster, finalRatio, newLevel, newAbilityLvl);
                return;
            }

            // Until LevelUpEnd replaces it, the big button skips to the final state.
            _bigButton.onClick.AddListener(() => {
                SkipLevels(monster, finalRatio, newLevel, newAbilityLvl, true);
            });

            ShowLevelUpBackground();
            PlayerMonster monster_tmp = monster;

            //we want to matche the level ratio of the monster with the xpBar if monster is not low level
            _xpBar.Value = monster.GetXpRatioInLevel(monster.Xp, monster.Level);

            for (int i = monster.Level; i < newLevel; i++)
            {
                int index = i;//we need to hold the i value, because for will loop before the tween call his oncomplete action
                DOTween.To(() => _xpBar.Value, (float val) => _xpBar.Value = val, 1.0f, time)
                    .SetEase(Ease.Linear).SetDelay(cumulatedDelay).OnComplete(() =>
                    {
                        _xpBar.Value = 0.0f;
                        // monster_tmp.Level does not change during the loop, so each step shows
                        // the change from the starting level to index + 1.
                        UpdateMonsterLevel(monster_tmp, monster_tmp.Level, index + 1, true);
                    }).SetId("Phase2");
                cumulatedDelay += time;
            }

            //then we tween whatever we need to tween
            DOTween.To(() => _xpBar.Value, (float val) => _xpBar.Value = val, finalRatio, time)
                .SetEase(Ease.Linear).SetDelay(cumulatedDelay).SetId("Phase2");
            cumulatedDelay += time; ;

            AbilityDefinition skill = AbilityDefinitionsManager.Instance.GetAbility(monster.Definition.Ability);
            if (skill != null)
            {
                DOVirtual.DelayedCall(cumulatedDelay + 1.0f, () => {
                    UpdateMonsterAbilityLevel(monster.AbilityLevel, newAbilityLvl, skill.maxLevel);
                }).SetId("Phase2");
                cumulatedDelay += 0.4f;
            }

            cumulatedDelay += 0.6f;
			
			// HideLevelUpBackground returns its own duration, which pushes LevelUpEnd after the
			// background fade.
			cumulatedDelay += HideLevelUpBackground(cumulatedDelay, 1.0f);
			DOVirtual.DelayedCall(cumulatedDelay, () => {
                LevelUpEnd(monster);
            }).SetId("Phase2");
        }

        /// <summary>
        /// Refreshes the card from player data, which SaveFusionResult has already updated, and
        /// advances the max-level and max-ability challenges after the tutorial. It then shows the
        /// banner and swaps the big button's action from skipping to OnOkClicked.
        /// </summary>
        protected void LevelUpEnd(PlayerMonster monster)
        {
            _card.SetMonster(ProgressionManager.Instance.PlayerData.GetMonsterById(monster.Id), false, false, MonsterFusability.Available, true);

            if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
            {
                if (_reachedLvlMax)
                {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("UnitLevelUpMax", 1, false, false);
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("GainLevelMaxMonster_" + monster.MonsterId, 1, false, true);
                }
                if (_reachedAbilityMax)
                {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("GainAbilityMaxMonster_" + monster.MonsterId, 1, false, true);
                }
            }

            DisplaySuccess();
            _bigButton.onClick.RemoveAllListeners();
            _bigButton.onClick.AddListener(OnOkClicked);
        }

        /// <summary>
        /// The bonus percent is the tier multiplier times 100 minus 100; for example, 1.5 becomes
        /// "XP Bonus +50%". It indexes _luckLevel - 1, and DisplaySuccess schedules this only when
        /// _luckLevel is above 0, so the index is 0 or 1.
        /// </summary>
        private void PopLuckBonus()
        {
            if (_monsterCenter != null)
            {
                if (_isSkipped)
                {
                    SoundManager.instance.PlaySound("Sound/SoundFX/fusion_card_absorbed");
                }
                int bonusPercent = (int)(GlobalGameConfigManager.Instance.GameConfig.FusionSuccessBonus[XpFusionMenuScript._luckLevel - 1] * 100 - 100);
                string text = "XP Bonus +" + bonusPercent +"%";
                LootFactory.Instance.PopText(text, 0.6f, new Color(1, 1, 1), _monsterCenter.transform.position, true, _cam.gameObject, 3.0f);
            }
        }

        /// <summary>
        /// _luckLevel picks the sound, text and gradient colors from three-entry arrays, so it must
        /// be 0, 1 or 2. The banner starts above its resting place by its height plus 150 and drops
        /// back with a bounce over 0.5 s on "Phase3".
        /// </summary>
        public void DisplaySuccess()
        {
            if (!AllowDisplaySucces)
                return;

            Gradient gradient = _success.GetComponent<Gradient>();
            Vector3 initPosition = _success.transform.localPosition;
            Color[] vertexTopColor = { new Color(0.0f, 0.28f, 0.85f), new Color(0.027f, 0.38f, 0.07f), new Color(1.0f, 0.0f, 0.0f) };
            Color[] vertexBottomColor = { new Color(0.552f, 1.0f, 1.0f), new Color(0.294f, 0.910f, 0.45f), new Color(1.0f, 1.0f, 0) };
            string[] vertexStrings = { "low", "medium", "high" };

            SoundManager.instance.PlaySound("Sound/SoundFX/fusion_success_" + vertexStrings[XpFusionMenuScript._luckLevel]);

            if (XpFusionMenuScript._luckLevel > 0)
            {
                // Waits 2.5 s when a skip happened and a level-up effect was shown, and 0.3 s
                // otherwise.
                float Delay = (_isSkipped && _levelUpDisplayed) ? 2.5f : 0.3f;
                DOVirtual.DelayedCall(Delay, () =>
                {
                    PopLuckBonus();
                });
            }

            _success.text = LocalizationManager.Instance.Localize("fusionmenu_success_" + vertexStrings[XpFusionMenuScript._luckLevel]);
            gradient.vertex1 = vertexBottomColor[XpFusionMenuScript._luckLevel];
            gradient.vertex2 = vertexTopColor[XpFusionMenuScript._luckLevel];

            UIComponentManager.Instance.AddFading.FadeFromTo(new Color(1f,1f,1f,1f), new Color(1.0f,1.0f,0.0f,0f), 1.0f);

            _success.transform.localPosition = new Vector3(0.0f, initPosition.y + _success.rectTransform.sizeDelta.y + 150.0f, 0);
            _success.gameObject.SetActive(true);
            _success.transform.DOLocalMove(initPosition, 0.5f).SetEase(Ease.OutBounce).SetId("Phase3");
        }

        /// <summary>
        /// Killing with complete set runs each tween to its end first, so pending completion
        /// callbacks on these ids still fire.
        /// </summary>
        public void CleanZone()
        {
            DOTween.Kill("Phase1", true);
            DOTween.Kill("Phase2", true);
            DOTween.Kill("Phase3", true);
        }
    }
}

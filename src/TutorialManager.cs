/*
 * Runs the game's scripted tutorials through one shared instance. Most rails (first dungeon,
 * inbox, gacha, team building, next dungeon, fusion, evolution, star evolution, events, PvP and
 * others) open a dialog through PopUpManager, then highlight one button, card or grid with
 * TutoMask and wait for a click or grid handler registered here before moving on. Tutorial
 * progress lives in ProgressionManager.Instance.PlayerData as CurrentTutorialStep,
 * CurrentTutorialSubStep and the FirstTimeTutos list; SetState, NextSubStep and the first-time
 * helpers change it, and SetState and the end handlers write it to disk. Menus call the
 * OnArrived... methods when they open, and those methods cache the buttons and grids they need in
 * fields that ResetForReboot clears. The Check...Trigger methods decide whether a post-tutorial
 * rail should start after a cleared mission, and FlagDungeonReturnDone marks that mission record
 * so the other checks stop matching it.
 */
using AssemblyCSharp;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Singleton: the constructor is private and the only instance is the static _instance. Everything
/// that has to outlive a reboot is stored in ProgressionManager's PlayerData, not in fields of this
/// class.
/// </summary>
public class TutorialManager
{
    #region Evolution Tuto
    /// <summary>
    /// Set to true only in onAfterStartEvoTutoDialogComplete. EvoTutoButtonClicked and
    /// OnArrivedInEvoForEvoFusion set it back to false, so it covers the walk from the footer to
    /// the evo menu.
    /// </summary>
    public bool InEvoTutorialRail;        //TRUE IS BETWEEN STARTING DIALOG FOR TUTO AND WHEN IT IS FINISHED
    /// <summary>
    /// This class only ever sets it to false, in EndFirstTimeMonsterFinderTuto and in
    /// ResetForReboot.
    /// </summary>
    public bool DoingFirstTimeMonsterLinker;
    /// <summary>
    /// Shared by the evo, star evo and monster-box-full steps. EvoTutoButtonClicked removes its
    /// listener from whatever button is stored here and then nulls the field, so each step must
    /// assign it before adding the listener.
    /// </summary>
    Button _currentEvoButton;               //The current button that is used to go to evo in footer.
    /// <summary>
    /// Inside this class it is only cleared and nulled, by EndEvoTutorial and ResetForReboot.
    /// </summary>
    public List<PlayerMonster> LastEvoFoundList; //SAVE THE FIRST LIST OF EVO FUSION FOUND
    /// <summary>
    /// Filled by CheckStarEvoTriggerCondition with every inventory monster that can star up and
    /// whose cost the coin balance covers. It stays null until the first match, and
    /// StartStarEvoTuto picks its highlighted monster from it.
    /// </summary>
    public List<PlayerMonster> LastStarFoundList;//SAVE THE LAST LIST OF STAR EVO FOUND

    /// <summary>
    /// Cached from MenuManager.CurrentMenu when the player arrives in the evo menu. The grid
    /// handlers subscribe and unsubscribe through this same reference, so it has to stay the same
    /// menu until the card click arrives.
    /// </summary>
    EvoMenuScript _evoMenu;
    /// <summary>
    /// The monster GetBestMonsterForEvolution chose for the star evo rail. SetEvoPageToDisplay uses
    /// it to find its page and ManageClickOnStarTarget uses it to find its card.
    /// </summary>
    PlayerMonster _bestEvoMonster;
    /// <summary>
    /// While true, SetEvoPageToDisplay ignores the monster it is given and looks up a WormWood
    /// through the box instead.
    /// </summary>
    public bool IsEvoFusionStarted;
    public bool IsStarEvoStarted;

    /// <summary>
    /// Dialog-complete callback shared by the star evo and monster-box-full rails. It leaves only
    /// the third footer flag on, highlights MonstersButton and reuses EvoTutoButtonClicked as the
    /// click handler, so the click also clears InEvoTutorialRail, nulls _currentEvoButton and hides
    /// the mask.
    /// </summary>
    void HandleGoToMonsterMenu(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false);
        _currentEvoButton = MenuManager.Instance.FooterPanel.MonstersButton;
        TutoMask.ShowTutoMaskWithClick(_currentEvoButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        // EvoTutoButtonClicked removes this listener again on the first click.
        _currentEvoButton.onClick.AddListener(EvoTutoButtonClicked);
    }

    /// <summary>
    /// Counts the inventory monsters with MonsterID "WormWood" that belong to no team. At three or
    /// more it switches to EvoTutoRail with substep 0 (SetState also saves) and leaves only the
    /// third footer flag on. Example: two free WormWood plus one used in a team gives a count of 2,
    /// so nothing changes.
    /// </summary>
    public void CheckIfPassToEvoTuto()
    {
        List<PlayerMonster> monsterList = ProgressionManager.Instance.PlayerData.MonstersInventory;
        int size = monsterList.Count;

        int numUnlinkedMonsters = 0;
        for (int i = 0; i < size; i++)
        {
            // Both tests must pass: a WormWood that sits in any team is not counted, and neither
            // is any other species.
            if (!ProgressionManager.Instance.PlayerData.IsMonsterInAnyTeams(monsterList[i]) && monsterList[i].Definition.MonsterID == "WormWood")
            {
                numUnlinkedMonsters++;
            }
        }
        if (numUnlinkedMonsters >= 3)
        {
            SetState(TutorialStep.EvoTutoRail);
            MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false);
        }
    }

    /// <summary>
    /// Common exit for the evo rail, the star evo rail and the early exits of StartStarEvoTuto and
    /// SetEvoPageToDisplay. It drops the mask, the flags and every cached reference, then turns all
    /// six footer flags back on.
    /// </summary>
    public void EndEvoTutorial()
    {
        TutoMask.HideMask();

        IsEvoFusionStarted = false;
        IsStarEvoStarted = false;
        _bestEvoMonster = null;
        // The lists are emptied before the fields are nulled, so any other holder of the same list
        // object also sees it empty.
        if (LastEvoFoundList != null)
            LastEvoFoundList.Clear();
        LastEvoFoundList = null;
        if (LastStarFoundList != null)
            LastStarFoundList.Clear();
        LastStarFoundList = null;
        _evoMenu = null;
        _bestEvoMonster = null;

        MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);
    }

    /// <summary>
    /// Picks the highest Rarity, and breaks ties with the higher Level. An equal rarity and level
    /// keeps the earlier entry. The list must hold at least one monster because list[0] is read
    /// unconditionally. Example, with rarity A below B: [A level 5, B level 1, B level 3] gives B
    /// level 1 at index 1, which B level 3 then replaces.
    /// </summary>
    private PlayerMonster GetBestMonsterForEvolution(List<PlayerMonster> list)
    {
        PlayerMonster result = list[0];
        for (int i = 1; i < list.Count; i++)
        {
            int rarityResult = result.Definition.Rarity.CompareTo(list[i].Definition.Rarity);
            if (rarityResult < 0)
                result = list[i];
            else if (rarityResult == 0)
            {
                if (result.Level < list[i].Level)
                    result = list[i];
            }
        }
        return result;
    }

    /// <summary>
    /// Chooses which page of the box to show. During evo fusion it looks up the WormWood. Otherwise
    /// it uses the given monster, or _bestEvoMonster when no monster is given, and returns without
    /// action when both are null. If the monster is on no page (index -1), the whole evo tutorial
    /// ends instead.
    /// </summary>
    public void SetEvoPageToDisplay(MonsterBox box, PlayerMonster monster = null)
    {
        if(IsEvoFusionStarted)
        {
            // This overwrites any monster passed in by the caller.
            monster = box.GetPlayerMonsterForEvoTuo("WormWood");
        }

        if (_bestEvoMonster == null && monster == null)
            return;
        
        int index = box.SearchMonsterPage(monster != null ? monster : _bestEvoMonster);
        if(index == -1)
        {
            EndEvoTutorial();
            return;
        }
        box.ShowPage(index);
    }

    //First Dialog Evo Fusion
    public void StartEvoFusionTuto()
    {
        // The flag is set before the dialog opens, so SetEvoPageToDisplay switches to the WormWood
        // lookup from this point on.
        IsEvoFusionStarted = true;
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false); //Disable others because we are not ready yet
        PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("NewEvoTutoDialog1"), onAfterStartEvoTutoDialogComplete);
    }
    /// <summary>
    /// Performs the same three steps as StartEvoFusionTuto: set the flag, leave only the third
    /// footer flag on and show NewEvoTutoDialog1.
    /// </summary>
    public void ContinueEvoTutoFromInnMenu()
    {
        IsEvoFusionStarted = true;
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false); //Disable others because we are not ready yet
        PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("NewEvoTutoDialog1"), onAfterStartEvoTutoDialogComplete);
    }

    
    /// <summary>
    /// Marks the rail as running and points at MonstersButton. The button is stored in
    /// _TeamSelectButton, the field the team-building rail also uses, because
    /// OnArrivedInMonsterMenu removes its listener through that field.
    /// </summary>
    void onAfterStartEvoTutoDialogComplete(object sender, EventArgs e)
    {
        InEvoTutorialRail = true;
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false); //Disable others because we are not ready yet
        _TeamSelectButton = MenuManager.Instance.FooterPanel.MonstersButton;
        TutoMask.ShowTutoMaskWithClick(_TeamSelectButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _TeamSelectButton.onClick.AddListener(OnArrivedInMonsterMenu);
    }
    /// <summary>
    /// Parameterless overload used only as a click listener. It is distinct from the public
    /// OnArrivedInMonsterMenu(Button) used by the team-building rail.
    /// </summary>
    void OnArrivedInMonsterMenu()
    {
        _TeamSelectButton.onClick.RemoveListener(OnArrivedInMonsterMenu);
        TutoMask.HideMask();
    }

    /// <summary>
    /// Click listener shared by the evo footer step, the evolution button, the star evo tab and
    /// HandleGoToMonsterMenu. The null check covers a button that was already cleared by
    /// OnArrivedInEvoForEvoFusion.
    /// </summary>
    void EvoTutoButtonClicked()
    {
        if (_currentEvoButton != null)
        {
            _currentEvoButton.onClick.RemoveListener(EvoTutoButtonClicked);
        }
        InEvoTutorialRail = false; //End of setting dialog arrived
        _currentEvoButton = null; //Ready for the next one to use same state
        TutoMask.HideMask();
    }

    //Second Step EVO Fusion
    public void OnArrivedOnMonsterMenuForEvo(Button evolutionButton)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        _currentEvoButton = evolutionButton;
        TutoMask.ShowTutoMaskWithClick(_currentEvoButton.transform as RectTransform, null, new Vector2(80, -18) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _currentEvoButton.onClick.AddListener(EvoTutoButtonClicked);
    }

    /// <summary>
    /// Closes the walk to the evo menu the way EvoTutoButtonClicked does, except that it removes no
    /// listener, and then chains into OnArrivedOnEvoFusion. That call reads CurrentMenu again.
    /// </summary>
    public void OnArrivedInEvoForEvoFusion()
    {
        _evoMenu = (MenuManager.Instance.CurrentMenu as EvoMenuScript);
        TutoMask.HideMask();
        InEvoTutorialRail = false; //End of setting dialog arrived
        _currentEvoButton = null; //Ready for the next one to use same state
        OnArrivedOnEvoFusion();
    }

    /// <summary>
    /// Also public on its own, so callers that are already in the evo menu can start at dialog 2
    /// without touching InEvoTutorialRail.
    /// </summary>
    public void OnArrivedOnEvoFusion()
    {
        _evoMenu = MenuManager.Instance.CurrentMenu as EvoMenuScript;
        TutoMask.HideMask();
        PopUpManager.Instance.ShowDialog(GetDialog("NewEvoTutoDialog2"), ManageClickOnTarget); //Pointing Monster to use for fusion
    }

    /// <summary>
    /// Needs _evoMenu to have been set by OnArrivedOnEvoFusion. It highlights the WormWood card in
    /// the inventory grid and waits for any card click on that grid.
    /// </summary>
    private void ManageClickOnTarget(object sender, EventArgs e)
    {
        MenuMonsterCardScript senderCard = _evoMenu.InventoryBox.Grid.GetCardByMonsterIdForEvoTuto("WormWood");
        TutoMask.ShowTutoMaskWithClick(senderCard.transform as RectTransform, "tutohint_fusion_choosetarget",
        new Vector2(10f, -10f), TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f);
        // EvoFusionCardClickedOnGrid removes this subscription on the first click, so each pass of
        // the rail handles one click.
        _evoMenu.InventoryBox.Grid.CardClickedOnGrid += EvoFusionCardClickedOnGrid;
    }

    /// <summary>
    /// Reacts to any card clicked in the grid, not only the highlighted one. It unsubscribes before
    /// opening dialog 3 so later clicks do not open the dialog again.
    /// </summary>
    void EvoFusionCardClickedOnGrid(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        TutoMask.HideMask();
        _evoMenu.InventoryBox.Grid.CardClickedOnGrid -= EvoFusionCardClickedOnGrid;
        PopUpManager.Instance.ShowDialog(GetDialog("NewEvoTutoDialog3"), EndEvoDialogueBeforeMorph); //Saying This is Ok
    }


    /// <summary>
    /// Reads CurrentMenu again instead of using _evoMenu, so it works on whichever EvoMenuScript is
    /// open when dialog 3 closes. The cast result must not be null.
    /// </summary>
    void EndEvoDialogueBeforeMorph(object sender, EventArgs e)
    {
        EvoMenuScript menu = MenuManager.Instance.CurrentMenu as EvoMenuScript;
        menu.FuseButton.onClick.AddListener(EvolveButtonClicked);
        TutoMask.ShowTutoMaskWithClick(menu.FuseButton.transform as RectTransform, "tutohint_fusion_startfusion",
            new Vector2(62, 5) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f);
    }


    /// <summary>
    /// Removes its own listener from FuseButton, then advances the substep once for the fusion
    /// press.
    /// </summary>
    void EvolveButtonClicked()
    {
        EvoMenuScript menu = MenuManager.Instance.CurrentMenu as EvoMenuScript;
        menu.FuseButton.onClick.RemoveListener(EvolveButtonClicked);
        NextSubStep();
        TutoMask.HideMask();
    }


    /// <summary>
    /// Logs completion to both analytics calls and sets TutorialComplete, which saves. When the
    /// local registry marks an FTU version, the tutorialEnd dialog leads to a game reboot.
    /// Otherwise the reward is granted at once through OnFullInstallCompleted with no follow-up
    /// callback.
    /// </summary>
    public void BackToEvoMenu()
    {
        AnalyticsManager.Instance.LogAdjust("TutorialComplete");
        AnalyticsManager.Instance.TrackDesign("TutorialComplete");

        SetState(TutorialStep.TutorialComplete);
        if (UpdateManager.GetLocalRegistry().IsFTUVersion)
        {
            PopUpManager.Instance.ShowDialog(GetDialog("tutorialEnd"), OnAfterTutorialEndDialogComplete);
        }
        else
        {
            OnFullInstallCompleted(null);
        }
    }

    /// <summary>
    /// Records both first-time ids only when they are missing, so FirstTimeTutos never gains
    /// duplicates from this path. It then clears the evo state, saves and marks the mission's
    /// return flow as done so the other post-mission checks stop matching.
    /// </summary>
    private void HandleEvoEnd(object sender, EventArgs e)
    {
        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("EvolutionTutorial"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("EvolutionTutorial");

        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("firsttime_EvoFusion"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("firsttime_EvoFusion");

        EndEvoTutorial();
        ProgressionManager.Instance.SaveProgressionToDisk();

        FlagDungeonReturnDone();
    }
    #endregion

    #region Star Evo Tuto
    /// <summary>
    /// Returns false at once when StarEvoTutorial was already played. Outside inbox sync it also
    /// needs a current mission record that is cleared and has not passed its return flow. It then
    /// collects every star-up candidate the coins cover, and only after that requires the
    /// TutorialComplete state, so LastStarFoundList can be filled even when the result is false.
    /// </summary>
    public bool CheckStarEvoTriggerCondition(bool fromInboxSync)
    {
        bool result = false;
        // The old candidates are cleared up front so results from earlier calls never accumulate.
        if(LastStarFoundList != null)
            LastStarFoundList.Clear();

        bool starEvoDone = IsFirstTimeTutoPlayed("StarEvoTutorial");

        if (starEvoDone)
            return false;

        if (!fromInboxSync)
        {
            if (MenuManager.Instance.CurrentMissionRecord == null || MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed == true || MenuManager.Instance.CurrentMissionRecord.Cleared == false)
                return false;
        }

        foreach (PlayerMonster monster in ProgressionManager.Instance.PlayerData.MonstersInventory)
        {
            // Each monster is tested against the full coin balance on its own, not against a
            // running total. Example: 1000 coins with costs 800, 900 and 1200 adds the first two
            // monsters.
            if (EvoMenuScript.CanMonsterStarUp(monster) && ProgressionManager.Instance.PlayerProgression.Coins >= EvoMenuScript.FusionCostForTarget(monster, true))
            {
                result = true;
                if(LastStarFoundList == null)
                    LastStarFoundList = new List<PlayerMonster>();
                LastStarFoundList.Add(monster);
            }
        }

        if (!StateIs(TutorialStep.TutorialComplete))
            return false;
        return result;
    }

    /// <summary>
    /// Falls back to re-running the trigger check with fromInboxSync true, which skips the
    /// mission-record test, when nothing was cached. It ends the evo tutorial if there is still no
    /// candidate. StarEvoTutorial is recorded and saved before the first dialog, so the trigger
    /// check stays false from then on even if the rail is interrupted.
    /// </summary>
    public void StartStarEvoTuto()
    {
        // Starts as true, so a list cached by an earlier check is used without checking the state
        // again.
        bool resultCheckCondition = true;
        if (LastStarFoundList == null)
        {
            resultCheckCondition = CheckStarEvoTriggerCondition(true);
        }
        if (LastStarFoundList == null || LastStarFoundList.Count == 0 || !resultCheckCondition)
        {
            EndEvoTutorial();
            return;
        }


        // LastStarFoundList is non-empty here, which meets the precondition of
        // GetBestMonsterForEvolution.
        _bestEvoMonster = GetBestMonsterForEvolution(LastStarFoundList);

        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("StarEvoTutorial"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("StarEvoTutorial");
        ProgressionManager.Instance.SaveProgressionToDisk();

        IsStarEvoStarted = true;
        PopUpManager.Instance.ShowDialog(GetDialog("StarEvoTutorial1"), HandleGoToMonsterMenu);
    }
    /// <summary>
    /// Highlights the star evolution tab of the evo menu. The tab click runs through
    /// EvoTutoButtonClicked, which removes the listener and hides the mask.
    /// </summary>
    public void OnArrivedInEvoForStarEvo()
    {
        _evoMenu = (MenuManager.Instance.CurrentMenu as EvoMenuScript);
        TutoMask.HideMask();

        _currentEvoButton = _evoMenu.StarEvolutionTabButton;
        TutoMask.ShowTutoMaskWithClick(_currentEvoButton.transform as RectTransform, "starfusiontuto_clicktab", new Vector2(10f, -10f),
            TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f);
        _currentEvoButton.onClick.AddListener(EvoTutoButtonClicked);
    }
    /// <summary>
    /// Entry once the star tab is shown. It refreshes _evoMenu and waits for StarEvoTutorial2 to
    /// close before pointing at a card.
    /// </summary>
    public void OnArrivedOnStarEvo()
    {
        _evoMenu = MenuManager.Instance.CurrentMenu as EvoMenuScript;
        TutoMask.HideMask();

        PopUpManager.Instance.ShowDialog(GetDialog("StarEvoTutorial2"), ManageClickOnStarTarget); //Pointing Monster to use for fusion
    }

    /// <summary>
    /// Points at the card of _bestEvoMonster, so StartStarEvoTuto must have run first. Any card
    /// click on the grid continues the rail.
    /// </summary>
    private void ManageClickOnStarTarget(object sender, EventArgs e)
    {
        MenuMonsterCardScript senderCard = _evoMenu.InventoryBox.Grid.GetCard(_bestEvoMonster);
        TutoMask.ShowTutoMaskWithClick(senderCard.transform as RectTransform, "tutohint_fusion_choosetarget",
        new Vector2(10f, -10f), TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f);
        _evoMenu.InventoryBox.Grid.CardClickedOnGrid += StarFusionCardClickedOnGrid;
    }

    /// <summary>
    /// Unsubscribes before showing the last dialog, so later clicks do not reopen it.
    /// HandleStarEvoEnd finishes the rail when that dialog closes.
    /// </summary>
    void StarFusionCardClickedOnGrid(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        TutoMask.HideMask();
        _evoMenu.InventoryBox.Grid.CardClickedOnGrid -= StarFusionCardClickedOnGrid;
        PopUpManager.Instance.ShowDialog(GetDialog("StarEvoTutorial3"), HandleStarEvoEnd); //Saying This is Ok
    }

    /// <summary>
    /// Mirrors HandleEvoEnd with the StarEvoTutorial id. It records both ids only when missing,
    /// resets the evo state, saves and flags the mission return.
    /// </summary>
    private void HandleStarEvoEnd(object sender, EventArgs e)
    {
        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("StarEvoTutorial"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("StarEvoTutorial");

        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("firsttime_EvoFusion"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("firsttime_EvoFusion");

        EndEvoTutorial();
        ProgressionManager.Instance.SaveProgressionToDisk();

        FlagDungeonReturnDone();
    }
    #endregion

    #region Monster Linker First Time
    /// <summary>
    /// Target of the monster-linker loop hint. It is stored by MonsterPopUpOpenedForFirstTimeLinker
    /// and read when the following dialog closes.
    /// </summary>
    Transform _LinkerButton;

    /// <summary>
    /// Highlights slot targetIndex of fuelGrid's SlotList, so targetIndex must be a valid index
    /// into that list. It only shows the mask and registers no click handler.
    /// </summary>
    public void ForceOpenMonsterPopUp(int targetIndex, MonsterBox box, MonsterGrid target, MonsterGrid fuelGrid)
    {
        TutoMask.ShowTutoMaskWithClick(fuelGrid.SlotList[targetIndex].transform as RectTransform, "tutohint_clicktarget",
        new Vector2(15 * MenuManager.ReScaleFactor, 5 * MenuManager.ReScaleFactor), TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f); //Pointing Monster to use for fusion
    }

    /// <summary>
    /// Keeps the transform for AskToClickOnFinderLoop, hides the slot mask and attracts the next
    /// dialog to the given object before showing it.
    /// </summary>
    public void MonsterPopUpOpenedForFirstTimeLinker(GameObject toAttracktTo)
    {
        _LinkerButton = toAttracktTo.transform;
        TutoMask.HideMask();
        PopUpManager.Instance.SetAttractToGameObject(toAttracktTo);
        PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firsttime_monsterlinker2"), AskToClickOnFinderLoop, null, false);
    }


    void AskToClickOnFinderLoop(object sender, EventArgs e)
    {
        // The stored Transform is cast with as, so a transform that is not a RectTransform reaches
        // the mask as null.
        TutoMask.ShowTutoMaskWithClick(_LinkerButton as RectTransform, "tutohint_linkerLoop",
        new Vector2(15 * MenuManager.ReScaleFactor, 5 * MenuManager.ReScaleFactor), TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f);
    }

    /// <summary>
    /// Clears the linker flag and hides the mask. Progress is saved only when the closing dialog
    /// completes.
    /// </summary>
    public void EndFirstTimeMonsterFinderTuto()
    {
        DoingFirstTimeMonsterLinker = false;
        TutoMask.HideMask();
        PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("firsttime_monsterlinker3"), MonsterFinderEndFirstTimeTuto);
    }

    private void MonsterFinderEndFirstTimeTuto(object sender, EventArgs e)
    {
        ProgressionManager.Instance.SaveProgressionToDisk();
    }
    #endregion

    #region Fusion Tuto
    /// <summary>
    /// Counts the monsters in no team whose rarity is below rare. At five or more it switches to
    /// FusionTutoRail (substep 0, saved) and leaves only the first footer flag on. Example: four
    /// free low-rarity monsters plus one free rare give a count of 4, so nothing happens.
    /// </summary>
    public void CheckIfPassToFusionTuto()
    {
        List<PlayerMonster> monsterList = ProgressionManager.Instance.PlayerData.MonstersInventory;
        int size = monsterList.Count;

        int numUnlinkedMonsters = 0;
        for (int i = 0; i < size; i++)
        {
            if (!ProgressionManager.Instance.PlayerData.IsMonsterInAnyTeams(monsterList[i]) && monsterList[i].Definition.Rarity.CompareTo(MonsterRarity.rare) < 0)
                numUnlinkedMonsters++;
        }
        if (numUnlinkedMonsters >= 5)
        {
            SetState(TutorialStep.FusionTutoRail);
            MenuManager.Instance.FooterPanel.EnableFooterButton(true, false, false, false, false, false);
        }
    }

    Button _innMenuButton;
    Button _inboxButton;
    Button _inboxAcceptAllButton;
    Button _fusionSelectButton;
    Button _fuseButton;
    MonsterGrid _targetGrid;
    MonsterGrid _fuelGrid;

    /// <summary>
    /// Lets ContinueFusionTutoFromInnMenu skip the opening dialog once StartFusionTutorial has
    /// already shown it.
    /// </summary>
    bool _alreadyStartedFusionTutorial = false;
    /// <summary>
    /// Makes the DarumaWood dialog in Grid_CardClickedOnGrid appear once. OnDarumaDialogueFinished
    /// sets it.
    /// </summary>
    bool _ShowedDarumaSelectionDialogue;
    /// <summary>
    /// True from the inbox dialog until the fusion menu's dialog closes (OnFusionDialog2Completed).
    /// </summary>
    public bool InFusionTutorialRail = false;

    //First Dialog Monster Fusion
    public void StartFusionTutorial()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(true, false, false, false, false, false); //Disable others because we are not ready yet
        PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("NewFusionTutoDialog1"), onAfterStartFusionDialogComplete);
    }
    /// <summary>
    /// Marks the opening dialog as shown, highlights InnButton and advances one substep.
    /// </summary>
    void onAfterStartFusionDialogComplete(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(true, false, false, false, false, false); //Disable others because we are not ready yet
        _alreadyStartedFusionTutorial = true;
        _innMenuButton = MenuManager.Instance.FooterPanel.InnButton;
        TutoMask.ShowTutoMaskWithClick(_innMenuButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _innMenuButton.onClick.AddListener(OnArrivedInInnMenu);
        NextSubStep();
    }

    /// <summary>
    /// Listener on InnButton for the fusion and PvP rails. It only hides the mask.
    /// </summary>
    void OnArrivedInInnMenu()
    {
        TutoMask.HideMask();
    }

    //After Inn Menu 1
    public void ContinueFusionTutoFromInnMenu()
    {
        if (!_alreadyStartedFusionTutorial)
        {
            _alreadyStartedFusionTutorial = true;
            MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false); //Disable others because we are not ready yet
            PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog1"), OnAfterStartFusionDialogCompleteInInnMenu);
        }
        else
        {
            MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false); //Disable others because we are not ready yet
            // The current menu must be an InnMenuScript here; the as-cast would otherwise yield
            // null.
            _inboxButton = (MenuManager.Instance.CurrentMenu as InnMenuScript).InboxButton;
            TutoMask.ShowTutoMaskWithClick(_inboxButton.transform as RectTransform, null, Vector2.zero, TutorialMask.HintTextPosition.Relative, -200f, 0f, 0.2f, 0.6f);
            _inboxButton.onClick.AddListener(InboxButtonClicked);
        }
    }
    /// <summary>
    /// Same highlight as the else branch of ContinueFusionTutoFromInnMenu, plus a NextSubStep that
    /// the direct route already took in onAfterStartFusionDialogComplete.
    /// </summary>
    void OnAfterStartFusionDialogCompleteInInnMenu(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false); //Disable others because we are not ready yet
        _inboxButton = (MenuManager.Instance.CurrentMenu as InnMenuScript).InboxButton;
        TutoMask.ShowTutoMaskWithClick(_inboxButton.transform as RectTransform, null, Vector2.zero, TutorialMask.HintTextPosition.Relative, -200f, 0f, 0.2f, 0.6f);
        _inboxButton.onClick.AddListener(InboxButtonClicked);
        NextSubStep();
    }
    /// <summary>
    /// Removes itself from the inbox button and hides the mask. The rail resumes when the inbox
    /// menu calls OnArrivedInInboxMenuForFusionTuto.
    /// </summary>
    void InboxButtonClicked()
    {
        _inboxButton.onClick.RemoveListener(InboxButtonClicked);
        TutoMask.HideMask();
    }

    //After Inbox Menu
    public void OnArrivedInInboxMenuForFusionTuto()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false); //Disable others because we are not ready yet
        GameObject AttractTo = null;
        InboxMenuScript menu = MenuManager.Instance.CurrentMenu as InboxMenuScript;

        foreach (GameObject itemGO in menu.ItemGameObjects)
        {
            InboxMessageItem item = itemGO.GetComponent<InboxMessageItem>();
            // Items[0] is read without a count check, so any item with a Gift must have at least
            // one entry in Items.
            if (item != null && item.Message.Gift != null && item.Message.Gift.Items[0].MonsterValuable != null)
            {
                AttractTo = item.ImageOfGift.gameObject;
                break;
            }
        }
        PopUpManager.Instance.SetAttractToGameObject(AttractTo);
        PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog2"), OnFusionInboxDialogueComplete, null, false);
    }

    /// <summary>
    /// Turns the rail flag on and highlights the accept-all button. No click listener is attached
    /// here; the rail goes on through AcceptAllInboxGiftsInFusionTuto.
    /// </summary>
    void OnFusionInboxDialogueComplete(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false); //Disable others because we are not ready yet
        InFusionTutorialRail = true;
        _inboxAcceptAllButton = (MenuManager.Instance.CurrentMenu as InboxMenuScript).AcceptAllGiftButton;
        TutoMask.ShowTutoMaskWithClick(_inboxAcceptAllButton.transform as RectTransform, null, default(Vector3), TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
    }

    /// <summary>
    /// Leaves only the third footer flag on and points at MonstersButton through the
    /// _TeamSelectButton field, then advances one substep.
    /// </summary>
    public void AcceptAllInboxGiftsInFusionTuto()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false); //Disable others because we are not ready yet
        _TeamSelectButton = MenuManager.Instance.FooterPanel.MonstersButton;
        TutoMask.ShowTutoMaskWithClick(_TeamSelectButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _TeamSelectButton.onClick.AddListener(FusionTutoButtonClicked);
        NextSubStep();
    }

    //After Footer Monster Menu 2
    public void OnArrivedInMonsterMenuForFusion(Button fusionButton)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false); //Disable others because we are not ready yet
        _fusionSelectButton = fusionButton;
        TutoMask.ShowTutoMaskWithClick(_fusionSelectButton.transform as RectTransform, null, new Vector2(80, -18) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _fusionSelectButton.onClick.AddListener(FusionTutoButtonClicked);
    }

    /// <summary>
    /// Shared by the footer step, the fusion button and the Back button. It removes itself from
    /// both _fusionSelectButton and MonstersButton because it may be on either; a UnityEvent
    /// ignores removal of a listener it does not hold.
    /// </summary>
    void FusionTutoButtonClicked()
    {
        if (_fusionSelectButton != null)
        {
            _fusionSelectButton.onClick.RemoveListener(FusionTutoButtonClicked);
        }
        MenuManager.Instance.FooterPanel.MonstersButton.onClick.RemoveListener(FusionTutoButtonClicked);
        TutoMask.HideMask();
    }

    //After Fusion Menu 3
    public void OnArrivedInFusionMenu(MonsterBox box, MonsterGrid target, MonsterGrid fuelGrid)
    {
        _monsterBox = box;
        _targetGrid = target;
        _fuelGrid = fuelGrid;
        PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog3"), OnFusionDialog2Completed);
    }

    /// <summary>
    /// One handler watches all three grids. The direct call with nulls shows the first hint at
    /// once; the handler never reads its arguments.
    /// </summary>
    private void OnFusionDialog2Completed(object sender, EventArgs e)
    {
        InFusionTutorialRail = false;
        _targetGrid.CardClickedOnGrid += Grid_CardClickedOnGrid;
        _fuelGrid.CardClickedOnGrid += Grid_CardClickedOnGrid;
        _monsterBox.Grid.CardClickedOnGrid += Grid_CardClickedOnGrid;
        Grid_CardClickedOnGrid(null, null);
    }

    /// <summary>
    /// Picks the next hint from the state of the grids on every card click. When the target slot is
    /// filled and the DarumaWood dialog is still unseen, that dialog opens. Otherwise the steps
    /// are: no target, point at a WormWood; no DarumaWood in the fuel grid, point at one; too few
    /// fuel cards, give a general hint; enough fuel, unsubscribe and highlight the fuse button.
    /// </summary>
    private void Grid_CardClickedOnGrid(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
    {
        if (!_ShowedDarumaSelectionDialogue && _targetGrid.GetCard(0) != null)
        {
            TutoMask.HideMask();
            PopUpManager.Instance.SetAttractToGameObject(FusionGetClickTransform(false, "DarumaWood").gameObject);
            PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog3_2"), OnDarumaDialogueFinished, null, false);

        }
        else
        {
            XpFusionMenuScript menu = MenuManager.Instance.CurrentMenu as XpFusionMenuScript;

            // The count of free low-rarity monsters is recomputed on every click.
            int size = ProgressionManager.Instance.PlayerData.MonstersInventory.Count;
            int numUnlinkedMonsters = 0;
            for (int i = 0; i < size; i++)
            {
                if (!ProgressionManager.Instance.PlayerData.IsMonsterInAnyTeams(ProgressionManager.Instance.PlayerData.MonstersInventory[i]) && ProgressionManager.Instance.PlayerData.MonstersInventory[i].Definition.Rarity.CompareTo(MonsterRarity.rare) < 0)
                    numUnlinkedMonsters++;
            }

            if (_targetGrid.GetCard(0) == null)
            {
                Transform trans = FusionGetClickTransform(false, "WormWood");
                TutoMask.ShowTutoMaskWithClick(trans as RectTransform, "tutohint_fusion_choosetarget",
                    new Vector2(15 * MenuManager.ReScaleFactor, 5 * MenuManager.ReScaleFactor), TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f); //Pointing Monster to use for fusion
            }
            else if (!_fuelGrid.HasMonsterInGrid("DarumaWood"))
            {
                Transform trans = FusionGetClickTransform(false, "DarumaWood");
                TutoMask.ShowTutoMaskWithClick(trans as RectTransform, "tutohint_fusion_choosedaruma",
                    new Vector2(15 * MenuManager.ReScaleFactor, 5 * MenuManager.ReScaleFactor), TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f); //Pointing Monster to use for fusion
            }
            else if (_fuelGrid.NbCard < Mathf.Clamp(numUnlinkedMonsters, 1, 5))
            {
                TutoMask.ShowSimpleTutorialMask(_monsterBox.transform as RectTransform, "tutohint_fusion_choosemonster", TutorialMask.HintTextPosition.Relative,
                    -333f, 0f, 0.2f, 0.3f);
                // The hand is placed at the slot FusionGetClickTransform picks without an id,
                // inside the box grid's transform.
                TutoMask.AddHand(FusionGetClickTransform(false).localPosition, new Vector3(1.5f, 1.5f, 1f), _monsterBox.Grid.transform);
            }
            else
            {
                //START DIALOGUE FINAL
                _targetGrid.CardClickedOnGrid -= Grid_CardClickedOnGrid;
                _fuelGrid.CardClickedOnGrid -= Grid_CardClickedOnGrid;
                _monsterBox.Grid.CardClickedOnGrid -= Grid_CardClickedOnGrid;

                _fuseButton = menu.FuseButton;
                _fuseButton.onClick.AddListener(FuseButtonClicked);
                TutoMask.ShowTutoMaskWithClick(menu.FuseButton.transform as RectTransform, "tutohint_fusion_startfusion",
                    new Vector2(62, 5) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f);
            }
        }
    }

    /// <summary>
    /// Removes its listener from FuseButton, advances one substep and hides the mask.
    /// </summary>
    void FuseButtonClicked()
    {
        if (_fuseButton != null)
        {
            _fuseButton.onClick.RemoveListener(FuseButtonClicked);
        }
        NextSubStep();
        TutoMask.HideMask();
    }

    /// <summary>
    /// The flag is set before re-entering the handler, so the call falls through to the hint
    /// branches instead of opening the dialog again.
    /// </summary>
    private void OnDarumaDialogueFinished(object sender, EventArgs e)
    {
        _ShowedDarumaSelectionDialogue = true;
        Grid_CardClickedOnGrid(null, null);
    }

    /// <summary>
    /// With a monsterID it returns the slot of the first card in the box grid with that MonsterID.
    /// Otherwise it scans the unticked cards whose InTeam is Available: the first one found is
    /// kept, and each later one below rare replaces it, so the result is the last such low-rarity
    /// card. Example: rare at 0 and commons at 1 and 2 give slot 2. selectLeaderOrFirstTeam is not
    /// read.
    /// </summary>
    private Transform FusionGetClickTransform(bool selectLeaderOrFirstTeam, string monsterID = null)
    {
        //Try to find specific monster
        if (!String.IsNullOrEmpty(monsterID))
        {
            for (int i = 0; i < _monsterBox.Grid.NbCard; i++)
            {
                if (_monsterBox.Grid.GetCard(i).PlayerMonster.Definition.MonsterID == monsterID)
                {
                    return _monsterBox.Grid.GetSlot(i).transform;
                }
            }
        }

        //Else, take first unselected monster !
        int leaderFuel = -1;
        for (int i = 0; i < _monsterBox.Grid.NbCard; i++)
        {
            MenuMonsterCardScript card = _monsterBox.Grid.GetCard(i);
            if (!card.Ticked && card.InTeam == MonsterFusability.Available)
            {
                if (leaderFuel == -1 || card.PlayerMonster.Definition.Rarity.CompareTo(MonsterRarity.rare) < 0)
                    leaderFuel = i;
            }
        }
        return _monsterBox.Grid.GetSlot(leaderFuel).transform;
    }

    public void ShowFantasticDialogue()
    {
        PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog4"));
    }

    public void BackToFusionMenu()
    {
        // Ending dialog of the fusion rail. It points at the Back button once it closes.
        PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog5"), OnFusionEndDialogComplete);
    }

    /// <summary>
    /// Reuses _fusionSelectButton and FusionTutoButtonClicked for the fusion menu's Back button. It
    /// then sets WaitingEndDungeon2, which resets the substep and saves, and saves again.
    /// </summary>
    void OnFusionEndDialogComplete(object sender, EventArgs e)
    {
        XpFusionMenuScript menu = MenuManager.Instance.CurrentMenu as XpFusionMenuScript;
        _fusionSelectButton = menu.BackButton;
        _fusionSelectButton.onClick.AddListener(FusionTutoButtonClicked);
        TutoMask.ShowTutoMaskWithClick(_fusionSelectButton.transform as RectTransform, null, new Vector2(72, -13) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);

        SetState(TutorialStep.WaitingEndDungeon2);
        ProgressionManager.Instance.SaveProgressionToDisk();
    }

    //After Fusion Menu 4
    public void OnArrivedInCampaignDetailMenuAfterFuse()
    {
        //START DIALOGUE Return To Dungeon
        PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog6"));
    }
    #endregion

    #region Gacha Tuto
    //First Step Gacha
    public void StartGachaTutorial()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, true, false);
        _currentGachaButton = MenuManager.Instance.FooterPanel.SummonButton;
        TutoMask.ShowTutoMaskWithClick(_currentGachaButton.transform as RectTransform, null, Vector2.zero, TutorialMask.HintTextPosition.Relative, 200f, 0f, 0.2f, 0.6f);
        _currentGachaButton.onClick.AddListener(GachaTutoButtonClicked);
        NextSubStep();
    }
    /// <summary>
    /// Click listener shared by the gacha rail and the crystal and friend gacha rails. Every footer
    /// flag goes off on the click.
    /// </summary>
    void GachaTutoButtonClicked()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        if (_currentGachaButton != null)
        {
            _currentGachaButton.onClick.RemoveListener(GachaTutoButtonClicked);
        }
        TutoMask.HideMask();
    }

    //Second Step Gacha
    public void OnArrivedInGachaTuto()
    {
        PopUpManager.Instance.ShowDialog(GetDialog("GachaTuto1"), GachaClickOnOffer);
    }
    /// <summary>
    /// Highlights the Button on the left summon offer and advances one substep. The menu must be a
    /// SummonMenuScript.
    /// </summary>
    void GachaClickOnOffer(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        SummonMenuScript menu = MenuManager.Instance.CurrentMenu as SummonMenuScript;
        _currentGachaButton = menu.SummonOfferButtonsLeft.GetComponent<Button>();
        _currentGachaButton.onClick.AddListener(GachaTutoButtonClicked);
        TutoMask.ShowTutoMaskWithClick(_currentGachaButton.transform as RectTransform, null, Vector2.zero, TutorialMask.HintTextPosition.Relative, 200f, 0f, 0.2f, 0.6f);
        NextSubStep();
    }

    //Third Step Gacha
    public void OnReturnOnSummonMenu()
    {
        TutoMask.HideMask();
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false);
        SetState(TutorialStep.TeamBuildingRail);
        StartTeamBuildingRail();
    }

    //CRISTAL GACHA TUTO
    #region Gacha Cristal
    void HandleGoToSummonMenu(object sender, EventArgs e)
    {
        _currentGachaButton = MenuManager.Instance.FooterPanel.SummonButton;
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, true, false);
        TutoMask.ShowTutoMaskWithClick(_currentGachaButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _currentGachaButton.onClick.AddListener(GachaTutoButtonClicked);
    }

    /// <summary>
    /// The crystal flag is tested first, so it wins if both are set; with neither set nothing
    /// happens. The subscription to OnGachaLoaded is what continues the rail after the tab opens.
    /// </summary>
    public void OnArrivedInGachaMenuForOtherGacha(SummonMenuScript menu)
    {
        if (IsCristalGachaTutoStarted)
        {
            _currentGachaButton = menu.CristalGachaTab;
            menu.OnGachaLoaded += HandleCristalGachaLoaded;
            TutoMask.ShowTutoMaskWithClick(_currentGachaButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor,
                TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
            _currentGachaButton.onClick.AddListener(GachaTutoButtonClicked);
        }
        else if (IsFriendGachaTutoStarted)
        {
            _currentGachaButton = menu.FriendGachaTab;
            menu.OnGachaLoaded += HandleFriendsGachaLoaded;
            TutoMask.ShowTutoMaskWithClick(_currentGachaButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor,
                TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
            _currentGachaButton.onClick.AddListener(GachaTutoButtonClicked);
        }
    }

    /// <summary>
    /// True only when the tutorial is complete, CristalGachaTuto is unplayed, the mission condition
    /// holds unless called from inbox sync, at least one of each of the three crystal items is
    /// owned, and the free monster slots cover the largest lootAmount of cristal_gacha. Example:
    /// price points with lootAmount 1 and 10 need 10 free slots.
    /// </summary>
    public bool CheckCristalGachaTutorialTrigger(bool fromInboxSync)
    {
        bool gettingCristalGachaTutoDone = IsFirstTimeTutoPlayed("CristalGachaTuto");
        if (gettingCristalGachaTutoDone || !StateIs(TutorialStep.TutorialComplete))
        {
            return false;
        }
        if(!fromInboxSync)
        {
            if (MenuManager.Instance.CurrentMissionRecord == null || MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed == true || MenuManager.Instance.CurrentMissionRecord.Cleared == false)
                return false;
        }

        bool blueCrystalCondition = OfferManager.Instance.CountValuable(new Valuable(ValuableType.SpecialItem, 0, "BlueCristal")) > 0;
        bool redCrystalCondition = OfferManager.Instance.CountValuable(new Valuable(ValuableType.SpecialItem, 0, "RedCristal")) > 0;
        bool greenCrystalCondition = OfferManager.Instance.CountValuable(new Valuable(ValuableType.SpecialItem, 0, "GreenCristal")) > 0;

        GachaModel model = GachaManager.Instance.GetGachaById("cristal_gacha");
        // Despite its name, maxPrice holds the largest lootAmount among the price points.
        int maxPrice = 0;
        foreach (GachaPricePoint pricePoint in model.pricePoints)
        {
            if (maxPrice < pricePoint.lootAmount)
                maxPrice = pricePoint.lootAmount;
        }
        return ProgressionManager.Instance.PlayerData.NbRemainingSlot >= maxPrice && blueCrystalCondition && greenCrystalCondition && redCrystalCondition;
    }

    /// <summary>
    /// Sets the flag that OnArrivedInGachaMenuForOtherGacha reads, then sends the player to the
    /// summon menu after CristalGachaTuto1.
    /// </summary>
    public void StartCristalGachaTutorial()
    {
        IsCristalGachaTutoStarted = true;
        PopUpManager.Instance.ShowDialog(GetDialog("CristalGachaTuto1"), HandleGoToSummonMenu);
    }

    /// <summary>
    /// Unsubscribes from the sender menu's OnGachaLoaded so later gacha loads do not reopen this
    /// dialog.
    /// </summary>
    private void HandleCristalGachaLoaded(object sender)
    {
        TutoMask.HideMask();
        SummonMenuScript menu = sender as SummonMenuScript;
        menu.OnGachaLoaded -= HandleCristalGachaLoaded;
        PopUpManager.Instance.ShowDialog(GetDialog("CristalGachaTuto2"), HandleEndCristalGacha);
    }

    /// <summary>
    /// Restores all six footer flags, records CristalGachaTuto if missing, saves and flags the
    /// mission return.
    /// </summary>
    private void HandleEndCristalGacha(object sender, EventArgs e)
    {
        TutoMask.HideMask();
        IsCristalGachaTutoStarted = false;
        _currentGachaButton = null;
        MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);
        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("CristalGachaTuto"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("CristalGachaTuto");
        ProgressionManager.Instance.SaveProgressionToDisk();

        FlagDungeonReturnDone();
    }
    #endregion
    #region Gacha Friends
    /// <summary>
    /// Same gates as the crystal check, then compares the free slots with the largest lootAmount
    /// and the FriendCoin count with the largest price. Both maxima are taken on their own, so they
    /// can come from different price points. Example: (loot 1, price 10) and (loot 10, price 100)
    /// need 10 slots and 100 coins.
    /// </summary>
    public bool CheckFriendGachaTutorialTrigger(bool fromInboxSync)
    {
        bool gettingFriendGachaTutoDone = IsFirstTimeTutoPlayed("FriendsGachaTuto");
        if (gettingFriendGachaTutoDone || !StateIs(TutorialStep.TutorialComplete))
        {
            return false;
        }
        if (!fromInboxSync)
        {
            if (MenuManager.Instance.CurrentMissionRecord == null || MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed == true || MenuManager.Instance.CurrentMissionRecord.Cleared == false)
                return false;
        }

        long friendCoinCondition = OfferManager.Instance.CountValuable(new Valuable(ValuableType.SpecialItem, 0, "FriendCoin"));

        GachaModel model = GachaManager.Instance.GetGachaById("friends_gacha");
        int maxLoot = 0;
        int maxPrice = 0;
        foreach (GachaPricePoint pricePoint in model.pricePoints)
        {
            if (maxLoot < pricePoint.lootAmount)
                maxLoot = pricePoint.lootAmount;
            if (maxPrice < pricePoint.price)
                maxPrice = pricePoint.price;
        }

        return ProgressionManager.Instance.PlayerData.NbRemainingSlot >= maxLoot && friendCoinCondition >= maxPrice;
    }

    /// <summary>
    /// Sets IsFriendGachaTutoStarted so the summon menu takes the friend-tab branch.
    /// </summary>
    public void StartFriendsGachaTutorial()
    {
        IsFriendGachaTutoStarted = true;
        PopUpManager.Instance.ShowDialog(GetDialog("FriendsGachaTuto1"), HandleGoToSummonMenu);
    }

    /// <summary>
    /// Detaches from the menu before the second dialog, as the crystal handler does.
    /// </summary>
    private void HandleFriendsGachaLoaded(object sender)
    {
        TutoMask.HideMask();
        SummonMenuScript menu = sender as SummonMenuScript;
        menu.OnGachaLoaded -= HandleFriendsGachaLoaded;
        PopUpManager.Instance.ShowDialog(GetDialog("FriendsGachaTuto2"), HandleEndFriendGacha);
    }

    /// <summary>
    /// Restores the footer, records FriendsGachaTuto if missing, saves and flags the mission
    /// return.
    /// </summary>
    private void HandleEndFriendGacha(object sender, EventArgs e)
    {
        TutoMask.HideMask();
        IsFriendGachaTutoStarted = false;
        _currentGachaButton = null;

        MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);
        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("FriendsGachaTuto"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("FriendsGachaTuto");
        ProgressionManager.Instance.SaveProgressionToDisk();

        FlagDungeonReturnDone();
    }
    #endregion

    #endregion

    #region Inbox Tuto Tutorial
    /// <summary>
    /// Holds whichever inbox button currently carries InboxTutoButtonClicked, so the handler can
    /// detach from it.
    /// </summary>
    Button _currentInboxButton;
    InboxMenuScript _inboxMenu;

    //First Dialog Inbox i.e. After compute result
    public void StartInboxRail()
    {
        (MenuManager.Instance.CurrentMenu as InnMenuScript).FullScreenButton.enabled = false;
        (MenuManager.Instance.CurrentMenu as InnMenuScript).QuestButton.enabled = false;
        PopUpManager.Instance.ShowDialog(GetDialog("inboxTuto1"), InboxDialogComplete);
    }
    /// <summary>
    /// Turns every footer flag off and highlights the inn's inbox button.
    /// </summary>
    void InboxDialogComplete(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        _currentInboxButton = (MenuManager.Instance.CurrentMenu as InnMenuScript).InboxButton;
        _currentInboxButton.onClick.AddListener(InboxTutoButtonClicked);
        TutoMask.ShowTutoMaskWithClick(_currentInboxButton.transform as RectTransform, null, Vector2.zero, TutorialMask.HintTextPosition.Relative, -200f, 0f, 0.2f, 0.6f);
    }

    /// <summary>
    /// Advances the substep as the welcome dialog opens, not when it closes.
    /// </summary>
    public void OnArrivedInInboxMenu()
    {
        TutoMask.HideMask();
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        PopUpManager.Instance.ShowDialog(GetDialog("inboxTuto2"), onAfterWelcomeInboxComplete);
        NextSubStep();
    }

    /// <summary>
    /// Switches the tracked button to accept-all, so the shared click handler detaches from the
    /// right one, and advances another substep.
    /// </summary>
    void onAfterWelcomeInboxComplete(object sender, EventArgs e)
    {
        _inboxMenu = MenuManager.Instance.CurrentMenu as InboxMenuScript;
        _currentInboxButton = _inboxMenu.AcceptAllGiftButton;
        _inboxMenu.AcceptAllGiftButton.onClick.AddListener(InboxTutoButtonClicked);
        TutoMask.ShowTutoMaskWithClick(_inboxMenu.AcceptAllGiftButton.transform as RectTransform, null, default(Vector2), TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        NextSubStep();
    }

    /// <summary>
    /// Each click of the inbox button or the accept-all button advances one substep.
    /// </summary>
    void InboxTutoButtonClicked()
    {
        if (_currentInboxButton != null)
        {
            _currentInboxButton.onClick.RemoveListener(InboxTutoButtonClicked);
        }
        TutoMask.HideMask();
        NextSubStep();
    }

    /// <summary>
    /// ChangeToGacha sets GachaRail (substep 0, saved) and starts the gacha rail at once.
    /// </summary>
    public void StartChangeToGachaTuto()
    {
        PopUpManager.Instance.ShowDialog(GetDialog("inboxTuto3"), ChangeToGacha);
    }

    void ChangeToGacha(object sender, EventArgs e)
    {
        TutoMask.HideMask();
        SetState(TutorialStep.GachaRail);
        StartGachaTutorial();
    }
    #endregion

    #region Next Dungeon
    /// <summary>
    /// Reassigned at each next-dungeon step, so NextDungeonButtonClicked always detaches from the
    /// button of the current step.
    /// </summary>
    Button _NextDungeonCurrentStepButton;
    GameObject _NextDungeonFirstItem;
    AllySelectionMenu _allySelectionMenu;

    /// <summary>
    /// Leaves only the second footer flag on while dialog nextDungeon1 is shown.
    /// </summary>
    public void StartNextDungeonTutorial()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, true, false, false, false, false);
        PopUpManager.Instance.ShowDialog(GetDialog("nextDungeon1"), onAfterNextDungeonDialogComplete);
    }
    /// <summary>
    /// Also the callback of StartSecondDungeonTutorial. It highlights DungeonButton and advances
    /// one substep.
    /// </summary>
    void onAfterNextDungeonDialogComplete(object sender, EventArgs e)
    {
        _NextDungeonCurrentStepButton = MenuManager.Instance.FooterPanel.DungeonButton;
        TutoMask.ShowTutoMaskWithClick(_NextDungeonCurrentStepButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _NextDungeonCurrentStepButton.onClick.AddListener(NextDungeonButtonClicked);
        NextSubStep();
    }

    /// <summary>
    /// Removes itself from the current step's button, hides the mask and advances one substep.
    /// </summary>
    void NextDungeonButtonClicked()
    {
        _NextDungeonCurrentStepButton.onClick.RemoveListener(NextDungeonButtonClicked);
        TutoMask.HideMask();
        NextSubStep();
    }

    public void OnArrivedInCampaignMenu(GameObject firstCampaignItem)
    {
        _NextDungeonFirstItem = firstCampaignItem;
        PopUpManager.Instance.ShowDialog(GetDialog("nextDungeon2"), OnCampaignMenuDialogComplete);
    }
    /// <summary>
    /// The stored item must carry a CampaignMenuItemScript, whose Button becomes the next target.
    /// </summary>
    void OnCampaignMenuDialogComplete(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        TutoMask.ShowTutoMaskWithClick(_NextDungeonFirstItem.transform as RectTransform, null, default(Vector3), TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _NextDungeonCurrentStepButton = _NextDungeonFirstItem.GetComponent<CampaignMenuItemScript>().Button;
        _NextDungeonCurrentStepButton.onClick.AddListener(NextDungeonButtonClicked);
        NextSubStep();
    }

    /// <summary>
    /// Highlights the movable panel of the first dungeon item, while the click is read from its
    /// CampaignDetailMenuItemScript.Button.
    /// </summary>
    public void OnArrivedInCampaignDetailMenu(GameObject firstDungeonItem)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        _NextDungeonFirstItem = firstDungeonItem;
        CampaignDetailMenuItemScript menu = _NextDungeonFirstItem.GetComponent<CampaignDetailMenuItemScript>();
        TutoMask.ShowTutoMaskWithClick(menu.GetMovablePanel().transform as RectTransform, null, 
            new Vector2(213, -104) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _NextDungeonCurrentStepButton = _NextDungeonFirstItem.GetComponent<CampaignDetailMenuItemScript>().Button;
        _NextDungeonCurrentStepButton.onClick.AddListener(NextDungeonButtonClicked);
        NextSubStep();
    }

    /// <summary>
    /// Every ally item gets ArrivedTeamSelectHandler, so any choice continues the rail. The hint
    /// mask covers a temporary rectangle spanning the list and three hands mark rows.
    /// </summary>
    public void OnArrivedInAllySelectionMenu()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        _allySelectionMenu = MenuManager.Instance.CurrentMenu as AllySelectionMenu;

        GameObject maskObj = GetMaskFromItem(_allySelectionMenu.ItemGameObjects);

        //Add Click Events
        foreach (GameObject item in _allySelectionMenu.ItemGameObjects)
        {
            item.GetComponent<Button>().onClick.AddListener(ArrivedTeamSelectHandler);
        }

        //Add mask
        TutoMask.ShowTutoMask(maskObj.transform as RectTransform, false, false, "tutohint_allyselect", TutorialMask.HintTextPosition.Relative,
            -500f, 0f, 0.2f, 0.6f, default(Vector2));
        // The temporary rectangle is destroyed right after ShowTutoMask is called; Unity performs
        // Destroy at the end of the frame.
        GameObject.Destroy(maskObj);
        //Add Hands
        TutoMask.AddHand(new Vector2(225, 125) * MenuManager.ReScaleFactor, new Vector3(0.7f, 0.7f, 1f));
        TutoMask.AddHand(new Vector2(225, 0) * MenuManager.ReScaleFactor, new Vector3(0.7f, 0.7f, 1f));
        TutoMask.AddHand(new Vector2(225, -125) * MenuManager.ReScaleFactor, new Vector3(0.7f, 0.7f, 1f));

        NextSubStep();
    }

    /// <summary>
    /// The first ally click hides the mask and removes the listener from every item.
    /// </summary>
    void ArrivedTeamSelectHandler()
    {
        TutoMask.HideMask();
        foreach (GameObject item in _allySelectionMenu.ItemGameObjects)
        {
            item.GetComponent<Button>().onClick.RemoveListener(ArrivedTeamSelectHandler);
        }
    }

    /// <summary>
    /// Needs at least two items because items[1] is read. An empty prefab is parented to that item,
    /// given its width and the item height times the item count, and placed at the item's local
    /// origin. Example: 3 items 120 units high give a 360-unit-high rectangle.
    /// </summary>
    GameObject GetMaskFromItem(List<GameObject> items)
    {
        RectTransform itemRT = items[1].transform as RectTransform;
        GameObject maskObj = Utils.InstantiatePrefab("EmptyPrefab", itemRT, Vector3.zero);
        RectTransform maskRT = maskObj.transform as RectTransform;
        maskRT.sizeDelta = new Vector2(itemRT.rect.width, itemRT.rect.height * items.Count);
        maskObj.transform.localPosition = Vector2.zero;
        return maskObj;
    }

    /// <summary>
    /// Advances the substep as dialog nextDungeon4 opens.
    /// </summary>
    public void OnArrivedInTeamSelectionScreen()
    {
        TutoMask.HideMask();
        PopUpManager.Instance.ShowDialog(GetDialog("nextDungeon4"), OnTeamSelectionDialogComplete);
        NextSubStep();
    }
    /// <summary>
    /// Turns every footer flag off and highlights the team menu's _startButton. Its click runs
    /// through NextDungeonButtonClicked.
    /// </summary>
    void OnTeamSelectionDialogComplete(object sender, EventArgs e)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        TeamSelectionMenu menu = MenuManager.Instance.CurrentMenu as TeamSelectionMenu;
        _NextDungeonCurrentStepButton = menu._startButton;
        menu._startButton.onClick.AddListener(NextDungeonButtonClicked);
        TutoMask.ShowTutoMaskWithClick(menu._startButton.transform as RectTransform, null, new Vector2(115, -29) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
    }
    #endregion

    #region Event Tutorial

    Button _eventSpecialTab;
    Button _storyTab;
    public bool EventTutoStarted = false;
    /// <summary>
    /// Caches the special and story tabs of the campaign subheader and disables the story tab. The
    /// first time, it records EventTuto and stores EventsUnlockDate as the current UTC time, so
    /// IsEventUnlocked is already true while the tutorial is shown.
    /// </summary>
    public void StartEventTutorial()
    {
        AnalyticsManager.Instance.TrackDesign("EventTutoStart");
        _eventSpecialTab = (MenuManager.Instance.CurrentMenu as CampaignMenuScript).SubheaderScript.SpecialTab;
        _storyTab = (MenuManager.Instance.CurrentMenu as CampaignMenuScript).SubheaderScript.StoryTab;

        _storyTab.interactable = false;

        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false);
        PopUpManager.Instance.ShowDialog(GetDialog("EventTuto1"), onEventDialogComplete);

        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("EventTuto"))
        {
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("EventTuto");
            ProgressionManager.Instance.PlayerData.EventsUnlockDate = DateTime.UtcNow;
        }
    }
    void onEventDialogComplete(object sender, EventArgs e)
    {
        // The highlight targets the child Image found under the name "Mask" inside the special
        // tab, not the tab itself.
        Image imgMask = Utils.FindComponent<Image>(_eventSpecialTab.gameObject, "Mask");

        TutoMask.ShowTutoMaskWithClick(imgMask.transform as RectTransform, null, new Vector2(22, -10) * MenuManager.ReScaleFactor,
            TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _eventSpecialTab.onClick.AddListener(HandleEventTabClicked);
    }

    /// <summary>
    /// Removes its own listener, restores all six footer flags and both tabs, clears
    /// EventTutoStarted, syncs communications, saves and flags the mission return.
    /// </summary>
    void HandleEventTabClicked()
    {
        _eventSpecialTab.onClick.RemoveListener(HandleEventTabClicked);
        TutoMask.HideMask();
        PopUpManager.Instance.ShowDialog(GetDialog("EventTuto2"));
        MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);

        _storyTab.interactable = true;
        _eventSpecialTab.interactable = true;

        EventTutoStarted = false;
        ProgressionManager.Instance.SyncCommunications();

        ProgressionManager.Instance.SaveProgressionToDisk();

        FlagDungeonReturnDone();
    }

    public bool IsEventUnlocked()
    {
        return Instance.IsFirstTimeTutoPlayed("EventTuto");
    }

    /// <summary>
    /// A negative UnlockEventsAtCampaign counts as 0. It is false when chapter 0 has no progression
    /// or no campaign is current. Otherwise it needs TutorialComplete, events still locked, a
    /// cleared mission not yet through its return flow, and a first chapter with at least that many
    /// campaigns. Example: a threshold of 3 with 2 campaigns gives false.
    /// </summary>
    public bool CheckEventsTutoTrigger()
    {
        int conditionCampaign = Mathf.Max(0, GlobalGameConfigManager.Instance.GameConfig.UnlockEventsAtCampaign);
        if(ProgressionManager.Instance.PlayerData.GetChapterProgression(0).Count <= 0 || CampaignsDefinitionManager.Instance.CurrentCampaign == null)
        {
            return false;
        }
        ChapterProgression prog = ProgressionManager.Instance.PlayerData.GetChapterProgression(0)[0];

        bool result = StateIs(TutorialStep.TutorialComplete) && !Instance.IsEventUnlocked() && MenuManager.Instance.CurrentMissionRecord != null &&
            MenuManager.Instance.CurrentMissionRecord.Cleared && !MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed && prog.Campaigns.Count >= conditionCampaign;

        return result;
    }

    #endregion

    #region Monster Box Full Tuto
    public bool IsMonsterBoxFullStarted = false;
    /// <summary>
    /// The local tutoComplete is true when MonsterBoxFullTuto has not been played. The trigger also
    /// needs a cleared mission not yet through its return flow whose record has MonsterRoomMissing
    /// set.
    /// </summary>
    public bool CheckTriggerMonsterBoxFull()
    {
        bool tutoComplete = !IsFirstTimeTutoPlayed("MonsterBoxFullTuto");
        return MenuManager.Instance.CurrentMissionRecord != null && tutoComplete != false && MenuManager.Instance.CurrentMissionRecord.Cleared && !MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed && MenuManager.Instance.CurrentMissionRecord.MonsterRoomMissing;
    }

    /// <summary>
    /// Reuses the evo rail's HandleGoToMonsterMenu to highlight MonstersButton after the first
    /// dialog.
    /// </summary>
    public void StartMonsterBoxFullTuto()
    {
        IsMonsterBoxFullStarted = true;
        PopUpManager.Instance.ShowDialog(GetDialog("MonsterBoxFullTuto1"), HandleGoToMonsterMenu);
    }

    /// <summary>
    /// Finishes at once on arrival: it records the id if missing, saves, flags the mission return
    /// and restores all footer flags while the second dialog is shown.
    /// </summary>
    public void OnArrivedInMonsterMenuWithBoxFull()
    {
        IsMonsterBoxFullStarted = false;
        PopUpManager.Instance.ShowDialog(GetDialog("MonsterBoxFullTuto2"));
        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("MonsterBoxFullTuto"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("MonsterBoxFullTuto");
        ProgressionManager.Instance.SaveProgressionToDisk();

        FlagDungeonReturnDone();

        MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);
    }
    #endregion

    #region Monster Not Unchained Tutorial

    /// <summary>
    /// Requires a state at or past WaitForEnoughMonsters but not FusionTutoRail, a cleared mission
    /// before its return flow, an unplayed tutorial and no BonusLoot on the current maze
    /// progression. That progression must not be null.
    /// </summary>
    public bool CheckNotUnchainedTriggerCondition()
    {
        MazeProgression currentMazeProg = ProgressionManager.Instance.GetCurrentMazeProgression();
        return StateIsHigherOrEqualThan(TutorialStep.WaitForEnoughMonsters) && !StateIs(TutorialStep.FusionTutoRail) && MenuManager.Instance.CurrentMissionRecord != null && MenuManager.Instance.CurrentMissionRecord.Cleared
                            && !MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed && !IsFirstTimeTutoPlayed("MonsterNotUnchainedTutorial") && !currentMazeProg.BonusLoot;
    }

    GameObject _attractTarget;
    Utils.CallbackHandler _notUnchainedCallback;
    int _indexOriginalItem;

    /// <summary>
    /// Scrolls the current list menu to the locked item, shows the dialog there, scrolls back to
    /// indexOriginalItem and then runs the end handler. The callback and index are stored first
    /// because the later steps read them from fields.
    /// </summary>
    public void ShowNotUnchainedTuto(Transform lockedMonster, int indexLockedItem, int indexOriginalItem, Utils.CallbackHandler callback)
    {
        _attractTarget = lockedMonster.gameObject;
        _notUnchainedCallback = callback;
        _indexOriginalItem = indexOriginalItem;
        MenuListScript menu = MenuManager.Instance.CurrentMenu as MenuListScript;
        menu.ScrollTo(indexLockedItem, 0.35f, 0.1f, HandleFocuOnObjectDone);
    }

    /// <summary>
    /// The attract target is cleared right after it is handed to PopUpManager, so it holds no
    /// object past the dialog.
    /// </summary>
    void HandleFocuOnObjectDone(object sender)
    {
        PopUpManager.Instance.SetAttractToGameObject(_attractTarget);
        PopUpManager.Instance.ShowDialog(GetDialog("MonsterNotUnchainedTutorial"), HandleReScrollToTop, null, false);
        _attractTarget = null;
    }

    private void HandleReScrollToTop(object sender, EventArgs e)
    {
        MenuListScript menu = MenuManager.Instance.CurrentMenu as MenuListScript;
        menu.ScrollTo(_indexOriginalItem, 0.25f, 0.1f, HandleNotUnchainedEnd);
    }

    /// <summary>
    /// The caller's callback runs after the id is recorded, progress is saved and the mission is
    /// flagged. A null callback is skipped.
    /// </summary>
    private void HandleNotUnchainedEnd(object sender)
    {
        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains("MonsterNotUnchainedTutorial"))
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add("MonsterNotUnchainedTutorial");
        ProgressionManager.Instance.SaveProgressionToDisk();

        FlagDungeonReturnDone();

        if (_notUnchainedCallback != null)
        {
            _notUnchainedCallback(this);
        }
        MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);
    }
    #endregion

    #region Flow
    /// <summary>
    /// Once set, the post-mission checks that require an unpassed return flow return false for this
    /// mission record. Without a current record nothing changes.
    /// </summary>
    void FlagDungeonReturnDone()
    {
        if (MenuManager.Instance.CurrentMissionRecord != null)
            MenuManager.Instance.CurrentMissionRecord.DungeonReturnFlowPassed = true;
    }

    #endregion

    #region Tutorial Reward

    private void OnAfterTutorialEndDialogComplete(object sender, EventArgs e)
    {
        Utils.ProceedToGameReboot(false, false);
    }

    /// <summary>
    /// The TutorialReward flag is set before the message is built, so the reward is sent at most
    /// once per saved progression. The inbox message carries a Diamond valuable whose amount comes
    /// from GameConfig. It is saved before the dialog, and the dialog runs the given callback,
    /// which may be null.
    /// </summary>
    public void OnFullInstallCompleted(EventHandler dialogueCompleteCallback)
    {
        if (TutorialManager.Instance.IsFirstTimeTutoPlayed("TutorialReward"))
        {
            return;
        }

        TutorialManager.Instance.SetFirstTimeTutorial("TutorialReward", true);
        MessageModel mess = new MessageModel();
        mess.Title = "tutorialreward_title";
        mess.Body = "tutorialreward_body";
        mess.Summary = "tutorialreward_summary";
        mess.Gift = new Gift("tutorialReward", new Valuable(ValuableType.Diamond, GlobalGameConfigManager.Instance.GameConfig.HCAmountAfterTutorial), null);
        mess.sentDate = DateTime.UtcNow;
        mess.MsgType = InboxMessageType.Message;
        InboxManager.Instance.SendGameplayMessage(mess);
        ProgressionManager.Instance.SaveProgressionToDisk();
        PopUpManager.Instance.ShowDialog(TutorialManager.Instance.GetDialog("tutorialReward"), dialogueCompleteCallback);
    }
    #endregion

    #region PVP first time
    public void StartPvpTutorial()
    {
        PopUpManager.Instance.ShowDialog(GetDialog("firsttime_openPvp0"), GoToInnMenuForPvpButton);
    }

    /// <summary>
    /// Records TriggerFirstTimePvP so CanStartPVPTuto returns false from then on, leaves only the
    /// first footer flag on and highlights InnButton. The PvP button is masked later, through
    /// NeedApplyTutoMaskToPvpButton.
    /// </summary>
    void GoToInnMenuForPvpButton(object sender, EventArgs e)
    {
        Instance.SetFirstTimeTutorial("TriggerFirstTimePvP", true);
        MenuManager.Instance.FooterPanel.EnableFooterButton(true, false, false, false, false, false);

        _innMenuButton = MenuManager.Instance.FooterPanel.InnButton;
        TutoMask.ShowTutoMaskWithClick(_innMenuButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _innMenuButton.onClick.AddListener(OnArrivedInInnMenu);
        NeedApplyTutoMaskToPvpButton = true;
    }
    public bool NeedApplyTutoMaskToPvpButton = false;
    /// <summary>
    /// Clears the request flag so the mask is applied once. ClickedPvpButton hides it.
    /// </summary>
    public void ShowMaskOnPvPButton(Button pvpbutton)
    {
        NeedApplyTutoMaskToPvpButton = false;
        pvpbutton.onClick.AddListener(ClickedPvpButton);
        TutoMask.ShowTutoMaskWithClick(pvpbutton.transform as RectTransform, null, default(Vector3), TutorialMask.HintTextPosition.Relative, -200f, 0f, 0.2f, 0.6f);
    }

    void ClickedPvpButton()
    {
        TutoMask.HideMask();
    }

    /// <summary>
    /// Returns false for an isolated player, an incomplete tutorial, PvP disabled in the boot data,
    /// an XP level below MinPvPLevel or too few monsters. Otherwise it is true only when neither
    /// PvP first-time id is recorded and a mission record is current.
    /// </summary>
    public bool CanStartPVPTuto()
    {
        ConfigRegistry localRegistry = UpdateManager.GetLocalRegistry();
        if (ProgressionManager.Instance.PlayerProgression.Isolated || !StateIs(TutorialStep.TutorialComplete))
        {
            return false;
        }
        if (!localRegistry.ServerBootData.version.PvPEnabled)
        {
            return false;
        }
        if (ProgressionManager.Instance.PlayerProgression.XpLevel < GlobalGameConfigManager.Instance.GameConfig.MinPvPLevel)
        {
            return false;
        }
        if (!ProgressionManager.Instance.HasEnoughMonstersToEnterPVP())
        {
            return false;
        }
        if (!IsFirstTimeTutoPlayed("TriggerFirstTimePvP") && !IsFirstTimeTutoPlayed("FirstTimePvP") && MenuManager.Instance.CurrentMissionRecord != null)
        {
            return true;
        }
        return false;
    }
    #endregion

    Button _currentGachaButton;
    public bool IsCristalGachaTutoStarted;
    public bool IsFriendGachaTutoStarted;

    #region SECOND DUNGEON
    /// <summary>
    /// Opens with the same dialog id as OnArrivedInCampaignDetailMenuAfterFuse, then reuses the
    /// next-dungeon callback, which highlights DungeonButton and advances a substep.
    /// </summary>
    public void StartSecondDungeonTutorial()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, true, false, false, false, false);
        PopUpManager.Instance.ShowDialog(GetDialog("NewFusionTutoDialog6"), onAfterNextDungeonDialogComplete);
    }
    /// <summary>
    /// Highlights the given campaign item and waits on its Button through NextDungeonButtonClicked.
    /// Unlike OnCampaignMenuDialogComplete, it does not advance the substep here.
    /// </summary>
    public void OnArrivedInCampaignMenuAfterFuse(GameObject item)
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        TutoMask.ShowTutoMaskWithClick(item.transform as RectTransform, null, default(Vector3), TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _NextDungeonCurrentStepButton = item.GetComponent<CampaignMenuItemScript>().Button;
        _NextDungeonCurrentStepButton.onClick.AddListener(NextDungeonButtonClicked);
    }
    /// <summary>
    /// Any ally click continues, as in OnArrivedInAllySelectionMenu, but the hint covers the menu's
    /// Scroll and no hands are added.
    /// </summary>
    public void OnArrivedInAllySelectionMenuFromFuse()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        _allySelectionMenu = MenuManager.Instance.CurrentMenu as AllySelectionMenu;

        //FORCING CLICK
        foreach (GameObject item in _allySelectionMenu.ItemGameObjects)
        {
            item.GetComponent<Button>().onClick.AddListener(ArrivedTeamSelectHandler);
        }
        //ADD HELP HINT
        TutoMask.ShowTutoMask(_allySelectionMenu.Scroll.transform as RectTransform, false, false, "tutohint_allyselect", TutorialMask.HintTextPosition.Relative,
            -650f, 0f, 0.2f, 0.6f, default(Vector2));
    }

    public void OnArrivedInTeamSelectionMenuFromFuse()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
        TeamSelectionMenu menu = MenuManager.Instance.CurrentMenu as TeamSelectionMenu;
        _NextDungeonCurrentStepButton = menu._startButton;
        menu._startButton.onClick.AddListener(NextDungeonButtonClicked);
        TutoMask.ShowTutoMaskWithClick(menu._startButton.transform as RectTransform, null, new Vector2(115, -29) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
    }
    #endregion

    #region SECOND TEAM BUILDING
    /// <summary>
    /// Shared by the team-building, evo and fusion rails. Whichever step assigned it last is the
    /// one its handler detaches from.
    /// </summary>
    Button _TeamSelectButton;

    /// <summary>
    /// Leaves only the third footer flag on during dialog teamBuilding1.
    /// </summary>
    public void StartTeamBuildingRail()
    {
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, true, false, false, false); //Disable others because we are not ready yet
        PopUpManager.Instance.ShowDialog(GetDialog("teamBuilding1"), onAfterTeamBuildingDialogComplete);
    }
    /// <summary>
    /// Highlights MonstersButton and advances one substep.
    /// </summary>
    void onAfterTeamBuildingDialogComplete(object sender, EventArgs e)
    {
        _TeamSelectButton = MenuManager.Instance.FooterPanel.MonstersButton;
        TutoMask.ShowTutoMaskWithClick(_TeamSelectButton.transform as RectTransform, null, new Vector2(22, 34) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _TeamSelectButton.onClick.AddListener(TeamSelectButtonClicked);
        NextSubStep();
    }

    /// <summary>
    /// Stores the team button the monster menu passes in and turns every footer flag off.
    /// </summary>
    public void OnArrivedInMonsterMenu(Button teamButton)
    {
        _TeamSelectButton = teamButton;
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false); //Disable others because we are not ready yet
        TutoMask.ShowTutoMaskWithClick(_TeamSelectButton.transform as RectTransform, null, new Vector2(80, -18) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Inside, 0f, 0f, 0.2f, 0.6f);
        _TeamSelectButton.onClick.AddListener(TeamSelectButtonClicked);
    }

    /// <summary>
    /// Detaches itself, calls ReinitializeTeamsAndInventory on the current PlayerData, hides the
    /// mask and advances one substep.
    /// </summary>
    void TeamSelectButtonClicked()
    {
        _TeamSelectButton.onClick.RemoveListener(TeamSelectButtonClicked);
        ProgressionManager.Instance.ReinitializeTeamsAndInventory(ProgressionManager.Instance.PlayerData, false, false);
        TutoMask.HideMask();

        NextSubStep();
    }

    MonsterBox _monsterBox;
    TeamPanelScript _teamPanel;
    Button _saveTeamButton;

    /// <summary>
    /// True between pointing at the leader and the first click after a leader is placed. It makes
    /// the second branch of HandleCardClicked run once.
    /// </summary>
    bool _isSelectingLeader;
    /// <summary>
    /// Keeps the box and team panel for HandleCardClicked, then shows dialog teamBuilding2.
    /// </summary>
    public void OnArrivedInTeamMenu(MonsterBox box, TeamPanelScript panel)
    {
        _monsterBox = box;
        _teamPanel = panel;
        PopUpManager.Instance.ShowDialog(GetDialog("teamBuilding2"), onAfterTeamBuildingDialog2Complete);
    }

    void onAfterTeamBuildingDialog2Complete(object sender, EventArgs e)
    {
        // Removing the handler before adding it keeps a single subscription even if the dialog
        // callback runs more than once.
        _monsterBox.Grid.CardClickedOnGrid -= HandleCardClicked;
        _monsterBox.Grid.CardClickedOnGrid += HandleCardClicked;

        HandleCardClicked(null, null);
    }

    /// <summary>
    /// Runs after every card click and picks the next hint: choose a leader, then choose members
    /// with a hand, then keep guiding the hand while the team is invalid, and finally highlight the
    /// OK button. firstAvailable is the first unticked index, or 0 when every card is ticked.
    /// </summary>
    void HandleCardClicked(MenuMonsterCardScript sender, MonsterGrid gridSource)
    {
        int firstAvailable = 0;
        for (int j = 0; j < _monsterBox.Grid.NbCard; j++)
        {
            MenuMonsterCardScript auxCard = _monsterBox.Grid.GetCard(0, j);
            if (!auxCard.Ticked)
            {
                firstAvailable = j;
                break;
            }
        }
        if (_teamPanel.Grid.GetCard(0) == null)
        {
            // The leader search starts from card 0 and replaces it only with a strictly higher
            // rarity, so the earliest card wins ties.
            MenuMonsterCardScript cardLeader = _monsterBox.Grid.GetCard(0, 0);
            _isSelectingLeader = true;
            for (int i = 1; i < _monsterBox.Grid.NbCard; i++)
            {
                MenuMonsterCardScript aux = _monsterBox.Grid.GetCard(i);
                if (!_monsterBox.Grid.GetCard(i).Ticked && aux.PlayerMonster.Definition.Rarity.CompareTo(cardLeader.PlayerMonster.Definition.Rarity) > 0)
                    cardLeader = aux;
            }
            TutoMask.ShowTutoMaskWithClick(cardLeader.transform as RectTransform, "tutohint_teambuilding_chooseleader",
            new Vector2(15, -15) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Relative, -333f, 0f, 0.2f, 0.3f);
        }
        else if (_teamPanel.Grid.GetCard(0) != null && _isSelectingLeader)
        {
            _isSelectingLeader = false;
            TutoMask.ShowSimpleTutorialMask(_monsterBox.Grid.transform as RectTransform,
                "tutohint_teambuilding_choosemonster", TutorialMask.HintTextPosition.Relative,
            -333f, 0f, 0.2f, 0.3f);
            TutoMask.DeleteAllHands();
            Vector3 worldPos = _monsterBox.Grid.GetCard(firstAvailable).transform.position;
            Vector3 localPos = TutoMask.transform.InverseTransformPoint(worldPos);
            // The hand position is the first available card's world position turned into the
            // mask's local space, plus an offset scaled by ReScaleFactor.
            TutoMask.AddHand(localPos + new Vector3(15, -15, 0) * MenuManager.ReScaleFactor, new Vector3(1.5f, 1.5f), TutoMask.transform);
        }
        else if (!_teamPanel.IsTeamValid())
        {
            TutoMask.DeleteAllHands();
            Vector3 worldPos = _monsterBox.Grid.GetCard(firstAvailable).transform.position;
            // worldToLocalMatrix.MultiplyPoint gives the same point as InverseTransformPoint in
            // the branch above.
            Vector3 localPos = TutoMask.transform.worldToLocalMatrix.MultiplyPoint(worldPos);
            TutoMask.AddHand(localPos + new Vector3(15, -15, 0) * MenuManager.ReScaleFactor, new Vector3(1.5f, 1.5f), TutoMask.transform);
        }
        else
        {
            // A valid team ends card tracking, and the OK button's click finishes the rail.
            _monsterBox.Grid.CardClickedOnGrid -= HandleCardClicked;
            TeamMenuScript menu = (MenuManager.Instance.CurrentMenu as TeamMenuScript);
            _saveTeamButton = menu.OkButton;
            _saveTeamButton.onClick.AddListener(TeamBuildingFinishedHandle);
            TutoMask.ShowTutoMaskWithClick(_saveTeamButton.transform as RectTransform, "tutohint_teambuilding_saveteam",
                new Vector2(60f, 0f) * MenuManager.ReScaleFactor, TutorialMask.HintTextPosition.Relative, 335f, 0f, 0.2f, 0.3f);
            NextSubStep();
        }
    }

    /// <summary>
    /// Moves to NextDungeonRail (substep 0, saved) and leaves only the second footer flag on for
    /// the next rail.
    /// </summary>
    void TeamBuildingFinishedHandle()
    {
        _saveTeamButton.onClick.RemoveListener(TeamBuildingFinishedHandle);
        TutoMask.HideMask();
        SetState(TutorialStep.NextDungeonRail);
        MenuManager.Instance.FooterPanel.EnableFooterButton(false, true, false, false, false, false);
    }
    #endregion

    #region game loading component
    TutorialManager()
    {
    }

    /// <summary>
    /// Clears only runtime state (cached dialogs, the guide object, movement flags, cached UI
    /// references and rail flags). Step, substep and FirstTimeTutos in PlayerData are left as they
    /// are.
    /// </summary>
    public void ResetForReboot()
    {
        _tutorialDialogs = null;
        ReleaseAriannaGuide();
        _blockNavigation = false;
        _canWalkSwipe = false;
        _canTurnSwipe = false;
        _canWalkTap = false;
        _abilityVignette = null;
        _isInAFight = false;
        _waitToShowAbility = false;
        _numFightAttack = 0;
        TutoFightHandDisabled = false;

        _TeamSelectButton = null;
        _monsterBox = null;
        _teamPanel = null;
        _saveTeamButton = null;
        _isSelectingLeader = false;

        _attractTarget = null;
        _notUnchainedCallback = null;
        _indexOriginalItem = 0;

        EventTutoStarted = false;
        _eventSpecialTab = null;
        _storyTab = null;

        _NextDungeonCurrentStepButton = null;
        _NextDungeonFirstItem = null;
        _allySelectionMenu = null;

        _inboxMenu = null;
        _currentInboxButton = null;
        IsCristalGachaTutoStarted = false;
        IsFriendGachaTutoStarted = false;
        _currentGachaButton = null;

        _innMenuButton = null;
        _inboxButton = null;
        _inboxAcceptAllButton = null;
        _fusionSelectButton = null;
        _fuseButton = null;
        _targetGrid = null;
        _fuelGrid = null;
        _alreadyStartedFusionTutorial = false;
        _ShowedDarumaSelectionDialogue = false;
        InEvoTutorialRail = false;
        DoingFirstTimeMonsterLinker = false;
        _currentEvoButton = null;
        LastEvoFoundList = null;
        LastStarFoundList = null;
        _evoMenu = null;
        _bestEvoMonster = null;
        IsEvoFusionStarted = false;
        IsStarEvoStarted = false;
        _LinkerButton = null;

    }

    /// <summary>
    /// True only at substep 6 of FirstDungeon. onBeforeFirstFightDialogcomplete sets that substep
    /// before the first fight.
    /// </summary>
    public bool IsInFirstFight
    {
        get { return StateIs(TutorialStep.FirstDungeon) && TutorialSubStep == 6; }
    }

    public static TutorialManager Instance
    {
        get { return _instance; }
    }
    /// <summary>
    /// Created when the class is first used. The private constructor keeps this the only instance.
    /// </summary>
    static TutorialManager _instance = new TutorialManager();

    /// <summary>
    /// Reads and writes PlayerData directly; nothing is saved here.
    /// </summary>
    private int TutorialSubStep
    {
        get { return ProgressionManager.Instance.PlayerData.CurrentTutorialSubStep; }
        set { ProgressionManager.Instance.PlayerData.CurrentTutorialSubStep = value; }
    }

    public TutorialMask TutoMask
    {
        get
        {
            return UIComponentManager.Instance.TutorialMask;
        }
    }

    /// <summary>
    /// Increments the substep even when the tutorial is complete, in which case it only adds a log
    /// line. It sends an analytics id of step and substep joined by an underscore, for example
    /// FirstDungeon_7. Unlike SetState it does not save.
    /// </summary>
    public static void NextSubStep()
    {
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            Debug.Log("<color=Orange>TUTO IS COMPLETE</color>");
        }
        ProgressionManager.Instance.PlayerData.CurrentTutorialSubStep = ProgressionManager.Instance.PlayerData.CurrentTutorialSubStep + 1;
        AnalyticsManager.Instance.TrackDesign("TutorialStep", new String[] { "id", ProgressionManager.Instance.PlayerData.CurrentTutorialStep.ToString() + "_" + Instance.TutorialSubStep.ToString() });
        Debug.Log("Tutorial Step : " + ProgressionManager.Instance.PlayerData.CurrentTutorialStep + "_" + Instance.TutorialSubStep);
    }

    public bool StateIsLowerOrEqualThan(TutorialStep step)
    {
        int current = (int)ProgressionManager.Instance.PlayerData.CurrentTutorialStep;
        return current <= (int)step;
    }

    /// <summary>
    /// Returns false before ProgressionManager has loaded, so CanWalkSwipe, CanWalkTap and CanTurn
    /// then depend only on their local flags. The other comparisons do not check loading.
    /// </summary>
    public bool StateIsHigherThan(TutorialStep step)
    {
        if (!ProgressionManager.Instance.IsLoaded)
        {
            return false;
        }
        int current = (int)ProgressionManager.Instance.PlayerData.CurrentTutorialStep;
        return current > (int)step;
    }

    public bool StateIsHigherOrEqualThan(TutorialStep step)
    {
        int current = (int)ProgressionManager.Instance.PlayerData.CurrentTutorialStep;
        return current >= (int)step;
    }

    public bool StateIs(TutorialStep step)
    {
        return step == ProgressionManager.Instance.PlayerData.CurrentTutorialStep;
    }

    public bool SubStateIs(int substate)
    {
        return substate == ProgressionManager.Instance.PlayerData.CurrentTutorialSubStep;
    }

    /// <summary>
    /// Resets the substep to 0 unless one is given, reports the new pair to analytics and saves
    /// with the true argument.
    /// </summary>
    public void SetState(TutorialStep step, int substep = 0)
    {
        ProgressionManager.Instance.PlayerData.CurrentTutorialStep = step;
        ProgressionManager.Instance.PlayerData.CurrentTutorialSubStep = substep;
        AnalyticsManager.Instance.TrackDesign("TutorialStep", new String[] { "id", ProgressionManager.Instance.PlayerData.CurrentTutorialStep.ToString() + "_" + Instance.TutorialSubStep.ToString() });
        Debug.Log("Tutorial Step : " + ProgressionManager.Instance.PlayerData.CurrentTutorialStep + "_" + Instance.TutorialSubStep);
        ProgressionManager.Instance.SaveProgressionToDisk(true);
    }

    /// <summary>
    /// Uses the configured TutorialTeam when it has any monster. Otherwise it builds the built-in
    /// team of five on every call.
    /// </summary>
    public List<PlayerMonster> GetTutorialDungeonMonsters()
    {
        List<PlayerMonster> team = GlobalGameConfigManager.Instance.GameConfig.TutorialTeam;
        if (team == null || team.Count == 0)
        {
            team = new List<PlayerMonster>();
            team.Add(new PlayerMonster("ScarabFire", 0, 1));
            team.Add(new PlayerMonster("MushroomWood", 0, 1));
            team.Add(new PlayerMonster("JellyCubeWater", 0, 1));
            team.Add(new PlayerMonster("FairyWood", 0, 1));
            team.Add(new PlayerMonster("BigCrabFire", 0, 5));
        }

        return team;
    }

    /// <summary>
    /// Replaces the dungeon's common and rare loot with one-element arrays from GameConfig and
    /// copies its bonus loot.
    /// </summary>
    public void SetFirstDungeonLoots(DungeonDefinition dungeon)
    {
        dungeon.CommonLoot = new NPCMonster[] { GlobalGameConfigManager.Instance.GameConfig.TutorialCommonLoot };
        dungeon.RareLoot = new NPCMonster[] { GlobalGameConfigManager.Instance.GameConfig.TutorialRareLoot };
        dungeon.BonusLoot = GlobalGameConfigManager.Instance.GameConfig.TutorialBonusLoot;
    }

    /// <summary>
    /// Loads tutoDialogs.json only while the cache is null. With preloadImages it pre-caches every
    /// dialog on each call, including calls made after the first load.
    /// </summary>
    public void PreLoadTutorialDialogs(bool preloadImages = false)
    {
        if (_tutorialDialogs == null)
        {
            _tutorialDialogs = FileManager.Instance.GetJSONObject<List<TutorialDialogDef>>("Tutorial/tutoDialogs.json");
        }
        if (preloadImages)
        {
            foreach (TutorialDialogDef def in _tutorialDialogs)
            {
                PopUpManager.Instance.PreCacheDialog(def.dialog);
            }
        }
    }

    public void ReleaseTutorialDialogs()
    {
        _tutorialDialogs = null;
    }

    /// <summary>
    /// Loads the dialogs if needed and returns the first definition whose id matches exactly. An
    /// unknown id still yields a one-line bottom dialog built from the id itself, so callers never
    /// get null.
    /// </summary>
    public List<DialogModel> GetDialog(string dialogId)
    {
        PreLoadTutorialDialogs();
        foreach (TutorialDialogDef def in _tutorialDialogs)
        {
            if (def.id == dialogId)
            {
                return def.dialog;
            }
        }

        List<DialogModel> dialog = new List<DialogModel>();
        dialog.Add(new DialogModel(dialogId, "Arianna", "Arianna", DialogPosition.bottom));
        return dialog;
    }

    /// <summary>
    /// Destroys the guide's GameObject and hides the map dot only when a guide exists, so repeated
    /// calls are harmless.
    /// </summary>
    public void ReleaseAriannaGuide()
    {
        if (_ariannaGuide != null)
        {
            GameObject.Destroy((_ariannaGuide as MonoBehaviour).gameObject);
            _ariannaGuide = null;
            UIComponentManager.Instance.AriannaMapDot.SetActive(false);
        }
    }

    /// <summary>
    /// Created on first access from the Resources prefab "AriannaGuide", which also shows the map
    /// dot. ReleaseAriannaGuide undoes both.
    /// </summary>
    public AriannaGuideScript AriannaGuide
    {
        get
        {
            if (_ariannaGuide == null)
            {
                GameObject g = (GameObject.Instantiate(Resources.Load("AriannaGuide")) as GameObject);
                _ariannaGuide = g.GetComponent<AriannaGuideScript>();
                UIComponentManager.Instance.AriannaMapDot.SetActive(true);
            }

            return _ariannaGuide;
        }
    }
    #endregion

    #region first dungeon
    /// <summary>
    /// Prepares the first dungeon: sets the maze to launch, fades to black, switches to the Maze
    /// context and preloads dialogs with images. It then places the guide and resets every movement
    /// permission and the attack counter before play begins.
    /// </summary>
    public static void InitFirstDungeon()
    {
        MenuManager.Instance.MazeToLaunch = CampaignsDefinitionManager.Instance.SetTutorialDungeon();
        UIComponentManager.Instance.TutorialFadePanel.SetColor(Color.black);
        MenuManager.Instance.SwitchToContext("Maze");
        Instance.PreLoadTutorialDialogs(true);
        Instance.AriannaGuide.Goto(-0.3f, 6.5f, 0f, 0f);
        Instance._canWalkTap = false;
        Instance._canWalkSwipe = false;
        Instance._canTurnSwipe = false;
        Instance._waitToShowAbility = false;
        Instance._numFightAttack = 0;
        MenuManager.Instance.CurMazeId = "tutorial_dungeon";
    }

    public List<TutorialDialogDef> _tutorialDialogs;
    public AriannaGuideScript _ariannaGuide;

    /// <summary>
    /// Overrides every other permission: CanMove is false while it is set, in any tutorial state.
    /// </summary>
    bool _blockNavigation;
    bool _canWalkSwipe;
    bool _canTurnSwipe;
    bool _canWalkTap;

    /// <summary>
    /// Past FirstDungeon movement is always allowed; during it, the matching local flag decides.
    /// </summary>
    public bool CanWalkSwipe
    {
        get
        {
            return StateIsHigherThan(TutorialStep.FirstDungeon) || _canWalkSwipe;
        }
    }

    public bool CanWalkTap
    {
        get
        {
            return StateIsHigherThan(TutorialStep.FirstDungeon) || _canWalkTap;
        }
    }

    public bool CanTurn
    {
        get
        {
            return StateIsHigherThan(TutorialStep.FirstDungeon) || _canTurnSwipe;
        }
    }

    /// <summary>
    /// The setter writes the negation into _blockNavigation, so CanMove = false blocks movement and
    /// CanMove = true clears the block without granting any permission.
    /// </summary>
    public bool CanMove
    {
        get
        {
            return !_blockNavigation && (CanWalkTap || CanWalkSwipe || CanTurn);
        }
        set
        {
            _blockNavigation = !value;
        }
    }

    /// <summary>
    /// Looks up MazeScript on the object named "MazeRoot" on every call, and the lookup must find
    /// it.
    /// </summary>
    private void ForceDirection(int direction)
    {
        MazeScript maze = Utils.FindComponent<MazeScript>("MazeRoot");
        maze.ForceDirection(direction);
    }

    /// <summary>
    /// The mask is hidden before the state test, so opening a door hides any tutorial mask in every
    /// state. During FirstDungeon it unlocks all movement, advances one substep and sends the guide
    /// along two queued moves.
    /// </summary>
    public void OpenDoor(int cellX, int cellY)
    {
        TutoMask.HideMask();
        if (StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            return;
        }
        _canWalkTap = true;
        _canWalkSwipe = true;
        _canTurnSwipe = true;
        NextSubStep();
        Instance.AriannaGuide.Goto(24.53f, 30.52f, -0.5f, 0.3f, 0f);
        Instance.AriannaGuide.Goto(39.71f, 30.52f, 0f, 1f, 0.3f);
    }

    /// <summary>
    /// Only chests at cellX 2 or 4 run the script; either one unlocks walking and turning and opens
    /// its own dialog.
    /// </summary>
    public void OpenChest(int cellX, int cellY)
    {
        TutoMask.HideMask();
        if (StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            return;
        }
        if (cellX == 2)
        {
            _canWalkSwipe = true;
            _canTurnSwipe = true;
            PopUpManager.Instance.ShowDialog(GetDialog("firstDungeon6"), onAfterKeyCollectedDialogcomplete);
        }
        else if (cellX == 4)
        {
            _canWalkSwipe = true;
            _canTurnSwipe = true;
            PopUpManager.Instance.ShowDialog(GetDialog("firstDungeon7"), onAfterTreasureCollectedDialogcomplete);
        }
    }

    /// <summary>
    /// Scripted walk of the first dungeon, keyed on the current substep and cell. Only the listed
    /// pairs act, and any other step does nothing beyond hiding the mask. Example trace: at substep
    /// 1 the first step blocks movement and opens firstDungeon3; walkForwardTutorial then moves it
    /// to 2, and reaching cellY 3 queues TurnTutorial, which moves it to 3.
    /// </summary>
    public void MazeStep(int cellX, int cellY, int direction)
    {
        TutoMask.HideMask();
        if (StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            return;
        }
        if (TutorialSubStep == 1)
        {
            _blockNavigation = true;
            PopUpManager.Instance.ShowDialog(GetDialog("firstDungeon3"), onFirstStepDialogcomplete);
        }
        else if (TutorialSubStep == 2 && cellY == 2)
        {
            PopUpManager.Instance.ShowDialog(GetDialog("firstDungeon3_2"));
        }
        else if (TutorialSubStep == 2 && cellY == 3)
        {
            _blockNavigation = true;
            // The turn hint appears 0.2 seconds later, while movement stays blocked until
            // TurnTutorial clears the block.
            CallbackInvoker.Instance.InvokeCallback(TurnTutorial, null, 0.2f);
            Instance.AriannaGuide.Goto(13.37f, 30.53f, 0f, 0.7f, 0f);
            Instance.AriannaGuide.Goto(21.4f, 26.48f, 0f, 0.9f, 0.7f);
        }
        else if (TutorialSubStep == 3 && cellX == 1)
        {
            _canWalkSwipe = true;
            // Moves from substep 3 to 4. onFirstDoorDialogcomplete then moves it to 5, which the
            // fight branch below expects.
            NextSubStep();
            PopUpManager.Instance.ShowDialog(GetDialog("firstDungeon4"), onFirstDoorDialogcomplete);
        }
        else if (TutorialSubStep == 5 && cellX == 2 && cellY == 2)
        {
            InGameHudView.Instance.ShowMonsters();
            _canWalkSwipe = false;
            _canTurnSwipe = false;
            // At this cell the view is turned to direction 2 and walking and turning are locked
            // until the fight dialog chain goes on.
            ForceDirection(2);
            PopUpManager.Instance.ShowDialog(GetDialog("firstDungeon5"), onBeforeFirstFightDialogcomplete);
        }
        else if (TutorialSubStep == 6 && cellX == 2 && cellY == 1)
        {
            _canWalkSwipe = false;
            _canTurnSwipe = false;
            NextSubStep();
            ForceDirection(2);
            TutoMask.ShowTutoMaskWithClick(TutoMask.MoveInDungeonMaskPanel, "tutohint_openchest", default(Vector3));
        }
        else if (TutorialSubStep == 7 && cellX == 2 && cellY == 3)
        {
            _canWalkSwipe = false;
            _canTurnSwipe = false;
            _blockNavigation = true;
            NextSubStep();
            // Navigation stays blocked until the delayed turn to direction 1 runs a quarter second
            // later and releases it.
            CallbackInvoker.Instance.InvokeCallback(DelayedForceDirection1, null, 0.25f);
            TutoMask.ShowTutoMaskWithClick(TutoMask.MoveInDungeonMaskPanel, "tutohint_opendoor", default(Vector3), TutorialMask.HintTextPosition.Inside,
                    0f, 0.55f, 0.2f, 0.6f);
        }
        else if (TutorialSubStep == 9 && cellX == 4 && cellY == 3)
        {
            _canWalkSwipe = false;
            _canTurnSwipe = false;
            _blockNavigation = true;
            NextSubStep();
            // Same pattern as the substep-7 branch, turning to direction 0 after the delay.
            CallbackInvoker.Instance.InvokeCallback(DelayedForceDirection0, null, 0.25f);
            Instance.AriannaGuide.Goto(39.71f, 37.53f, 0.5f, 1.5f, 0f);
            TutoMask.ShowTutoMaskWithClick(TutoMask.MoveInDungeonMaskPanel, "tutohint_openchest", default(Vector3), TutorialMask.HintTextPosition.Inside,
                    0f, 0.55f, 0.2f, 0.6f);
        }
        else if (TutorialSubStep == 10 && cellX == 4 && cellY == 1)
        {
            _canWalkSwipe = false;
            _canTurnSwipe = false;
            NextSubStep();
            ForceDirection(2);
            // The last step before leaving: it moves to the next substep and faces direction 2
            // before the portal dialog.
            PopUpManager.Instance.ShowDialog(GetDialog("firstDungeon8"), onAriannaPortalDialogComplete);
        }
    }

    void DelayedForceDirection1(object context)
    {
        ForceDirection(1);
        _blockNavigation = false;
    }
    void DelayedForceDirection0(object context)
    {
        ForceDirection(0);
        _blockNavigation = false;
    }

    /// <summary>
    /// Moves the guide, then runs walkForwardTutorial one second later, which shows the forward
    /// hint and advances the substep.
    /// </summary>
    void onFirstStepDialogcomplete(object sender, EventArgs e)
    {
        Instance.AriannaGuide.Goto(5.25f, 30.59f, 0f, 1.5f);
        CallbackInvoker.Instance.InvokeCallback(walkForwardTutorial, null, 1f);
        _canWalkTap = true;
    }

    /// <summary>
    /// Switches the guide to spirit form and moves the substep from 4 to 5.
    /// </summary>
    void onFirstDoorDialogcomplete(object sender, EventArgs e)
    {
        Instance.AriannaGuide.SetSpiritForm(true);
        Instance.AriannaGuide.Goto(20.6f, 5.11f, 0f, 1.5f, 0.7f);
        NextSubStep();
    }

    /// <summary>
    /// Moves the substep from 5 to 6, the value IsInFirstFight checks.
    /// </summary>
    void onBeforeFirstFightDialogcomplete(object sender, EventArgs e)
    {
        TutoMask.ShowTutoMaskWithClick(TutoMask.MoveInDungeonMaskPanel, "tutohint_startafight", default(Vector3));
        NextSubStep();
    }

    /// <summary>
    /// Tweens the guide's SpiritFactor to 0.33 over one second with DOTween while the guide moves.
    /// </summary>
    void onAfterKeyCollectedDialogcomplete(object sender, EventArgs e)
    {
        DG.Tweening.DOTween.To(() => { return Instance.AriannaGuide.SpiritFactor; }, (float val) => { Instance.AriannaGuide.SpiritFactor = val; }, 0.33f, 1);
        Instance.AriannaGuide.Goto(18.8f, 27.4f, 0f, 1.5f);
    }

    void onAfterTreasureCollectedDialogcomplete(object sender, EventArgs e)
    {
        Instance.AriannaGuide.Goto(40.84f, 8.98f, 0f, 1.5f);
    }

    /// <summary>
    /// Blocks navigation while the guide moves to the portal. AriannaLeavesTheDungeon lifts the
    /// block one second later.
    /// </summary>
    void onAriannaPortalDialogComplete(object sender, EventArgs e)
    {
        _blockNavigation = true;
        Instance.AriannaGuide.Goto(40f, 0.74f, 0.24f, 1f);
        CallbackInvoker.Instance.InvokeCallback(AriannaLeavesTheDungeon, null, 1f);
    }

    /// <summary>
    /// Teleports the guide out, re-allows tap walking only (swipe and turn stay locked), shows the
    /// leave-dungeon hint and hides the map dot.
    /// </summary>
    void AriannaLeavesTheDungeon(object sender)
    {
        Instance.AriannaGuide.TeleportOut();
        _blockNavigation = false;
        _canWalkSwipe = false;
        _canTurnSwipe = false;
        TutoMask.ShowTutoMaskWithClick(TutoMask.MoveInDungeonMaskPanel, "tutohint_leavedungeon", default(Vector3));
        UIComponentManager.Instance.AriannaMapDot.SetActive(false);
    }

    /// <summary>
    /// Only hides the mask; during FirstDungeon it adds nothing.
    /// </summary>
    public void TurnAction(int direction)
    {
        TutoMask.HideMask();
        if (StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            return;
        }
    }

    bool _isInAFight;

    /// <summary>
    /// A fight at cellX 2 sends the guide to the first fight position, and any other cell sends it
    /// to the second.
    /// </summary>
    public void StartFight(int cellX, int cellY)
    {
        TutoMask.HideMask();
        if (StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            return;
        }
        _isInAFight = true;
        if (cellX == 2)
        {
            Instance.AriannaGuide.Goto(20.6f, 5.11f, 10f, 1.5f, 0.5f);
        }
        else
        {
            Instance.AriannaGuide.Goto(40.84f, 8.98f, 10f, 1.5f, 0.5f);
        }
    }

    /// <summary>
    /// After the cellX 2 fight walking and turning return. After any other fight navigation is
    /// blocked for one second until AriannaReappears runs.
    /// </summary>
    public void EndFight(int cellX, int cellY)
    {
        TutoMask.HideMask();
        if (StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            return;
        }
        _isInAFight = false;
        if (cellX == 2)
        {
            _canWalkSwipe = true;
            _canTurnSwipe = true;
            Instance.AriannaGuide.Goto(20.6f, 5.11f, 0f, 1.5f);
        }
        else
        {
            _blockNavigation = true;
            CallbackInvoker.Instance.InvokeCallback(AriannaReappears, null, 1f);
            Instance.AriannaGuide.Goto(40f, 4.76f, 0f, 1f);
        }
    }

    void AriannaReappears(object context = null)
    {
        _blockNavigation = false;
        Instance.AriannaGuide.SetSpiritForm(false);
    }

    /// <summary>
    /// Public callback that also advances the substep each time it runs.
    /// </summary>
    public void walkForwardTutorial(object context = null)
    {
        TutoMask.ShowTutoMaskWithClick(TutoMask.MoveInDungeonMaskPanel, "tutohint_goforward", default(Vector3));
        _blockNavigation = false;
        _canWalkTap = true;
        NextSubStep();
    }

    /// <summary>
    /// Shows the swipe hint, lifts the navigation block, allows turning and advances one substep.
    /// </summary>
    void TurnTutorial(object context)
    {
        TutoMask.ShowTutoMaskWithSwipe(TutoMask.MoveInDungeonMaskPanel, "tutohint_goright");
        _blockNavigation = false;
        _canTurnSwipe = true;
        NextSubStep();
    }

    GameObject _abilityVignette;

    /// <summary>
    /// Acts only during FirstDungeon: it blocks navigation, keeps the ability vignette and explains
    /// it.
    /// </summary>
    public void AbilityReady(GameObject gameObject)
    {
        if (StateIs(TutorialStep.FirstDungeon))
        {
            _blockNavigation = true;
            _abilityVignette = gameObject;
            PopUpManager.Instance.ShowDialog(GetDialog("abilityTutorial2"), afterAbilityTutorial);
        }
    }

    /// <summary>
    /// In a fight it highlights the stored vignette. Outside a fight it only lifts the block set by
    /// AbilityReady.
    /// </summary>
    void afterAbilityTutorial(object sender, EventArgs e)
    {
        if (_isInAFight)
        {
            TutoMask.ShowTutoMaskWithClick(_abilityVignette.transform as RectTransform, "tutohint_trigger_ability", Vector2.zero, TutorialMask.HintTextPosition.Middle);
        }
        else
        {
            _blockNavigation = false;
        }
    }

    /// <summary>
    /// Lifts the mask and the navigation block only during FirstDungeon.
    /// </summary>
    public void TriggerAbility()
    {
        if (StateIs(TutorialStep.FirstDungeon))
        {
            TutoMask.HideMask();
            _blockNavigation = false;
        }
    }

    /// <summary>
    /// Shows the movement panel mask without hint text; it does not read sender.
    /// </summary>
    public void MoveReminderTuto(object sender)
    {
        Debug.Log("TODO : Check WALL to display good picto");
        TutoMask.ShowSimpleTutorialMask((TutoMask.MoveInDungeonMaskPanel) as RectTransform, null, TutorialMask.HintTextPosition.Inside,
                    0f, 0f, 0.2f, 0.6f);
    }

    /// <summary>
    /// Counts player attacks in the first dungeon. InitFirstDungeon resets it, and attacks outside
    /// the first fight also count.
    /// </summary>
    int _numFightAttack = 0;

    public bool TutoFightHandDisabled = false;

    /// <summary>
    /// Only the second counted attack while IsInFirstFight opens the fight dialog. The test is for
    /// equality, so later attacks never reopen it, and the finger hints stay hidden until the
    /// dialog closes.
    /// </summary>
    public void OnPlayerAttack(int cellX, int cellY)
    {
        if (StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            return;
        }
        _numFightAttack++;
        if (TutorialManager.Instance.IsInFirstFight && _numFightAttack == 2)
        {
            PopUpManager.Instance.ShowDialog(GetDialog("FirstFight"), reDisplayFightHands);
            TutoFightHandDisabled = true;
            InGameHudView.Instance.ClearTutoFingers();
        }
    }

    void reDisplayFightHands(object sender, EventArgs e)
    {
        TutoFightHandDisabled = false;
        InGameHudView.Instance.UpdateTutoFingers(false);
    }

    /// <summary>
    /// In a fight it masks the cards zone and adds the hold-click widget, then waits for
    /// AbilityShown. Outside a fight it only lifts the navigation block.
    /// </summary>
    void onAbilityPressTutorial(object sender, EventArgs e)
    {
        if (_isInAFight)
        {
            TutoMask.ShowSimpleTutorialMask(UIComponentManager.Instance.CardsZone.transform as RectTransform, "tutohint_show_ability", TutorialMask.HintTextPosition.Middle, 0f, 0f, 0.2f, 0.6f);
            TutoMask.AddTutoWidget("Tutorial/HoldClickTuto", Vector2.zero);
            _waitToShowAbility = true;
        }
        else
        {
            _blockNavigation = false;
        }
    }
    bool _waitToShowAbility;

    /// <summary>
    /// Acts only after onAbilityPressTutorial has armed _waitToShowAbility, then disarms it.
    /// </summary>
    public void AbilityShown()
    {
        if (_waitToShowAbility)
        {
            _waitToShowAbility = false;
            TutoMask.HideMask();
            _blockNavigation = false;
        }
    }

    /// <summary>
    /// While a popup is open it returns false and, when a callback is given, subscribes it to that
    /// popup's PopUpClosed so the caller can try again; each such call adds the callback once more.
    /// Otherwise hands may show past the first dungeon or outside the first fight, as long as no
    /// tutorial mask is active.
    /// </summary>
    public bool CanShowHands(PopUpGeneric.CallbackHandler callback = null)
    {
        if (PopUpManager.Instance.CurrentPopUp != null)
        {
            if (callback != null)
                PopUpManager.Instance.CurrentPopUp.PopUpClosed += callback;
            return false;
        }
        if ((StateIsHigherThan(TutorialStep.FirstDungeon) || !IsInFirstFight) && !TutoMask.IsActive)
        {
            return true;
        }
        return false;
    }
    #endregion

    #region FirstTimeTutorial
    /// <summary>
    /// Records the id before showing the dialog, so each id plays once per save and later calls
    /// return false. The dialog id is the tutorial id with "firsttime_" in front; for example, an
    /// id "X" opens dialog "firsttime_X".
    /// </summary>
    public bool ShowFirstTimeTutorial(string tutoID, EventHandler dialogCompleteHandler = null)
    {
        if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains(tutoID))
        {
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add(tutoID);
            PopUpManager.Instance.ShowDialog(GetDialog("firsttime_" + tutoID), dialogCompleteHandler);
            return true;
        }
        return false;
    }

    /// <summary>
    /// False removes the first occurrence of the id. True adds it only when missing, which keeps
    /// FirstTimeTutos free of duplicates.
    /// </summary>
    public void SetFirstTimeTutorial(string tutoID, bool value)
    {
        if (!value)
        {
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Remove(tutoID);
        }
        else if (!ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains(tutoID))
        {
            ProgressionManager.Instance.PlayerData.FirstTimeTutos.Add(tutoID);
        }
    }

    public bool IsFirstTimeTutoPlayed(string tutoID)
    {
        return ProgressionManager.Instance.PlayerData.FirstTimeTutos.Contains(tutoID);
    }
    #endregion
}

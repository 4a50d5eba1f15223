using System;
using System.Collections.Generic;
using System.Linq;
using Amazing.Maze_Generator;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Issue 12: the campaign menu, starting a dungeon, a dungeon run and what follows it, raids, events, the tutorial.
public class DungeonTests
{
    const string FirstDungeon = "ch01_cp01_dg_01";

    [Fact]
    public void TheTutorialsFirstDungeonPlaysThroughAndHandsOnToTheInboxRail()
    {
        using var game = new GameHarness();
        MazeScript maze = Boot(game);
        Assert.Equal("tutorial_dungeon", MenuManager.Instance.CurMazeId);

        // The scripted path: up the left corridor, right to the door, down through the first fight to the key chest,
        // back up through the door, the treasure chest, down through the second fight to the exit.
        var route = new[] { (0, 3), (2, 3), (2, 0), (2, 3), (4, 3), (4, 4), (4, 0) };
        Assert.True(PlayRoute(game, maze, route), "the first dungeon was not played to its exit: " + TutorialState());

        // The score card and the unboxing follow; then the home screen and the inbox rail.
        Assert.True(game.RunUntil(() => { TapThroughResults(); return IsMenu("InnMenu") && TutorialManager.Instance.StateIs(TutorialStep.InboxMenuRail); }, 30),
            "the first dungeon did not hand on to the inbox rail: " + TutorialState());
        PlayerProgressionModel player = ProgressionManager.Instance.PlayerProgression;
        Assert.True(player.Coins > 0, "the run's gold was not credited");
        // Each kill and the gold chest drop a box (Tutorial/tutoDungeon.json): their monsters are in the inventory.
        Assert.Equal(4, player.CompressedData.MonstersInventory.Count);
        Assert.Contains(player.CompressedData.MonstersInventory, m => m.MonsterId == GlobalGameConfigManager.Instance.GameConfig.TutorialCommonLoot.MonsterId
            || m.MonsterId == GlobalGameConfigManager.Instance.GameConfig.TutorialRareLoot.MonsterId);
        // The inbox rail starts on the home screen: its dialog, then the mask on the inbox button.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return TutorialManager.Instance.TutoMask.MaskEnabled; }, 10), "the inbox rail did not start");
    }

    [Fact]
    public void TheCampaignMenuListsTheSelectedModesCampaignsAndLocksTheModesNotReached()
    {
        using var game = new GameHarness();
        CampaignMenuScript menu = (CampaignMenuScript)BootPastTheTutorial(game, "CampaignMenu");

        // Normal mode: the first chapter with its one unlocked campaign and its counts.
        CampaignMenuItemScript item = Assert.Single(menu.ItemGameObjects).GetComponent<CampaignMenuItemScript>();
        Assert.Equal("ch01_cp01", item.CampaignDef.Id);
        Assert.Equal(string.Format(LocalizationManager.Instance.Localize("campaignmenu_dungeoncleared_number"), 0, 4),
            item.transform.Find("Panel/DungeonCleared").GetComponent<Text>().text);
        // The modes: the hard one says it is locked.
        DifficultyComboScript combo = menu.GetComponentInChildren<DifficultyComboScript>(true);
        DifficultyElementScript[] modes = combo.Root.GetComponentsInChildren<DifficultyElementScript>(true);
        Assert.Equal(2, modes.Length);
        Assert.True(modes[0].Interactable);
        Assert.False(modes[1].Interactable);
        Assert.Equal(LocalizationManager.Instance.Localize("locked_mode_1"), modes[1].TextLockedObject.text);

        // Once unlocked, the hard mode lists its own first campaign, open because the normal one is.
        ProgressionManager.Instance.PlayerData.UnlockedDifficulties = 1;
        combo.UpdateAccessibility();
        modes[1].OnButtonClicked();
        Assert.Equal(1, ProgressionManager.Instance.PlayerData.SelectedDifficulty);
        Assert.True(game.RunUntil(() => !menu.CurrentlyChanging, 5));
        menu.ItemGameObjects.Single().GetComponent<CampaignMenuItemScript>().Button.onClick.Invoke();
        Assert.True(game.RunUntil(() => IsMenu("CampaignDetailMenu"), 10), "the hard campaign did not open: " + TutorialState());
        Assert.Equal("ch01_cp01", CampaignsDefinitionManager.Instance.CurrentCampaign.Id);
    }

    [Fact]
    public void StartingADungeonGoesThroughTheAllyAndTeamSelectionSpendsItsEnergyAndLaunchesTheMaze()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu");
        long energy = ProgressionManager.Instance.PlayerData.CurrentEnergy;

        MazeScript maze = StartDungeon(game, FirstDungeon);

        Assert.True(maze.IsRunning);
        Assert.Equal(FirstDungeon, MenuManager.Instance.CurMazeId);
        Assert.Equal(energy - CampaignsDefinitionManager.Instance.CurrentDungeon.EnergyForCurrentDifficulty, ProgressionManager.Instance.PlayerData.CurrentEnergy);
        // The team's four and the chosen ally's leader.
        Assert.Equal(5, InGameHudView.Instance.Cards.Count);
        Assert.Equal(FriendManager.Instance.SelectedAlly.leaderMonster, InGameHudView.Instance.MonsterTeam[TeamDefinition.FriendIdx]);
        Assert.Equal(FightManager.Instance.GetTeamHP(), InGameHudView.Instance.HpLeft);
    }

    [Fact]
    public void ADungeonsStartAsksForARefillWhenTheEnergyIsShortAndAboutTheBoxWhenItIsNearlyFull()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu");
        CampaignDetailMenuItemScript item = OpenDungeonItem(game, FirstDungeon);
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        int energy = (int)data.CurrentEnergy;

        // Short of energy: the refill pop-up, nothing spent, no other screen.
        data.RemoveEnergy(energy - 1);
        item.Button.onClick.Invoke();
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp is RefillEnergyPopUp && PopUpManager.Instance.CurrentPopUp.IsReady, 5), "no refill pop-up");
        Assert.Equal(1, data.CurrentEnergy);
        Assert.Equal("CampaignDetailMenu", MenuManager.Instance.CurrentMenu.name);
        ((RefillEnergyPopUp)PopUpManager.Instance.CurrentPopUp).QuitAction();
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5));

        // Enough energy but the box nearly full: the question; going on anyway leads to the ally selection.
        data.AddEnergy(energy - 1);
        while (!ProgressionManager.Instance.IsMonsterInventoryNearlyFull())
            Assert.True(data.AddMonster(new PlayerMonster("ScarabFire"), false));
        item.Button.onClick.Invoke();
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp is MonsterBoxFullPopUp && PopUpManager.Instance.CurrentPopUp.IsReady, 5), "no full-box question");
        game.RunUntil(() => false, 0.2f);
        PopUpManager.Instance.CurrentPopUp.transform.Find("PopUp/DeclineButton").GetComponent<Button>().onClick.Invoke();
        ShowMenu(game, "AllySelectionMenu", "declining did not go on to the ally selection: " + TutorialState());
    }

    [Fact]
    public void AClearedRunCreditsItsLootUnlocksTheNextDungeonAndReturnsToTheCampaign()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu");
        MazeScript maze = StartDungeon(game, FirstDungeon);
        long coins = ProgressionManager.Instance.PlayerProgression.Coins, xp = (long)ProgressionManager.Instance.PlayerData.Xp;
        int monsters = ProgressionManager.Instance.PlayerData.MonstersInventory.Count;
        MazeFloor floor = maze.Maze.Floors[0];
        MazeCell exit = floor.Cells.SelectMany(c => c).Single(c => c.room != null && c.room.Name == RoomDefinition.ExitName);

        // Every chest, then the exit.
        var route = floor.Cells.SelectMany(c => c).Where(c => c.chest != null).Select(c => (c.X, c.Y)).Append((exit.X, exit.Y)).ToArray();
        Assert.True(PlayRoute(game, maze, route), "the run did not end: " + TutorialState());
        MissionRecord record = MenuManager.Instance.CurrentMissionRecord;
        Assert.True(record.Cleared);

        Assert.True(game.RunUntil(() => { TapThroughResults(); return IsMenu("CampaignDetailMenu"); }, 30), "the run did not return to the campaign: " + TutorialState());
        MazeProgression progression = CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(FirstDungeon);
        Assert.True(progression.Cleared);
        Assert.Equal(route.Length - 1, progression.OpenedChests.Count);
        Assert.Equal("ch01_cp01_dg_02", record.DungeonUnlocked.Id);
        Assert.NotNull(CampaignsDefinitionManager.Instance.GetDungeonProgressionByID("ch01_cp01_dg_02"));
        Assert.Equal(coins + (long)record.GoldAmount, (long)ProgressionManager.Instance.PlayerProgression.Coins);
        Assert.True((long)ProgressionManager.Instance.PlayerData.Xp > xp, "the kills' XP was not credited");
        Assert.Equal(monsters + (long)record.CommonLootNb + (long)record.RareLootNb, ProgressionManager.Instance.PlayerData.MonstersInventory.Count);
        Assert.Equal(2, ((CampaignDetailMenuScript)MenuManager.Instance.CurrentMenu).ItemGameObjects.Count);
    }

    [Fact]
    public void ATeamThatDoesNotFightBackLosesTheRunAndUnlocksNothing()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu");
        MazeScript maze = StartDungeon(game, FirstDungeon);
        MazeFloor floor = maze.Maze.Floors[0];
        MazeCell fight = floor.Cells.SelectMany(c => c).First(c => c.fight != null);
        Assert.True(game.RunUntil(() => { if (!maze.InFight && !maze.IsBusy) { int d = NextDirection(floor, maze.CurrentCell, (fight.X, fight.Y)); Face(maze, d); } return maze.InFight; }, 20));
        int hp = InGameHudView.Instance.HpLeft;

        // The enemies' attacks come on the team's pool until it is empty.
        Assert.True(game.RunUntil(() => { for (int i = 0; i < 10 && maze.InFight && maze.IsRunning; i++) maze.AdvanceFightTurn(); return !maze.IsRunning; }, 30),
            "the team was not defeated");
        Assert.True(InGameHudView.Instance.HpLeft < hp);
        Assert.Equal(0, InGameHudView.Instance.HpLeft);
        Assert.True(game.RunUntil(() => MenuManager.Instance.CurrentMissionRecord != null && MenuManager.Instance.CurrentMenu is ScoreCardMenuScript, 10));
        MissionRecord record = MenuManager.Instance.CurrentMissionRecord;
        Assert.False(record.Cleared);
        Assert.Null(record.DungeonUnlocked);
        MazeProgression progression = CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(FirstDungeon);
        Assert.False(progression.Cleared);
        Assert.Equal(1, progression.fails);
    }

    [Fact]
    public void RaidsOfAClearedDungeonRunAsManyTimesAsTheTicketsAllowAndCreditTheirRewards()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu", seed: data => ClearFirstCampaign(data, 2));
        CampaignDetailMenuItemScript item = OpenDungeonItem(game, FirstDungeon);
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        long energy = data.CurrentEnergy, coins = ProgressionManager.Instance.PlayerProgression.Coins;
        int cost = item.DungeonDefinition.EnergyForCurrentDifficulty, plays = item.MazeProgression.plays;

        GameObject raidButton = item.transform.Find("Panel/RaidButton").gameObject;
        Assert.True(raidButton.activeSelf, "a cleared dungeon with its chests open offers no raid");
        raidButton.GetComponent<Button>().onClick.Invoke();
        var popup = Assert.IsType<RaidPopupScript>(PopUpManager.Instance.CurrentPopUp);
        for (int i = 0; i < 4; i++)
            popup.Increment();
        Assert.Equal(2, popup.NumRaids);
        popup.ValidateAndClose();

        Assert.True(game.RunUntil(() => MenuManager.Instance.CurrentMenu is ScoreCardMenuScript, 5), "no score card after the raids");
        MissionRecord record = MenuManager.Instance.CurrentMissionRecord;
        Assert.Equal(energy - 2 * cost, data.CurrentEnergy);
        Assert.Equal(0, data.GetSpecialItemCount("RaidTicket"));
        Assert.Equal(plays + 2, item.MazeProgression.plays);
        Assert.True(record.GoldAmount > 0 && record.XpGain > 0);
        Assert.True(game.RunUntil(() => { TapThroughResults(); return IsMenu("CampaignDetailMenu"); }, 30), "the raids did not return to the campaign: " + TutorialState());
        Assert.Equal(coins + (long)record.GoldAmount, (long)ProgressionManager.Instance.PlayerProgression.Coins);
    }

    [Fact]
    public void TheEventsTabPurgesExpiredProgressionsAndTheBeginPopUpStartsTheEventsTimer()
    {
        using var game = new GameHarness();
        CampaignMenuScript menu = (CampaignMenuScript)BootPastTheTutorial(game, "CampaignMenu", seed: data =>
        {
            // A run of the fire event whose time ran out, and one of an event that is gone.
            data.PVEEvents.Add(new EventProgression { eventId = "event_fire", PeremptionDate = DateTime.Now.AddDays(-1) });
            data.PVEEvents.Add(new EventProgression { eventId = "event_gone" });
        });

        menu.SubheaderScript.SpecialTab.onClick.Invoke();
        Assert.True(game.RunUntil(() => menu.ItemGameObjects != null && menu.ItemGameObjects.Any(i => i.GetComponent<CampaignMenuEventItemScript>() != null) && !menu.CurrentlyChanging, 10),
            "no event list: " + TutorialState());
        Assert.Empty(ProgressionManager.Instance.PlayerData.PVEEvents);
        CampaignMenuEventItemScript item = Assert.Single(menu.ItemGameObjects).GetComponent<CampaignMenuEventItemScript>();
        Assert.Equal("event_fire", item.EventDef.Id);
        Assert.Null(item.Progression);

        item.GetComponent<Button>().onClick.Invoke();
        var popup = Assert.IsType<EventBeginPopUp>(PopUpManager.Instance.CurrentPopUp);
        game.RunUntil(() => false, 0.2f);
        popup.transform.Find("startButton").GetComponent<Button>().onClick.Invoke();

        ShowMenu(game, "CampaignDetailMenu", "the event did not open: " + TutorialState());
        EventProgression progression = ProgressionManager.Instance.PlayerData.GetEventProgression("event_fire");
        Assert.NotNull(progression);
        Assert.Same(item.EventDef, CampaignsDefinitionManager.Instance.CurrentCampaign);
        // The player's own time to complete it starts now.
        Assert.InRange((progression.GetFinishTime(item.EventDef) - DateTime.Now).TotalHours, item.EventDef.HoursToComplete - 1, item.EventDef.HoursToComplete + 1);
    }

    [Fact]
    public void AfterTheTutorialTheFirstClearedRunPlaysTheEventsOneTimeTutorialThatOpensTheEventsTab()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu", seed: data => ClearFirstCampaign(data, 1), eventsTutorialDone: false);
        Assert.False(TutorialManager.Instance.IsEventUnlocked());
        // A cleared run (a raid is the shortest one).
        OpenDungeonItem(game, FirstDungeon).transform.Find("Panel/RaidButton").GetComponent<Button>().onClick.Invoke();
        ((RaidPopupScript)PopUpManager.Instance.CurrentPopUp).ValidateAndClose();

        // Its return goes to the campaign menu, where the tutorial's dialog then its mask point at the events tab.
        Assert.True(game.RunUntil(() => { TapThroughResults(); return MenuManager.Instance.CurrentMenu is CampaignMenuScript && TutorialManager.Instance.TutoMask.MaskEnabled; }, 30),
            "the event tutorial did not start: " + TutorialState());
        var menu = (CampaignMenuScript)MenuManager.Instance.CurrentMenu;
        menu.SubheaderScript.SpecialTab.onClick.Invoke();

        Assert.True(TutorialManager.Instance.IsEventUnlocked());
        Assert.InRange((DateTime.UtcNow - ProgressionManager.Instance.PlayerData.EventsUnlockDate).TotalMinutes, 0, 5);
        Assert.False(TutorialManager.Instance.TutoMask.MaskEnabled);
        Assert.True(game.RunUntil(() => { SkipDialogs(); return menu.ItemGameObjects.Any(i => i.GetComponent<CampaignMenuEventItemScript>() != null); }, 10), "no event list");
    }

    [Fact]
    public void TheMendedRulesOfTheFightsAndTheProgressionHold()
    {
        using var game = new GameHarness();
        Boot(game);
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;

        // An enemy's hp override is its HP.
        Assert.Equal(1234, new NPCMonster("MushroomFire", 3) { OverWriteHP = 1234 }.Hp);
        Assert.NotEqual(1, new NPCMonster("MushroomFire", 3).Hp);
        // In an event, enemies hit as hard as the event's difficulty says, whatever mode the player selected.
        var enemy = new NPCMonster("MushroomFire", 3);
        CampaignsDefinitionManager.Instance.LoadCampaign(CampaignsDefinitionManager.Instance.GetEventByID("event_fire"));
        data.SelectedDifficulty = 0;
        int eventNormal = FightManager.Instance.MonsterAttackDamage(enemy);
        data.SelectedDifficulty = 1;
        Assert.Equal(eventNormal, FightManager.Instance.MonsterAttackDamage(enemy));
        CampaignsDefinitionManager.Instance.LoadCampaign("ch01_cp01");
        Assert.True(FightManager.Instance.MonsterAttackDamage(enemy) > eventNormal);
        data.SelectedDifficulty = 0;
        // Another save's hard-mode chapters are its own.
        int elite = data.PVEChaptersElite.Count;
        var other = new CompressedProgressionData();
        Assert.Single(other.GetChapterProgression(1));
        Assert.Equal(elite, data.PVEChaptersElite.Count);
        // A dungeon never played is new; once played it is not.
        var maze = new MazeProgression();
        Assert.True(maze.IsNew());
        maze.LastPlayed = DateTime.UtcNow;
        Assert.False(maze.IsNew());
    }

    #region Helpers
    /// <summary>
    /// A player past the tutorial: the new player's boot, the tutorial's run left, four level-10 monsters in the
    /// first team, the tutorial (and, unless asked, the events' one) marked complete, then the menus from the given one.
    /// </summary>
    static MenuMonoBehaviour BootPastTheTutorial(GameHarness game, string menu, int unlockedDifficulties = 0, Action<CompressedProgressionData> seed = null,
        bool eventsTutorialDone = true)
    {
        MazeScript maze = Boot(game);
        PopUpManager.Instance.ClearDialogPool();
        TutorialManager.Instance.TutoMask.HideMask(0f);
        maze.CleanUpMaze();
        TutorialManager.Instance.ReleaseAriannaGuide();
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        var team = new List<int>();
        foreach (string id in new[] { "ScarabFire", "MushroomWood", "JellyCubeWater", "FairyWood" })
        {
            var monster = new PlayerMonster(id);
            monster.Xp = monster.Definition.XPForLevel(10);
            Assert.True(data.AddMonster(monster, false));
            team.Add(monster.Id);
        }
        team.Add(-1);
        data.MonstersTeams[0].Monsters = team;
        data.CurrentTeam = 0;
        data.UnlockedDifficulties = unlockedDifficulties;
        // Past the one-time event tutorial too: the events tab is open.
        if (eventsTutorialDone)
        {
            TutorialManager.Instance.SetFirstTimeTutorial("EventTuto", true);
            data.EventsUnlockDate = DateTime.UtcNow.AddDays(-1);
        }
        seed?.Invoke(data);
        TutorialManager.Instance.SetState(TutorialStep.TutorialComplete);
        MenuManager.Instance.ReturnToMenuScene(menu);
        ShowMenu(game, menu, "the menu " + menu + " was not shown: " + TutorialState());
        return MenuManager.Instance.CurrentMenu;
    }

    /// <summary>
    /// A new player's start: the scenes, the boot, the tutorial's first dungeon running.
    /// </summary>
    static MazeScript Boot(GameHarness game)
    {
        // What a reboot drops: the pop-up queue and the tutorial's state outlive the engine's reset.
        PopUpManager.Instance.ResetForReboot();
        TutorialManager.Instance.ResetForReboot();
        _nextTap = 0f;
        GameScenes.Register();
        Engine.LoadScene("Update");
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot did not end");
        return UIComponentManager.Instance.MazeScript;
    }

    /// <summary>
    /// The first campaign cleared (its rewards given), every chest of its dungeons opened; the raid tickets.
    /// </summary>
    static void ClearFirstCampaign(CompressedProgressionData data, int raidTickets)
    {
        foreach (DungeonDefinition dungeon in CampaignsDefinitionManager.Instance.AllChapters[0].Campaigns[0].Dungeons)
        {
            MazeProgression progression = CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(dungeon.Id);
            progression.Cleared = true;
            foreach (string chest in dungeon.DungeonIndex.chests)
                progression.SetChestOpened(chest);
            data.UnlockNextDungeon(out _, out _, out _, 0);
        }
        CampaignProgression campaign = data.GetChapterProgression(0)[0].Campaigns[0];
        campaign.ClearedRewardGiven = campaign.CompletedRewardGiven = true;
        data.AddSpecialItem("RaidTicket", raidTickets - data.GetSpecialItemCount("RaidTicket"));
    }

    /// <summary>
    /// From the campaign menu: the first campaign's detail menu, and the item of the dungeon.
    /// </summary>
    static CampaignDetailMenuItemScript OpenDungeonItem(GameHarness game, string dungeon)
    {
        var menu = (CampaignMenuScript)MenuManager.Instance.CurrentMenu;
        menu.ItemGameObjects.Single(i => i.GetComponent<CampaignMenuItemScript>().CampaignDef.Id == "ch01_cp01").GetComponent<CampaignMenuItemScript>().Button.onClick.Invoke();
        ShowMenu(game, "CampaignDetailMenu", "no campaign detail menu: " + TutorialState());
        var detail = (CampaignDetailMenuScript)MenuManager.Instance.CurrentMenu;
        return detail.ItemGameObjects.Select(i => i.GetComponent<CampaignDetailMenuItemScript>()).Single(i => i.DungeonDefinition.Id == dungeon);
    }

    /// <summary>
    /// From the campaign menu, as the player: the dungeon's start button, the first ally offered, the team's enter
    /// button; returns once the run has started.
    /// </summary>
    static MazeScript StartDungeon(GameHarness game, string dungeon)
    {
        OpenDungeonItem(game, dungeon).Button.onClick.Invoke();
        ShowMenu(game, "AllySelectionMenu", "no ally selection: " + TutorialState());
        var allies = (AllySelectionMenu)MenuManager.Instance.CurrentMenu;
        allies.ItemGameObjects.First().GetComponent<AllySelectionMenuItem>().OnItemClicked();
        ShowMenu(game, "TeamSelectionMenu", "no team selection: " + TutorialState());
        ((TeamSelectionMenu)MenuManager.Instance.CurrentMenu)._startButton.onClick.Invoke();
        MazeScript maze = UIComponentManager.Instance.MazeScript;
        Assert.True(game.RunUntil(() => maze.IsRunning, 10), "the run did not start: " + TutorialState());
        return maze;
    }

    static void Face(MazeScript maze, int want)
    {
        if (want < 0)
            return;
        int turn = (want - maze.ViewDirection + 4) % 4;
        if (turn == 0) maze.MoveForward();
        else if (turn == 1) maze.TurnRight();
        else if (turn == 3) maze.TurnLeft();
        else maze.TurnBack();
    }

    static string TutorialState()
    {
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        MazeScript maze = UIComponentManager.Instance.MazeScript;
        return "tutorial " + data.CurrentTutorialStep + "_" + data.CurrentTutorialSubStep + ", cell " + maze.CurrentCell?.X + "," + maze.CurrentCell?.Y
            + ", menu " + MenuManager.Instance.CurrentMenu?.name + ", pop-up " + PopUpManager.Instance.CurrentPopUp?.name;
    }

    /// <summary>
    /// Waits until the menu is shown and its entrance is over (its buttons then act as the player sees them).
    /// </summary>
    static void ShowMenu(GameHarness game, string name, string failure)
    {
        Assert.True(game.RunUntil(() => IsMenu(name), 10), failure);
        game.RunUntil(() => false, MenuManager.Instance.AnimDuration + 0.2f);
    }

    static bool IsMenu(string name)
    {
        MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
        return menu != null && menu.name == name && menu.IsReady && menu.gameObject.activeInHierarchy && PopUpManager.Instance.CurrentPopUp == null;
    }

    static void SkipDialogs()
    {
        if (PopUpManager.Instance.CurrentPopUp is DialogPopupScript dialog && dialog.IsReady)
            dialog.Skip();
    }

    /// <summary>
    /// Plays the run as the player would: walks the route's cells in turn (the shortest way, through doors, taking
    /// what chests and fights stand on it), fights with the cards and their skills, reads the dialogs. True once the
    /// run has ended.
    /// </summary>
    static bool PlayRoute(GameHarness game, MazeScript maze, (int x, int y)[] route, float limit = 60)
    {
        int leg = 0;
        return game.RunUntil(() =>
        {
            if (!maze.IsRunning)
                return true;
            if (PopUpManager.Instance.CurrentPopUp is DialogPopupScript dialog)
            {
                if (dialog.IsReady) dialog.Skip();
                return false;
            }
            if (PopUpManager.Instance.CurrentPopUp != null || maze.IsBusy)
                return false;
            if (maze.InFight)
            {
                Fight(maze);
                return false;
            }
            while (leg < route.Length - 1 && maze.CurrentCell.X == route[leg].x && maze.CurrentCell.Y == route[leg].y)
                leg++;
            Face(maze, NextDirection(maze.CurrentFloor, maze.CurrentCell, route[leg]));
            return false;
        }, limit);
    }

    /// <summary>
    /// A fight's move: a ready skill, else an attack with a ready card, else the next turn (as the fight's clock would
    /// give it, unless a tutorial mask holds the fight).
    /// </summary>
    static void Fight(MazeScript maze)
    {
        foreach (MonsterFightCard card in InGameHudView.Instance.Cards)
            if (maze.UseAbility(card))
                return;
        if (!maze.AttackWithReadyCard() && !(TutorialManager.Instance.StateIs(TutorialStep.FirstDungeon) && TutorialManager.Instance.TutoMask.IsActive))
            maze.AdvanceFightTurn();
    }

    /// <summary>
    /// The first step of a shortest way over the floor's open edges (a door is an open edge).
    /// </summary>
    static int NextDirection(MazeFloor floor, MazeCell from, (int x, int y) goal)
    {
        var first = new Dictionary<MazeCell, int> { [from] = -1 };
        var queue = new Queue<MazeCell>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            MazeCell cell = queue.Dequeue();
            if (cell.X == goal.x && cell.Y == goal.y)
                return first[cell];
            for (int d = 0; d < 4; d++)
            {
                MazeCell next = floor.GetNeighbour(cell, (Direction)d);
                if (next == null || first.ContainsKey(next) || (cell.HasWall((Direction)d) && floor.GetDoor(cell, (Direction)d) == null))
                    continue;
                first[next] = cell == from ? d : first[cell];
                queue.Enqueue(next);
            }
        }
        return -1;
    }

    static float _nextTap;

    /// <summary>
    /// Taps through the results at a player's pace: the dialogs, the level-up and reward pop-ups' OK buttons, the score
    /// card's screen button, the unboxing's.
    /// </summary>
    static void TapThroughResults()
    {
        if (Time.time < _nextTap)
            return;
        _nextTap = Time.time + 0.5f;
        PopUpGeneric popUp = PopUpManager.Instance.CurrentPopUp;
        if (popUp is DialogPopupScript dialog)
            dialog.Skip();
        else if (popUp is LevelUpPopup levelUp && levelUp.IsReady)
            levelUp.OkAction();
        else if (popUp is RewardPopup reward && reward.IsReady)
            reward.OkAction();
        if (popUp != null)
            return;
        MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
        if (menu is ScoreCardMenuScript)
            menu.GetComponent<Button>().onClick.Invoke();
        else if (menu is MonsterUnboxingMenu)
            menu.transform.Find("fullScreenButton").GetComponent<Button>().onClick.Invoke();
    }
    #endregion
}

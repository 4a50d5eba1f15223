using System;
using System.Collections.Generic;
using System.Linq;
using Amazing.Maze_Generator;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The campaign menu, starting a dungeon, a dungeon run and what follows it, raids, events, the tutorial.
public class DungeonTests
{
    const string FirstDungeon = "ch01_cp01_dg_01";
    // The tutorial dungeon's scripted path: up the left corridor, right to the door, down through the first fight to the
    // key chest, back up through the door, the treasure chest, down through the second fight to the exit.
    static readonly (int, int)[] FirstDungeonRoute = { (0, 3), (2, 3), (2, 0), (2, 3), (4, 3), (4, 4), (4, 0) };
    // Its cards tapped in this order: the wood ones take two hits to fell the fire mushroom, the fire ones the water
    // scarab, so the fire crab's skill (ready at the fifth attack) comes ready while the cube lives.
    static readonly int[] FirstDungeonCards = { 1, 3, 0, 4, 2 };

    [Fact]
    public void TheTutorialsFirstDungeonPlaysThroughAndHandsOnToTheInboxRail()
    {
        using var game = new GameHarness();
        MazeScript maze = Boot(game);
        Assert.Equal("tutorial_dungeon", MenuManager.Instance.CurMazeId);
        Assert.True(PlayRoute(game, maze, FirstDungeonRoute, cards: FirstDungeonCards), "the first dungeon was not played to its exit: " + TutorialState());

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
        GameHarness.Press(combo.OpenButton.transform);
        GameHarness.Press(modes[1]);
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
    public void TheSettingsReversedSwipesTurnTheSwipeOverOnTheirAxis()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu");
        MazeScript maze = StartDungeon(game, FirstDungeon);
        UserSettings.Instance.CurrentSettings.ReverseSwipeX = UserSettings.Instance.CurrentSettings.ReverseSwipeY = true;
        int facing = maze.ViewDirection;

        // A swipe left then turns left, a swipe up turns back.
        foreach (var (dx, dy, want) in new[] { (-200f, 0f, (facing + 3) % 4), (0f, 200f, (facing + 1) % 4) })
        {
            Assert.True(game.RunUntil(() => !maze.IsBusy && PopUpManager.Instance.CurrentPopUp == null, 5));
            Engine.MousePosition = new Vector3(500, 800, 0);
            Engine.SetMouseButton(0, true);
            game.Loop.Frame();
            Engine.MousePosition += new Vector3(dx, dy, 0);
            Engine.SetMouseButton(0, false);
            game.Loop.Frame();
            Assert.Equal(want, maze.ViewDirection);
        }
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
        GameHarness.Press(PopUpManager.Instance.CurrentPopUp.transform.Find("QuitButton"));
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

        // Every chest, then the exit.
        var route = EveryChestThenTheExit(maze);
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
    public void ClearedDungeonsBringTheRatingPopUpWhoseLowGradeLeadsToTheFeedbackPopUp()
    {
        using var game = new GameHarness();
        BootPastTheTutorial(game, "CampaignMenu", seed: data => data.LastRatingDate = DateTime.UtcNow.AddDays(-2));
        GlobalGameConfigManager.Instance.GameConfig.MinDungeonsInSessionForRating = 1;
        MazeScript maze = StartDungeon(game, FirstDungeon);
        Assert.True(PlayRoute(game, maze, EveryChestThenTheExit(maze)), "the run did not end: " + TutorialState());

        Assert.True(game.RunUntil(() => { TapThroughResults(); return PopUpManager.Instance.CurrentPopUp is RatingPopUp { IsReady: true }; }, 30),
            "no rating pop-up: " + TutorialState());
        Assert.Equal(1, ProgressionManager.Instance.PlayerData.DungeonsDoneInCurrentSession);
        GameHarness.Press(PopUpManager.Instance.CurrentPopUp.transform.Find("Stars/1"));
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp is FeedbackPopUp, 5), "no feedback pop-up");
        Assert.Equal(1, ProgressionManager.Instance.PlayerData.LastRatedGrade);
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
            GameHarness.Press(popup._incrementButton);
        Assert.Equal(2, popup.NumRaids);
        GameHarness.Press(popup.transform.Find("ValidateButton"));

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

        GameHarness.Press(item);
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
        GameHarness.Press(((RaidPopupScript)PopUpManager.Instance.CurrentPopUp).transform.Find("ValidateButton"));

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

    // The tutorial's rails after the first dungeon: the first from the dungeon's end, the others from a save at their step.
    [Fact]
    public void TheInboxGachaAndTeamBuildingRailsCreditTheGiftSummonAndSaveTheChosenTeam()
    {
        using var game = new GameHarness();
        MazeScript maze = Boot(game);
        // Whatever the dice, the run's rare box comes due beside the common ones: the run has every loot of the tutorial
        // dungeon and the unboxing sends its bonus monster to the inbox (the inbox rail's gift).
        Assert.True(PlayRoute(game, maze, FirstDungeonRoute), "the first dungeon was not played: " + TutorialState());
        Assert.True(game.RunUntil(() => { TapThroughResults(); return IsMenu("InnMenu") && TutorialManager.Instance.StateIs(TutorialStep.InboxMenuRail); }, 30), TutorialState());
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        TutorialMask mask = TutorialManager.Instance.TutoMask;
        FooterPanelScript footer = MenuManager.Instance.FooterPanel;
        string gift = GlobalGameConfigManager.Instance.GameConfig.TutorialBonusLoot.MonsterId;
        Assert.Equal(gift, Assert.Single(InboxManager.Instance.GetInbox()).Gift.Items.Single().MonsterValuable.MonsterId);
        int monsters = data.MonstersInventory.Count;
        long gems = ProgressionManager.Instance.PlayerProgression.Gems;

        // The inbox button, then accept-all: the gift is credited and the gacha rail starts.
        ((InnMenuScript)RailMaskShown(game, "the inbox rail did not point at the inbox")).InboxButton.onClick.Invoke();
        var inbox = (InboxMenuScript)RailMaskShown(game, "the inbox rail did not point at accept-all");
        inbox.AcceptAllGiftButton.onClick.Invoke();
        RailMaskShown(game, "the gacha rail did not start");
        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.GachaRail));
        Assert.Empty(InboxManager.Instance.GetInbox());
        Assert.Equal(gift, data.MonstersInventory.Last().MonsterId);
        // The rail's listener left accept-all: a later tap does not move the tutorial on.
        int subStep = data.CurrentTutorialSubStep;
        inbox.AcceptAllGiftButton.onClick.Invoke();
        Assert.Equal(subStep, data.CurrentTutorialSubStep);

        // The summon button, the left offer, the summon's chest tapped through: back on the summon menu, the team rail.
        footer.SummonButton.onClick.Invoke();
        var summon = (SummonMenuScript)RailMaskShown(game, "the gacha rail did not point at the offer");
        summon.SummonOfferButtonsLeft.GetComponent<Button>().onClick.Invoke();
        Assert.True(game.RunUntil(() => summon.SummonChest != null, 10), "no summon: " + TutorialState());
        game.TapScreen();
        game.TapScreen();
        Assert.IsType<SummonMenuScript>(RailMaskShown(game, "the team building rail did not start"));
        GachaModel tuto = GachaManager.Instance.GachasModel.tutoGacha;
        Assert.Equal(gems - tuto.pricePoints[0].price, (long)ProgressionManager.Instance.PlayerProgression.Gems);
        Assert.Equal(monsters + 2, data.MonstersInventory.Count);
        Assert.Contains(data.MonstersInventory.Last().MonsterId, tuto.loots.Select(l => l.monsterId));

        // The monsters button, the team button; in the team menu the leader the mask shows (the rarest: the gift), the
        // monsters the hand points at, then the save button.
        footer.MonstersButton.onClick.Invoke();
        RailMaskShown(game, "the team rail did not point at the team button", dialog: false).transform.Find("TeamButton").GetComponent<Button>().onClick.Invoke();
        var team = (TeamMenuScript)RailMaskShown(game, "the team rail did not point at the leader");
        MonsterBox box = team.GetComponentsInChildren<MonsterBox>().Single();
        var chosen = new List<int>();
        for (int i = 0; i < 5 && data.CurrentTutorialSubStep < 4; i++)
        {
            Vector3 pointed = (i == 0 ? mask.transform.Find("maskedPanel") : mask.transform.Cast<Transform>().Last(t => t.name.StartsWith("ClickTuto"))).position;
            MenuMonsterCardScript card = Enumerable.Range(0, box.Grid.NbCard).Select(c => box.Grid.GetCard(c))
                .OrderBy(c => Math.Abs(c.transform.position.x - pointed.x) + Math.Abs(c.transform.position.y - pointed.y)).First();
            GameHarness.TapCard(card);
            chosen.Add(card.PlayerMonster.Id);
            game.RunUntil(() => false, 0.1f);
        }
        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.TeamBuildingRail) && data.CurrentTutorialSubStep == 4, "the save button was not shown: " + TutorialState());
        team.OkButton.onClick.Invoke();

        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail));
        Assert.Equal(gift, data.GetMonsterById(chosen[0]).MonsterId);
        Assert.Equal(chosen.Append(-1), data.MonstersTeams[0].Monsters);
        Assert.Equal(chosen.Append(-1), ProgressionManager.Instance.ReadProgressionFromDisk().CompressedData.MonstersTeams[0].Monsters);
        // Back on the monster menu, the next dungeon's rail.
        Assert.IsType<MonsterMenuScript>(RailMaskShown(game, "the next dungeon rail did not start"));
    }

    [Fact]
    public void TheNextDungeonRailLeadsToTheFirstDungeonAndItsReturnsToTheFusionRail()
    {
        using var game = new GameHarness();
        // As the team-building rail leaves the player: the first dungeon done, four monsters in the first team.
        BootInTutorial(game, TutorialStep.NextDungeonRail, "InnMenu");
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        MazeScript maze = UIComponentManager.Instance.MazeScript;
        FooterPanelScript footer = MenuManager.Instance.FooterPanel;
        TutorialMask mask = TutorialManager.Instance.TutoMask;

        // The home screen's dialog, then the mask on the footer's dungeon button, the only one open.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return IsMenu("InnMenu") && mask.MaskEnabled; }, 20), "the rail did not start: " + TutorialState());
        Assert.Equal(new[] { false, true, false, false, false, false }, FooterEnabled(footer));
        footer.DungeonButton.onClick.Invoke();
        // The campaign menu: its dialog, the mask on the first campaign.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return IsMenu("CampaignMenu") && data.CurrentTutorialSubStep == 3; }, 20), "no campaign step: " + TutorialState());
        ((CampaignMenuScript)MenuManager.Instance.CurrentMenu).ItemGameObjects[0].GetComponent<CampaignMenuItemScript>().Button.onClick.Invoke();
        // The detail menu: the mask on the first dungeon.
        Assert.True(game.RunUntil(() => IsMenu("CampaignDetailMenu") && data.CurrentTutorialSubStep == 5, 20), "no dungeon step: " + TutorialState());
        long energy = data.CurrentEnergy;
        ((CampaignDetailMenuScript)MenuManager.Instance.CurrentMenu).ItemGameObjects[0].GetComponent<CampaignDetailMenuItemScript>().Button.onClick.Invoke();
        Assert.Equal(6, data.CurrentTutorialSubStep);
        // The ally selection: the tutorial's allies under the mask; a tap leads to the team selection.
        Assert.True(game.RunUntil(() => IsMenu("AllySelectionMenu") && data.CurrentTutorialSubStep == 7, 20), "no ally step: " + TutorialState());
        var allies = (AllySelectionMenu)MenuManager.Instance.CurrentMenu;
        Assert.Equal(3, allies.ItemGameObjects.Count);
        Assert.True(mask.MaskEnabled);
        allies.ItemGameObjects[0].GetComponent<Button>().onClick.Invoke();
        // The team selection: its dialog, the mask on the start button.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return MenuManager.Instance.CurrentMenu is TeamSelectionMenu && PopUpManager.Instance.CurrentPopUp == null && mask.MaskEnabled; }, 20),
            "no start step: " + TutorialState());
        Button start = ((TeamSelectionMenu)MenuManager.Instance.CurrentMenu)._startButton;
        start.onClick.Invoke();
        Assert.True(game.RunUntil(() => maze.IsRunning, 10), "the run did not start: " + TutorialState());
        // The first campaign's first dungeon runs, its energy spent; a later tap on the start button neither spends
        // again nor moves the rail on.
        Assert.Equal(FirstDungeon, MenuManager.Instance.CurMazeId);
        Assert.Equal(energy - CampaignsDefinitionManager.Instance.CurrentDungeon.EnergyForCurrentDifficulty, data.CurrentEnergy);
        (long, int) after = (data.CurrentEnergy, data.CurrentTutorialSubStep);
        start.onClick.Invoke();
        Assert.Equal(after, (data.CurrentEnergy, data.CurrentTutorialSubStep));

        // Played to the exit, the results: the rail waits for enough monsters (at most four commons could drop); the
        // return's one-time dialog on the bonus loot, then the screen is the player's.
        Assert.True(PlayRoute(game, maze, EveryChestThenTheExit(maze)), "the run did not end: " + TutorialState());
        Assert.True(game.RunUntil(() => { TapThroughResults(); return IsMenu("CampaignDetailMenu"); }, 30), "the run did not return: " + TutorialState());
        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.WaitForEnoughMonsters), TutorialState());

        Assert.True(game.RunUntil(() => { SkipDialogs(); return footer.DungeonButton.interactable && PopUpManager.Instance.CurrentPopUp == null; }, 20),
            "the return did not hand the screen back: " + TutorialState());

        // Five commons in no team (as more runs or summons give), the dungeon again: its return starts the fusion rail.
        while (data.MonstersInventory.Count(m => !data.IsMonsterInAnyTeams(m) && m.Definition.Rarity < MonsterRarity.rare) < 5)
            Assert.True(data.AddMonster(new PlayerMonster("MushroomWater"), false));
        StartDungeon(game, FirstDungeon, () => { });
        Assert.True(PlayRoute(game, maze, EveryChestThenTheExit(maze)), "the second run did not end: " + TutorialState());
        Assert.True(game.RunUntil(() => { TapThroughResults(); return IsMenu("CampaignDetailMenu"); }, 30), "the second run did not return: " + TutorialState());
        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail), TutorialState());
        // The footer stays closed while the return plays; after the rail's dialog only the home button is open, under the mask.
        Assert.Equal(new bool[6], FooterEnabled(footer));
        Assert.True(game.RunUntil(() => { SkipDialogs(); return mask.MaskEnabled && PopUpManager.Instance.CurrentPopUp == null; }, 20), "the fusion rail did not start: " + TutorialState());
        Assert.Equal(new[] { true, false, false, false, false, false }, FooterEnabled(footer));
        // The return's events sent the first daily gift, the Daruma that the fusion rail fuses.
        Assert.True(game.RunUntil(() => InboxManager.Instance.GetInbox().Any(m => m.Gift?.Items[0].MonsterValuable?.MonsterId == "DarumaWood"), 10), "no Daruma in the inbox");
    }

    [Fact]
    public void TheFusionRailLeadsFromTheInboxToAFusionOfTheSpareMonstersAndOnToTheSecondDungeon()
    {
        using var game = new GameHarness();
        // As the next-dungeon rail leaves the player: a team of four, five spare commons (a WormWood, the first dungeon's
        // common drop, which the rail takes as the target), its gold.
        List<PlayerMonster> spares = null;
        BootInTutorial(game, TutorialStep.WaitForEnoughMonsters, null, data =>
        {
            spares = new[] { "WormWood", "MushroomWater", "MushroomWater", "ScarabWood", "RatWater" }.Select(id => GiveAtLevel(data, id, 1)).ToList();
            ProgressionManager.Instance.AddCoins(1000);
        });
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        // Five spares below rare in no team: the check the run's return makes starts the fusion rail; the return's events
        // then send the first daily gift, the Daruma that the rail fuses.
        TutorialManager.Instance.CheckIfPassToFusionTuto();
        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.FusionTutoRail));
        // The return's update check ends (its loading pop-up closed) before the home screen shows the rail's dialog.
        bool checkedUpdates = false;
        UpdateManager.Instance.EndDungeonReturnEvents(0f, sender => checkedUpdates = true, true);
        Assert.True(game.RunUntil(() => checkedUpdates && InboxManager.Instance.GetInbox().Count == 1, 10), "no daily gift");
        MenuManager.Instance.ReturnToMenuScene("InnMenu");

        // The home screen: the rail's dialog, then the mask on the inbox button.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return IsMenu("InnMenu") && TutorialManager.Instance.TutoMask.MaskEnabled; }, 20), "the fusion rail did not start: " + TutorialState());
        ((InnMenuScript)MenuManager.Instance.CurrentMenu).InboxButton.onClick.Invoke();
        // The inbox: its dialog, then the mask on accept-all; the gift is credited, then the mask on the footer's monsters button.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return MenuManager.Instance.CurrentMenu is InboxMenuScript && IsMenu("InboxMenu") && TutorialManager.Instance.TutoMask.MaskEnabled; }, 20),
            "the inbox did not point at accept-all: " + TutorialState());
        ((InboxMenuScript)MenuManager.Instance.CurrentMenu).AcceptAllGiftButton.onClick.Invoke();
        PlayerMonster daruma = data.MonstersInventory.Last();
        Assert.Equal("DarumaWood", daruma.MonsterId);
        Assert.Empty(InboxManager.Instance.GetInbox());
        Button footer = MenuManager.Instance.FooterPanel.MonstersButton;
        Assert.True(footer.interactable && TutorialManager.Instance.TutoMask.MaskEnabled, "the footer's monsters button is not shown: " + TutorialState());
        footer.onClick.Invoke();
        Assert.False(TutorialManager.Instance.TutoMask.MaskEnabled);

        // The monster menu: the mask on the fusion button, open during the rail.
        ShowMenu(game, "MonsterMenu", "no monster menu: " + TutorialState());
        Button fusionButton = MenuManager.Instance.CurrentMenu.transform.Find("FusionButton").GetComponent<Button>();
        Assert.True(fusionButton.interactable && TutorialManager.Instance.TutoMask.MaskEnabled, "the fusion button is not shown: " + TutorialState());
        fusionButton.onClick.Invoke();
        // The fusion screen: its dialog, then the hints for the target, the Daruma (after its dialog), more fuel, the fuse button.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return IsMenu("XpFuseMenu") && TutorialManager.Instance.TutoMask.MaskEnabled; }, 20), "no fusion hint: " + TutorialState());
        var fusion = (XpFusionMenuScript)MenuManager.Instance.CurrentMenu;
        PlayerMonster target = spares[0];
        int xp = target.Xp;
        var fuel = spares.Skip(1).Prepend(daruma).ToList();
        foreach (PlayerMonster m in fuel.Prepend(target))
        {
            MenuMonsterCardScript card = Assert.IsType<MenuMonsterCardScript>(fusion.InventoryBox.Grid.GetCard(m));
            GameHarness.TapCard(card);
            Assert.True(game.RunUntil(() => { SkipDialogs(); return PopUpManager.Instance.CurrentPopUp == null && TutorialManager.Instance.TutoMask.MaskEnabled; }, 10), "no hint after " + m.MonsterId + ": " + TutorialState());
        }
        Assert.Same(target, fusion.TargetMonsterGrid.GetCard(0).PlayerMonster);
        Assert.Equal(fuel, fusion.TargetFuelGrid.GetMonstersInGrid());
        fusion.FuseButton.onClick.Invoke();
        Assert.False(TutorialManager.Instance.TutoMask.MaskEnabled);

        // The result, tapped through; back on the screen the rail's last dialog, then the mask on the back button.
        Transform result = fusion.transform.Find("ResultZone");
        Assert.True(game.RunUntil(() => result.gameObject.activeSelf, 5), "no fusion result");
        Assert.True(game.RunUntil(() =>
        {
            SkipDialogs();
            if (result.gameObject.activeSelf && Time.time >= _nextTap) { _nextTap = Time.time + 0.5f; result.Find("BigButton").GetComponent<Button>().onClick.Invoke(); }
            return TutorialManager.Instance.StateIs(TutorialStep.WaitingEndDungeon2) && TutorialManager.Instance.TutoMask.MaskEnabled;
        }, 30), "the fusion did not end the rail: " + TutorialState());
        Assert.True(target.Xp > xp, "the target gained no XP");
        Assert.DoesNotContain(data.MonstersInventory, m => fuel.Contains(m));
        fusion.BackButton.onClick.Invoke();
        Assert.False(TutorialManager.Instance.TutoMask.MaskEnabled);
        // The monster menu goes on to the second dungeon's rail: its dialog, then its mask, which a footer monsters tap
        // (the fusion rail's listener gone from it) leaves up.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return IsMenu("MonsterMenu") && TutorialManager.Instance.TutoMask.MaskEnabled; }, 20),
            "the back button did not lead on to the second dungeon's rail: " + TutorialState());
        footer.onClick.Invoke();
        Assert.True(TutorialManager.Instance.TutoMask.MaskEnabled);
    }

    [Fact]
    public void TheTutorialsSecondDungeonAndEvolutionRailsEndTheTutorialWithItsGift()
    {
        using var game = new GameHarness();
        // As the fusion rail leaves a player: the first campaign's first dungeon cleared, a team, the fused WormWood at its
        // last level and two more from the dungeons' loot; then the home screen.
        PlayerMonster worm = null;
        PlayerMonster[] fuel = null;
        BootInTutorial(game, TutorialStep.WaitingEndDungeon2, "InnMenu", data =>
        {
            worm = GiveAtLevel(data, "WormWood", 5);
            fuel = new[] { GiveAtLevel(data, "WormWood", 1), GiveAtLevel(data, "WormWood", 1) };
            CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(FirstDungeon).Cleared = true;
            data.UnlockNextDungeon(out _, out _, out _, 0);
        });
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        MazeScript maze = UIComponentManager.Instance.MazeScript;
        FooterPanelScript footer = MenuManager.Instance.FooterPanel;

        // The dialog, then the mask on the footer's dungeon button, the only one enabled; the campaign, the new dungeon.
        Assert.True(game.RunUntil(() => { SkipDialogs(); return IsMenu("InnMenu") && TutorialManager.Instance.TutoMask.MaskEnabled; }, 20), "no second dungeon rail: " + TutorialState());
        Assert.Equal(new[] { false, true, false, false, false, false }, FooterEnabled(footer));
        footer.DungeonButton.onClick.Invoke();
        ShowMenu(game, "CampaignMenu", "no campaign menu: " + TutorialState());
        Assert.True(TutorialManager.Instance.TutoMask.MaskEnabled);
        ((CampaignMenuScript)MenuManager.Instance.CurrentMenu).ItemGameObjects[0].GetComponent<CampaignMenuItemScript>().Button.onClick.Invoke();
        ShowMenu(game, "CampaignDetailMenu", "no campaign detail menu: " + TutorialState());
        var item = ((CampaignDetailMenuScript)MenuManager.Instance.CurrentMenu).ItemGameObjects[0].GetComponent<CampaignDetailMenuItemScript>();
        Assert.Equal("ch01_cp01_dg_02", item.DungeonDefinition.Id);
        item.Button.onClick.Invoke();
        ShowMenu(game, "AllySelectionMenu", "no ally selection: " + TutorialState());
        ((AllySelectionMenu)MenuManager.Instance.CurrentMenu).ItemGameObjects[0].GetComponent<Button>().onClick.Invoke();
        ShowMenu(game, "TeamSelectionMenu", "no team selection: " + TutorialState());
        Assert.True(TutorialManager.Instance.TutoMask.MaskEnabled, "no mask on the start button");
        ((TeamSelectionMenu)MenuManager.Instance.CurrentMenu)._startButton.onClick.Invoke();
        Assert.True(game.RunUntil(() => maze.IsRunning, 10), "the run did not start: " + TutorialState());

        // The key chest, then through the door to the exit; the results; three WormWoods in no team start the evolution rail.
        Assert.True(PlayRoute(game, maze, new[] { (2, 0), (2, 2) }), "the second dungeon was not played to its exit: " + TutorialState());
        Assert.True(game.RunUntil(() => { TapThroughResults(); return TutorialManager.Instance.InEvoTutorialRail; }, 40), "no evolution rail: " + TutorialState());
        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.EvoTutoRail));
        Assert.Equal(new[] { false, false, true, false, false, false }, FooterEnabled(footer));

        // The monsters button, the evolution button the mask points at, the WormWood card, the fuse button.
        footer.MonstersButton.onClick.Invoke();
        ShowMenu(game, "MonsterMenu", "no monster menu: " + TutorialState());
        Button evolution = MenuManager.Instance.CurrentMenu.transform.Find("EvolutionButton").GetComponent<Button>();
        Assert.True(evolution.interactable && TutorialManager.Instance.TutoMask.MaskEnabled, "the evolution button is not offered");
        evolution.onClick.Invoke();
        Assert.True(game.RunUntil(() => { SkipDialogs(); return MenuManager.Instance.CurrentMenu is EvoMenuScript && TutorialManager.Instance.TutoMask.MaskEnabled; }, 20),
            "the evolution menu does not point at the WormWood: " + TutorialState());
        var evo = (EvoMenuScript)MenuManager.Instance.CurrentMenu;
        MenuMonsterCardScript card = evo.InventoryBox.Grid.GetCard(worm);
        GameHarness.TapCard(card);
        Assert.Equal(fuel.Select(m => m.Id), evo.TargetFuelGrid.GetMonstersInGrid().Select(m => m.Id));
        Assert.True(game.RunUntil(() => { SkipDialogs(); return TutorialManager.Instance.TutoMask.MaskEnabled && PopUpManager.Instance.CurrentPopUp == null; }, 10), "no mask on the fuse button");
        evo.FuseButton.onClick.Invoke();

        // The evolution skipped to its reveal, the new form's pop-up closed: the tutorial is complete; its end dialog
        // reboots the game into the full content, whose home screen sends the one-time gift.
        Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<FusionEnnemyScript>() != null, 15), "no evolution");
        evo.transform.Find("ResultZone/BigButton").GetComponent<Button>().onClick.Invoke();
        Assert.True(game.RunUntil(() => { SkipDialogs(); return PopUpManager.Instance.CurrentPopUp is MonsterPopUp popUp && popUp.IsReady; }, 10), "no new form: " + TutorialState());
        GameHarness.Press(PopUpManager.Instance.CurrentPopUp.transform.Find("closingCross"));
        Assert.Equal("CrabWood", data.GetMonsterById(worm.Id).MonsterId);
        Assert.DoesNotContain(data.MonstersInventory, m => fuel.Any(f => f.Id == m.Id));
        Assert.True(TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete));
        Assert.True(UpdateManager.GetLocalRegistry().IsFTUVersion && PopUpManager.Instance.CurrentPopUp is DialogPopupScript, "no end dialog");
        Assert.True(game.RunUntil(() => { SkipDialogs(); return Application.loadedLevelName == "Update"; }, 10), "no reboot after the tutorial's end");
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the reboot did not reach the scene Game");
        Assert.False(UpdateManager.GetLocalRegistry().IsFTUVersion);
        Assert.True(game.RunUntil(() =>
        {
            if (PopUpManager.Instance.CurrentPopUp is DailyNewsPopup news && news.IsReady) GameHarness.Press(news.transform.Find("closingButton"));
            SkipDialogs();
            return IsMenu("InnMenu") && TutorialManager.Instance.IsFirstTimeTutoPlayed("TutorialReward");
        }, 20), "no gift on the home screen: " + PopUpManager.Instance.CurrentPopUp?.name);
        MessageModel gift = Assert.Single(InboxManager.Instance.GetInbox(), m => m.Title == "tutorialreward_title");
        Assert.Equal(GlobalGameConfigManager.Instance.GameConfig.HCAmountAfterTutorial, (long)gift.Gift.Items.Single(v => v.ItemType == ValuableType.Diamond).Amount);
        Assert.All(FooterEnabled(MenuManager.Instance.FooterPanel), Assert.True);
    }

    // What a run pays past its loot: a campaign's clear and completion rewards and what they unlock, the star box and the
    // dungeon's bonus monster, an event's quest items and its clear reward.
    [Fact]
    public void ClearingAChaptersLastDungeonPaysItsCampaignsRewardsOnceAndOpensTheNextChapterAndTheHardMode()
    {
        using var game = new GameHarness();
        // The first campaign cleared; the chapter's last campaign has one dungeon, whose loot has all been found.
        BootPastTheTutorial(game, "CampaignMenu", seed: data => { ClearFirstCampaign(data, 0); AllLootFound("ch01_cp02_dg_01"); });
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        MazeScript maze = StartDungeon(game, "ch01_cp02_dg_01", () => Item<CampaignMenuItemScript>(i => i.CampaignDef.Id == "ch01_cp02").Button.onClick.Invoke());

        // Every chest, then the exit: the next chapter, its campaign and its dungeon open.
        Assert.True(PlayRoute(game, maze, ChestsThenExit), "the run did not end: " + TutorialState());
        MissionRecord record = MenuManager.Instance.CurrentMissionRecord;
        Assert.Equal(("ch02", "ch02_cp01", "ch02_cp01_dg_01"), (record.ChapterUnlocked?.Id, record.CampaignUnlocked?.Id, record.DungeonUnlocked?.Id));

        // The clear reward, the hard mode's pop-up, the completion reward, each once; then the campaign menu on the new chapter.
        Assert.Equal(new[] { LocalizationManager.Instance.Localize("reward_chapter_title"), "DifficultyUnlocked",
            LocalizationManager.Instance.Localize("completed_reward_campaign_title") }, TapThroughRewards(game, "CampaignMenu"));
        Assert.Equal(1L, (long)data.UnlockedDifficulties);
        CampaignProgression campaign = data.GetChapterProgression(0)[0].Campaigns[1];
        Assert.True(campaign.ClearedRewardGiven && campaign.CompletedRewardGiven);
        GlobalGameConfigModel config = GlobalGameConfigManager.Instance.GameConfig;
        Assert.Equal((ValuableType.Diamond, (long)config.CampaignClearDiamonds), Paid("campaign_reward"));
        Assert.Equal((ValuableType.Diamond, (long)config.CampaignFullyCompleteDiamonds), Paid("campaign_completed_reward"));
        var menu = (CampaignMenuScript)MenuManager.Instance.CurrentMenu;
        Assert.True(game.RunUntil(() => !menu.CurrentlyChanging && menu.ItemGameObjects.Count == 1
            && menu.ItemGameObjects[0].GetComponent<CampaignMenuItemScript>().CampaignDef.Id == "ch02_cp01", 10), "the menu did not step on to the new chapter");
    }

    [Fact]
    public void AStarBoxAndADungeonsLootAllFoundGiveTheStarBoxsMonsterAndTheBonusMonsterInTheUnboxing()
    {
        using var game = new GameHarness();
        // The first three dungeons open; the third's loot all found, its bonus monster not yet given.
        BootPastTheTutorial(game, "CampaignMenu", seed: data =>
        {
            foreach (string id in new[] { FirstDungeon, "ch01_cp01_dg_02" })
            {
                CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(id).Cleared = true;
                data.UnlockNextDungeon(out _, out _, out _, 0);
            }
            AllLootFound("ch01_cp01_dg_03");
        });
        MazeScript maze = StartDungeon(game, "ch01_cp01_dg_03");
        Assert.True(PlayRoute(game, maze, ChestsThenExit), "the run did not end: " + TutorialState());
        Assert.Equal("StarBox", (string)MenuManager.Instance.CurrentMissionRecord.SpecialItem);

        // The score card shows the star box as the run's treasure; the unboxing its monster, then the bonus monster.
        ScoreCardMenuScript scoreCard = null;
        MonsterUnboxingMenu unboxing = null;
        bool starShown = false, bonusShown = false;
        Assert.True(game.RunUntil(() =>
        {
            scoreCard ??= MenuManager.Instance.CurrentMenu as ScoreCardMenuScript;
            unboxing ??= MenuManager.Instance.CurrentMenu as MonsterUnboxingMenu;
            starShown |= unboxing != null && unboxing.transform.Find("StarBoxZone").gameObject.activeSelf;
            bonusShown |= unboxing != null && unboxing.transform.Find("BonusZone").gameObject.activeSelf;
            TapThroughResults();
            return IsMenu("CampaignDetailMenu");
        }, 40), "the run did not return to the campaign: " + TutorialState());
        Assert.NotNull(scoreCard.transform.Find("Panel/Treasures/Icon").GetComponent<Image>().sprite);
        Assert.True(starShown && bonusShown);
        // Both monsters come as inbox gifts, the bonus one once, and the dungeon's bonus is marked given.
        Func<string, string> card = zone => unboxing.transform.Find(zone + "/CardSlot").GetComponentInChildren<MenuMonsterCardScript>(true).PlayerMonster.MonsterId;
        Assert.Equal(card("StarBoxZone"), Gift("starbox_gift").MonsterValuable.MonsterId);
        Assert.Equal(("FairyLight", "FairyLight"), (card("BonusZone"), Gift("monster_unlocked_gift").MonsterValuable.MonsterId));
        Assert.True(CampaignsDefinitionManager.Instance.GetDungeonProgressionByID("ch01_cp01_dg_03").BonusLoot);
    }

    [Fact]
    public void AnEventRunsQuestItemCompletesItsObjectivesAndPaysItsClearRewardOnce()
    {
        using var game = new GameHarness();
        // The fire event started, one of its two runes found.
        var menu = (CampaignMenuScript)BootPastTheTutorial(game, "CampaignMenu",
            seed: data => data.GetEventProgression("event_fire", true).AddQuestItem("FireRune", 1));
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        MazeScript maze = StartDungeon(game, "ev_fire_dg_01", () =>
        {
            menu.SubheaderScript.SpecialTab.onClick.Invoke();
            Assert.True(game.RunUntil(() => !menu.CurrentlyChanging && menu.ItemGameObjects.Any(i => i.GetComponent<CampaignMenuEventItemScript>() != null), 10), "no event list");
            menu.ItemGameObjects.Single().GetComponent<Button>().onClick.Invoke();
        });

        // The key chest and the exit, past the crystal chest (its treasure would take the rune's place): a kill drops the rune
        // (on a kill that drops no box; this draw of the dice has one).
        UnityEngine.Random.InitState(1);
        Assert.True(PlayRoute(game, maze, new[] { (2, 0), (2, 2) }), "the run did not end: " + TutorialState());
        Assert.Equal("FireRune", (string)MenuManager.Instance.CurrentMissionRecord.SpecialItem);

        // The rune counts in the event's progression, not in the player's items: its objectives met, its reward once.
        Assert.Equal(new[] { LocalizationManager.Instance.Localize("reward_event_title") }, TapThroughRewards(game, "CampaignMenu"));
        EventProgression progression = data.GetEventProgression("event_fire");
        Assert.Equal((2L, 0L), (progression.GetQuestItemCount("FireRune"), data.GetSpecialItemCount("FireRune")));
        Assert.True(progression.IsCleared(CampaignsDefinitionManager.Instance.GetEventByID("event_fire")) && progression.ClearedRewardGiven);
        Assert.Equal((ValuableType.Diamond, 10L), Paid("campaign_reward"));
    }

    #region Helpers
    /// <summary>
    /// A player past the tutorial: as BootInTutorial, the tutorial (and, unless asked, the events' one) complete, the menu
    /// shown.
    /// </summary>
    static MenuMonoBehaviour BootPastTheTutorial(GameHarness game, string menu, int unlockedDifficulties = 0, Action<CompressedProgressionData> seed = null,
        bool eventsTutorialDone = true)
    {
        BootInTutorial(game, TutorialStep.TutorialComplete, menu, data =>
        {
            data.UnlockedDifficulties = unlockedDifficulties;
            // Past the one-time event tutorial too: the events tab is open.
            if (eventsTutorialDone)
            {
                TutorialManager.Instance.SetFirstTimeTutorial("EventTuto", true);
                data.EventsUnlockDate = DateTime.UtcNow.AddDays(-1);
            }
            seed?.Invoke(data);
        });
        ShowMenu(game, menu, "the menu " + menu + " was not shown: " + TutorialState());
        return MenuManager.Instance.CurrentMenu;
    }

    /// <summary>
    /// A player at the tutorial's step, as a save reloaded there: the new player's boot, the tutorial's run left, four
    /// level-10 monsters in the first team, seed's changes; then the menus from the given one (unless null).
    /// </summary>
    static void BootInTutorial(GameHarness game, TutorialStep step, string menu, Action<CompressedProgressionData> seed = null)
    {
        MazeScript maze = Boot(game);
        PopUpManager.Instance.ClearDialogPool();
        TutorialManager.Instance.TutoMask.HideMask(0f);
        maze.CleanUpMaze();
        TutorialManager.Instance.ReleaseAriannaGuide();
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        data.MonstersTeams[0].Monsters = new[] { "ScarabFire", "MushroomWood", "JellyCubeWater", "FairyWood" }.Select(id => GiveAtLevel(data, id, 10).Id).Append(-1).ToList();
        data.CurrentTeam = 0;
        seed?.Invoke(data);
        TutorialManager.Instance.SetState(step);
        if (menu != null)
            MenuManager.Instance.ReturnToMenuScene(menu);
    }

    static PlayerMonster GiveAtLevel(CompressedProgressionData data, string id, int level)
    {
        var monster = new PlayerMonster(id);
        monster.Xp = monster.Definition.XPForLevel(level);
        Assert.True(data.AddMonster(monster, false));
        return monster;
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
    /// From the campaign menu, as the player: the dungeon's start button (in the first campaign, or in the detail menu
    /// that open leads to), the first ally offered, the team's enter button; returns once the run has started.
    /// </summary>
    static MazeScript StartDungeon(GameHarness game, string dungeon, Action open = null)
    {
        if (open == null)
            OpenDungeonItem(game, dungeon).Button.onClick.Invoke();
        else
        {
            open();
            ShowMenu(game, "CampaignDetailMenu", "no campaign detail menu: " + TutorialState());
            Item<CampaignDetailMenuItemScript>(i => i.DungeonDefinition.Id == dungeon).Button.onClick.Invoke();
        }
        ShowMenu(game, "AllySelectionMenu", "no ally selection: " + TutorialState());
        var allies = (AllySelectionMenu)MenuManager.Instance.CurrentMenu;
        GameHarness.Press(allies.ItemGameObjects.First().transform);
        ShowMenu(game, "TeamSelectionMenu", "no team selection: " + TutorialState());
        ((TeamSelectionMenu)MenuManager.Instance.CurrentMenu)._startButton.onClick.Invoke();
        MazeScript maze = UIComponentManager.Instance.MazeScript;
        Assert.True(game.RunUntil(() => maze.IsRunning, 10), "the run did not start: " + TutorialState());
        return maze;
    }

    static (int, int)[] EveryChestThenTheExit(MazeScript maze)
    {
        MazeCell[] cells = maze.Maze.Floors[0].Cells.SelectMany(c => c).ToArray();
        MazeCell exit = cells.Single(c => c.room != null && c.room.Name == RoomDefinition.ExitName);
        return cells.Where(c => c.chest != null).Select(c => (c.X, c.Y)).Append((exit.X, exit.Y)).ToArray();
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
        if (PopUpManager.Instance.CurrentPopUp is DialogPopupScript dialog && dialog.IsReady && dialog.gameObject.activeInHierarchy)
            GameHarness.Press(dialog);
    }

    /// <summary>
    /// Plays the run as the player would: walks the route's cells in turn (the shortest way, through doors, taking
    /// what chests and fights stand on it), fights with the cards (in the order given, if any) and their skills, reads
    /// the dialogs and level-ups. True once the run has ended.
    /// </summary>
    static bool PlayRoute(GameHarness game, MazeScript maze, (int x, int y)[] route, float limit = 60, int[] cards = null)
    {
        int leg = 0;
        return game.RunUntil(() =>
        {
            if (!maze.IsRunning)
                return true;
            if (PopUpManager.Instance.CurrentPopUp is DialogPopupScript dialog)
            {
                if (dialog.IsReady) GameHarness.Press(dialog);
                return false;
            }
            if (PopUpManager.Instance.CurrentPopUp is LevelUpPopup levelUp)
            {
                if (levelUp.IsReady) GameHarness.Press(levelUp.transform.Find("OkButton"));
                return false;
            }
            if (PopUpManager.Instance.CurrentPopUp != null || maze.IsBusy)
                return false;
            if (maze.InFight)
            {
                Fight(maze, cards);
                return false;
            }
            while (leg < route.Length - 1 && maze.CurrentCell.X == route[leg].x && maze.CurrentCell.Y == route[leg].y)
                leg++;
            Face(maze, NextDirection(maze.CurrentFloor, maze.CurrentCell, route[leg]));
            return false;
        }, limit);
    }

    /// <summary>
    /// A fight's move, as taps: a ready skill's button, else a ready card (the first in the order, if given), else the
    /// next turn (as the fight's clock would give it, unless a tutorial mask holds the fight).
    /// </summary>
    static void Fight(MazeScript maze, int[] order)
    {
        List<MonsterFightCard> cards = InGameHudView.Instance.Cards;
        foreach (MonsterFightCard card in cards.Where(c => c.monsterFightModel.AbilityReady))
        {
            GameHarness.Press(card.transform.Find("AbilityButton"));
            if (!card.monsterFightModel.AbilityReady)
                return;
        }
        MonsterFightCard ready = (order == null ? cards : order.Select(i => cards[i])).FirstOrDefault(c => c.monsterFightModel.IsReady);
        if (ready != null)
            GameHarness.Press(ready);
        else if (!(TutorialManager.Instance.StateIs(TutorialStep.FirstDungeon) && TutorialManager.Instance.TutoMask.IsActive))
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
            GameHarness.Press(dialog);
        else if ((popUp is LevelUpPopup || popUp is RewardPopup) && popUp.IsReady)
            GameHarness.Press(popUp.transform.Find("OkButton"));
        if (popUp != null)
            return;
        MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
        if (menu is ScoreCardMenuScript)
            menu.GetComponent<Button>().onClick.Invoke();
        else if (menu is MonsterUnboxingMenu)
            menu.transform.Find("fullScreenButton").GetComponent<Button>().onClick.Invoke();
    }

    // The three-by-three mazes: the key chest, the other chest, the exit through the door.
    static readonly (int, int)[] ChestsThenExit = { (2, 0), (2, 1), (2, 2) };

    /// <summary>
    /// Reads the rail's dialog (unless there is none) until its mask shows the next button, the menu in place.
    /// </summary>
    static MenuMonoBehaviour RailMaskShown(GameHarness game, string failure, bool dialog = true)
    {
        bool read = !dialog;
        Assert.True(game.RunUntil(() =>
        {
            read |= PopUpManager.Instance.CurrentPopUp is DialogPopupScript;
            SkipDialogs();
            return read && PopUpManager.Instance.CurrentPopUp == null && TutorialManager.Instance.TutoMask.MaskEnabled && MenuManager.Instance._menuCurrentLoading == null;
        }, 10), failure + ": " + TutorialState());
        return MenuManager.Instance.CurrentMenu;
    }

    static bool[] FooterEnabled(FooterPanelScript footer)
    {
        return new[] { footer.InnButton, footer.DungeonButton, footer.MonstersButton, footer.ShopButton, footer.SummonButton, footer.MiscButton }.Select(b => b.interactable).ToArray();
    }

    static T Item<T>(Func<T, bool> match) where T : Component =>
        ((MenuListScript)MenuManager.Instance.CurrentMenu).ItemGameObjects.Select(i => i.GetComponent<T>()).Single(i => i != null && match(i));

    /// <summary>TapThroughResults, and the new mode's pop-up, until the menu is shown; returns the reward and mode pop-ups met.</summary>
    static List<string> TapThroughRewards(GameHarness game, string menu)
    {
        var seen = new List<string>();
        Assert.True(game.RunUntil(() =>
        {
            PopUpGeneric popUp = PopUpManager.Instance.CurrentPopUp;
            if (popUp != null && popUp.IsReady && Time.time >= _nextTap && (popUp is RewardPopup || popUp is DifficultyUnlockedPopupScript))
                seen.Add(popUp is RewardPopup reward ? reward.TitleText.text : "DifficultyUnlocked");
            if (popUp is DifficultyUnlockedPopupScript mode && mode.IsReady && Time.time >= _nextTap)
                GameHarness.Press(mode.transform.Find("OkButton"));
            else
                TapThroughResults();
            return IsMenu(menu);
        }, 40), "the results did not lead to " + menu + ": " + TutorialState());
        return seen;
    }

    /// <summary>Every common and rare loot of the dungeon found.</summary>
    static void AllLootFound(string dungeon)
    {
        MazeProgression progression = CampaignsDefinitionManager.Instance.GetDungeonProgressionByID(dungeon);
        progression.CommonLoot = new[] { true, true };
        progression.RareLoot = new[] { true, true };
    }

    /// <summary>The one item of the one inbox gift of that id.</summary>
    static Valuable Gift(string id) => Assert.Single(Assert.Single(InboxManager.Instance.GetInbox(), m => m.Gift?.Id == id).Gift.Items);

    static (ValuableType, long) Paid(string id) => (Gift(id).ItemType, (long)Gift(id).Amount);
    #endregion
}

/*
 * Drives the whole game through a GameHarness to test its social features: inbox gifts and
 * messages, allies added by code, invites, greetings, redeem codes, Facebook sharing, enlisting
 * rewards and ally selection for a dungeon. Each test boots a returning player with
 * StartReturningPlayer, optionally seeding the saved data, then opens menus and pop-ups and
 * presses their buttons by reading private Button fields through reflection. Waits run the harness
 * loop until a condition holds, and Shown() describes the screen when one times out. Other players
 * are OtherPlayer objects that log in over HTTP and send and read messages through the server's
 * SyncInbox command, so both sides meet only on the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The inbox and its gifts, friends and ally codes, allies for a dungeon, enlisting, redeem codes, Facebook.
// The game's player is a returning player past the tutorial; the other player is a second client of the server
// stand-in, spoken to by plain HTTP with the game's own parameter classes.
public class SocialTests
{
    [Fact]
    public void InboxSyncsListsOpensClaimsAndDeletes()
    {
        using var game = new GameHarness();
        // The gift file is written before the player boots, so it is already in place when the
        // game first syncs its inbox; GID 7 carries 40 diamonds, the amount checked after the
        // claim.
        WriteServerFile(game, "global_inbox.json", new[] { GlobalGift(7, new Valuable(ValuableType.Diamond, 40)) });
        StartReturningPlayer(game);
        var bob = new OtherPlayer(game, "bob");
        // Bob's greeting lands in the player's inbox, and the player's thank-you is only queued in
        // the local outbox until the next sync.
        bob.Send(MyInbox(), MessageToSendType.Greeting, "greetinghello");
        InboxManager.Instance.SendGreeting(bob.Inbox, InboxManager.GreetingType.GreetingThankYou);

        var inbox = OpenMenu<InboxMenuScript>(game, "InboxMenu");

        // Opening the inbox menu synced it: the queued thank-you left the outbox and reached bob,
        // and the inbox now holds the global gift and bob's greeting.
        Assert.Empty(InboxManager.Instance.OutBox.Messages);
        Assert.Contains(bob.ReceivedMessages(), m => (string)m["Title"] == "greetingthankyou_title");
        Assert.Equal(2, InboxManager.Instance.GetInbox().Count);
        Assert.Equal(2, inbox.ItemGameObjects.Count);
        // Read before the claim, so the check below is exactly this value plus the gift's 40
        // diamonds.
        long gems = ProgressionManager.Instance.PlayerProgression.Gems.Value;
        Press(Item(inbox, m => m.Gift != null), "_button");
        var popUp = WaitPopUp<InboxMessagePopUp>(game);
        Press(popUp, "_claimButton");
        Assert.Equal(gems + 40, ProgressionManager.Instance.PlayerProgression.Gems.Value);

        Assert.True(inbox.DeleteAllButton.gameObject.activeSelf);
        inbox.DeleteAllButton.onClick.Invoke();
        Assert.Empty(InboxManager.Instance.GetInbox());

        // A fresh sync must not bring the deleted messages back, the global gift included.
        SyncInbox(game);
        Assert.Empty(InboxManager.Instance.GetInbox());
    }

    [Fact]
    public void GiftsThatDoNotFitTheBoxWaitBehindTheSlotShopWhileTheOthersAreClaimed()
    {
        using var game = new GameHarness();
        var monster = new Valuable(new NPCMonster("MushroomFire", 1, 0, MonsterStarGrowthModel.HPAndDP));
        var vipPoints = new Valuable(ValuableType.SpecialItem, 10, "VIPPoint");
        WriteServerFile(game, "global_inbox.json", new[] { GlobalGift(1, monster), GlobalGift(2, vipPoints) });
        StartReturningPlayer(game);
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        // Capping the slots at the current count leaves no room, so the monster gift cannot be
        // claimed.
        data.MaxMonstersSlot = data.MonstersInventory.Count; // a full box
        int vipLevel = data.CurrentVIPLevel;
        var inbox = OpenMenu<InboxMenuScript>(game, "InboxMenu");

        // Claiming the monster into a full box opens the slot shop; closing it returns to the
        // message, which is quit without the gift being taken.
        Press(Item(inbox, m => m.Gift.Items[0].ItemType == ValuableType.Monster), "_button");
        Press(WaitPopUp<InboxMessagePopUp>(game), "_claimButton");
        Press(WaitPopUp<MiniShopPopUp>(game), "_closingCross");
        GameHarness.Press(WaitPopUp<InboxMessagePopUp>(game).transform.Find("QuitButton"));
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5));
        // Both gifts are still waiting, since nothing was claimed.
        Assert.Equal(2, InboxManager.Instance.GetInbox().Count);
        // Accepting all takes the VIP points and again meets the full box for the monster, shown
        // by the slot shop opening once more.
        inbox.AcceptAllGiftButton.onClick.Invoke();
        Press(WaitPopUp<MiniShopPopUp>(game), "_closingCross");

        WaitPopUp<VIPLevelUpPopup>(game);
        // The ten VIP points are expected to raise the VIP level by exactly one, announced by the
        // level-up pop-up.
        Assert.Equal(vipLevel + 1, data.CurrentVIPLevel);
        Assert.Equal(ValuableType.Monster, Assert.Single(InboxManager.Instance.GetInbox()).Gift.Items[0].ItemType);
    }

    [Fact]
    public void AnAllyCodeInviteReachesTheOtherPlayerWhoseAcceptMakesThemAllies()
    {
        using var game = new GameHarness();
        StartReturningPlayer(game);
        var bob = new OtherPlayer(game, "bob");
        var friends = OpenMenu<FriendMenuScript>(game, "FriendMenu");
        string code = ProgressionManager.Instance.PlayerProgression.AllyCode;
        // The sub-header shows the code in three groups of five, so a code such as ABCDEFGHIJKLMNO
        // appears as ABCDE-FGHIJ-KLMNO.
        Assert.Equal(15, code.Length);
        Assert.Contains(code.Substring(0, 5) + "-" + code.Substring(5, 5) + "-" + code.Substring(10), SubHeaderText("AllyCode"));

        Press(friends, "_addFriend");
        var enter = WaitPopUp<EnterAllyCodePopUp>(game);
        // Fifteen characters with the two dashes hold only thirteen of the code's: refused.
        Field<InputField>(enter, "_inputField").text = bob.AllyCode.Substring(0, 13).Insert(10, "-").Insert(5, "-");
        Press(enter, "_validateButton");
        Assert.True(Field<Text>(enter, "_errorText").gameObject.activeSelf);
        Assert.Same(enter, PopUpManager.Instance.CurrentPopUp);
        // The dash at 10 goes in first, so the one at 5 does not shift it: 15 characters become 16
        // with a dash at index 10, then 17 as xxxxx-xxxxx-xxxxx. The reverse order would put the
        // second dash inside the second group.
        Field<InputField>(enter, "_inputField").text = bob.AllyCode.Insert(10, "-").Insert(5, "-");
        Press(enter, "_validateButton");
        Press(WaitPopUp<AllyInvitePopUp>(game), "_acceptButton");
        Assert.Equal("addally_invitesent_title", Field<LocalizedTextField>(WaitPopUp<MessagePopUp>(game), "_title").LocalizedText);

        // With the second argument true the check holds while bob is only invited; after his
        // accept and a sync the plain check holds and the invited one no longer does.
        Assert.True(FriendManager.Instance.IsFriend(bob.Inbox, true));
        // The counter already counts the invited ally.
        Assert.Equal("1/" + FriendManager.Instance.FriendsMax, SubHeaderText("Counter"));
        // Exactly one invite request must reach bob, and its sender object id is the player's own
        // inbox id.
        JObject invite = (JObject)Assert.Single(bob.ReceivedMessages(), m => (int)m["MsgType"] == (int)InboxMessageType.InviteRequest);
        Assert.Equal(MyInbox(), (string)invite["Sender"]["objectId"]);
        bob.Send(MyInbox(), MessageToSendType.InviteAccept);
        SyncInbox(game);
        Assert.True(FriendManager.Instance.IsFriend(bob.Inbox));
        Assert.False(FriendManager.Instance.IsFriend(bob.Inbox, true));
    }

    [Fact]
    public void InvitesArrivingAreAcceptedOrDeclinedFromTheirMessageAndTheSendersAreTold()
    {
        using var game = new GameHarness();
        StartReturningPlayer(game);
        var carol = new OtherPlayer(game, "carol");
        var dave = new OtherPlayer(game, "dave");
        carol.Send(MyInbox(), MessageToSendType.Invite);
        dave.Send(MyInbox(), MessageToSendType.Invite);
        var inbox = OpenMenu<InboxMenuScript>(game, "InboxMenu");
        // The counter text counts both pending invites.
        Assert.Equal("2 invites", inbox.InviteCounter.LocalizedText);

        Press(Item(inbox, m => m.Sender.nickname == "carol"), "_button");
        var popUp = WaitPopUp<InboxMessagePopUp>(game);
        // An invite message carries no gift, so its claim button stays hidden.
        Assert.False(Field<Button>(popUp, "_claimButton").gameObject.activeSelf);
        Press(popUp, "_acceptButton");
        Press(Item(inbox, m => m.Sender.nickname == "dave"), "_button");
        Press(WaitPopUp<InboxMessagePopUp>(game), "_declineButton");
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5), Shown());
        Assert.Empty(InboxManager.Instance.GetInbox());
        Assert.True(FriendManager.Instance.IsFriend(carol.Inbox));
        // A declined invite leaves dave neither an ally nor an invited one.
        Assert.False(FriendManager.Instance.IsFriend(dave.Inbox) || FriendManager.Instance.IsFriend(dave.Inbox, true));

        MenuManager.Instance.FooterPanel.InnButton.onClick.Invoke();
        // The replies are sent on the next sync; the test waits for the home screen with an empty
        // outbox before reading them on each sender's side.
        Assert.True(game.RunUntil(() => MenuIs("InnMenu") && InboxManager.Instance.OutBox.Messages.Count == 0, 10), "the replies were not sent");
        Assert.Contains(carol.ReceivedMessages(), m => (string)m["Title"] == "acceptinvitemsg_title");
        Assert.Contains(dave.ReceivedMessages(), m => (string)m["Title"] == "declineinvitemsg_title");
    }

    [Fact]
    public void TypedCodesAreRefusedWithTheReasonBeforeAnyInvite()
    {
        using var game = new GameHarness();
        StartReturningPlayer(game);
        var bob = new OtherPlayer(game, "bob");
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        var inn = (InnMenuScript)MenuManager.Instance.CurrentMenu;

        // Eleven characters cannot be a code, so the refusal is the entry pop-up's own error text
        // rather than a server message.
        Assert.Equal("enterallycode_notvalidcode", TypeAllyCode(game, inn, "ABCDE-FGHIJ"));
        Assert.Equal("addally_thisisyourcode_title", TypeAllyCode(game, inn, ProgressionManager.Instance.PlayerProgression.AllyCode));
        Assert.Equal("addally_friendnotfound_title", TypeAllyCode(game, inn, "ZZZZZZZZZZZZZZZ"));
        // The daily count at its limit with today's date refuses the code for the day.
        data.NumberFriendAddedByCodeToday = GlobalGameConfigManager.Instance.GameConfig.MaxAddFriendByDay;
        data.LastAddedFriendByCodeDate = DateTime.Today;
        Assert.Equal("friendpopup_toomanyfriendtoday_title", TypeAllyCode(game, inn, bob.AllyCode));
        // With yesterday's date the daily limit no longer applies, so the refusal that follows
        // comes from the zero ally room.
        data.LastAddedFriendByCodeDate = DateTime.Today.AddDays(-1);
        data.FriendsMax = 0;
        Assert.Equal("inboxmessage_nomorefriendroom_title", TypeAllyCode(game, inn, bob.AllyCode));
        // None of the refused codes left a pending invite behind.
        Assert.Empty(data.PendingInvites);
    }

    [Fact]
    public void AnAllyDeletedOrAnInviteLeftUnansweredIsDroppedAndTold()
    {
        using var game = new GameHarness();
        var bob = new OtherPlayer(game, "bob");
        var carol = new OtherPlayer(game, "carol");
        StartReturningPlayer(game, data =>
        {
            data.Friends.Add(bob.Card());
            Ally invited = carol.Card();
            // An invite one hour older than the configured limit, read as hours since it feeds
            // AddHours, is old enough to be dropped on the next check.
            invited.addedDate = DateTime.UtcNow.AddHours(-GlobalGameConfigManager.Instance.GameConfig.autoUnfriendPending - 1);
            data.PendingInvites.Add(invited);
        });

        var friends = OpenMenu<FriendMenuScript>(game, "FriendMenu");
        // The expired invite is gone once the menu is open, and only bob's row is listed.
        Assert.Empty(FriendManager.Instance.PendingInvites);
        FriendMenuItem row = Assert.Single(friends.ItemGameObjects).GetComponent<FriendMenuItem>();
        Press(row, "_deleteButton");
        Press(WaitPopUp<QuestionPopUp>(game), "_acceptButton");
        Assert.Empty(FriendManager.Instance.Friends);
        // A deleted ally stays in the historic list even after leaving the allies.
        Assert.Contains(bob.Inbox, FriendManager.Instance.FriendHistoric);
        Assert.Equal("0/" + FriendManager.Instance.FriendsMax, SubHeaderText("Counter"));

        MenuManager.Instance.FooterPanel.InnButton.onClick.Invoke();
        // Both the deleted ally and the expired invite get a decline message once the outbox has
        // been sent.
        Assert.True(game.RunUntil(() => MenuIs("InnMenu") && InboxManager.Instance.OutBox.Messages.Count == 0, 10), "the declines were not sent");
        Assert.Contains(bob.ReceivedMessages(), m => (string)m["Title"] == "declineinvitemsg_title");
        Assert.Contains(carol.ReceivedMessages(), m => (string)m["Title"] == "declineinvitemsg_title");
    }

    [Fact]
    public void AGreetingChosenForAnAllyIsSentOnceADay()
    {
        using var game = new GameHarness();
        var bob = new OtherPlayer(game, "bob");
        StartReturningPlayer(game, data => data.Friends.Add(bob.Card()));
        var friends = OpenMenu<FriendMenuScript>(game, "FriendMenu");
        FriendMenuItem row = Assert.Single(friends.ItemGameObjects).GetComponent<FriendMenuItem>();

        // The same greeting is sent twice to check that the second one on the same day is not
        // queued.
        for (int i = 0; i < 2; i++)
        {
            GameHarness.Press(row);
            var greeting = WaitPopUp<SendGreetingPopUp>(game);
            // The snapping scroll's index matches the greeting enum, so this picks the hello
            // greeting.
            Field<ScrollRectSnapping>(greeting, "_scroll").SetCurrentIndex((int)InboxManager.GreetingType.GreetingHello);
            Press(greeting, "_SendButton");
            var confirm = WaitPopUp<QuestionPopUp>(game);
            Assert.Contains("greetinghello_body", Field<LocalizedTextField>(confirm, "_body").LocalizedText);
            Press(confirm, "_acceptButton");
            Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5), Shown());
        }

        // Two sends leave a single queued message.
        MessageToSend sent = Assert.Single(InboxManager.Instance.OutBox.Messages);
        Assert.Equal("greetinghello", sent.message);
        MenuManager.Instance.FooterPanel.InnButton.onClick.Invoke();
        Assert.True(game.RunUntil(() => MenuIs("InnMenu") && InboxManager.Instance.OutBox.Messages.Count == 0, 10), "the greeting was not sent");
        JToken received = Assert.Single(bob.ReceivedMessages());
        Assert.Equal("greetinghello_title", (string)received["Title"]);
        // The first parameter carries the sending player's name.
        Assert.Equal("Tester", (string)received["Params"][0]);
    }

    [Fact]
    public void ARedeemCodeIsCheckedSentAndItsGiftShownAndCredited()
    {
        using var game = new GameHarness();
        var gift = new Gift();
        gift.Items.Add(new Valuable(ValuableType.Diamond, 50));
        // The code expires 30 days from now and carries 50 diamonds.
        WriteServerFile(game, "codes.json", new[] { new { code = "WELCOME", gift, endAt = DateTime.UtcNow.AddDays(30) } });
        StartReturningPlayer(game);
        long gems = ProgressionManager.Instance.PlayerProgression.Gems.Value;
        MiscMenuItem(game, "miscmenu_redeemcode");

        var redeem = WaitPopUp<RedeemCodePopUp>(game);
        // A text with spaces and punctuation is refused by the pop-up itself, with its error text
        // and no message.
        Field<InputField>(redeem, "_inputField").text = "no such code!";
        Press(redeem, "_validateButton");
        Assert.True(Field<Text>(redeem, "_errorText").gameObject.activeSelf);
        // A well-formed code unknown to the server is refused by a message pop-up, which closes
        // back to the redeem pop-up.
        Field<InputField>(redeem, "_inputField").text = "NOSUCHCODE";
        Press(redeem, "_validateButton");
        MessagePopUp refused = WaitPopUp<MessagePopUp>(game);
        Assert.Equal("redeemcode_notvalidcode_title", Field<LocalizedTextField>(refused, "_title").LocalizedText);
        Press(refused, "_button");
        // The lower-case text is accepted for the upper-case code, which is stored as WELCOME
        // below.
        Field<InputField>(WaitPopUp<RedeemCodePopUp>(game), "_inputField").text = "welcome";
        Press(redeem, "_validateButton");

        var shown = WaitPopUp<PromotionalGiftPopUp>(game);
        // The diamonds are credited as soon as the gift is shown, before its claim button is
        // pressed.
        Assert.Equal(gems + 50, ProgressionManager.Instance.PlayerProgression.Gems.Value);
        Assert.Equal("WELCOME", Assert.Single(ProgressionManager.Instance.PlayerData.redeemedGiftList).objectId.Value);
        Press(shown, "_claimButton");
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5), "the pop-ups did not close: " + Shown());
    }

    [Fact]
    public void FacebookConnectingAndSharingEndCleanlyWhenTheSignInIsRefused()
    {
        using var game = new GameHarness();
        StartReturningPlayer(game);
        var inn = (InnMenuScript)MenuManager.Instance.CurrentMenu;

        inn.FBConnectButton.onClick.Invoke();
        Press(WaitPopUp<FacebookConnectPopUp>(game), "_connectButton");
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5), "the connection did not end: " + Shown());
        // A refused sign-in leaves the player with no Facebook id, while the Facebook tutorial is
        // still marked as seen.
        Assert.True(string.IsNullOrEmpty(ProgressionManager.Instance.PlayerProgression.FBID));
        Assert.Contains("FB", ProgressionManager.Instance.PlayerData.FirstTimeTutos);

        inn.AlliesButton.onClick.Invoke();
        var enter = WaitPopUp<EnterAllyCodePopUp>(game);
        Press(enter, "_facebook");
        Press(enter, "_twitter");
        // The shared URL must carry the code in its escaped form, as GenerateAllyCodeFromString
        // formats it.
        string code = FriendMenuScript.GenerateAllyCodeFromString(ProgressionManager.Instance.PlayerProgression.AllyCode);
        Assert.Contains(Uri.EscapeDataString(code), Engine.LastOpenedURL);
        // Sharing opens a URL and leaves the entry pop-up open.
        Assert.Same(enter, PopUpManager.Instance.CurrentPopUp);
    }

    [Fact]
    public void PlayersEnlistedByTheAllyCodeReachARewardTierMailedWhenTheInboxIsLeft()
    {
        using var game = new GameHarness();
        StartReturningPlayer(game, data => ProgressionManager.Instance.PlayerProgression.XpLevel = 4);
        GlobalGameConfigModel config = GlobalGameConfigManager.Instance.GameConfig;
        // Exactly as many recruits as the first reward tier needs each send an enlist message to
        // the player.
        for (int i = 0; i < config.EnlistedNeededForRewardLevel[0]; i++)
        {
            new OtherPlayer(game, "recruit" + i).Send(MyInbox(), MessageToSendType.Greeting, "msg_enlist_player", "Messages/EnlistReward.png");
        }
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;

        ((InnMenuScript)MenuManager.Instance.CurrentMenu).InboxButton.onClick.Invoke();
        // Opening the inbox reads the enlist messages, so the count below equals the number of
        // recruits.
        Assert.True(game.RunUntil(() => MenuIs("InboxMenu") && MenuManager.Instance.CurrentMenu.IsReady, 10), Shown());
        Assert.Equal(config.EnlistedNeededForRewardLevel[0], data.EnlistedPlayers.Count);
        // Leaving the inbox for the home screen grants the first reward tier in a pop-up.
        MenuManager.Instance.FooterPanel.InnButton.onClick.Invoke();

        GameHarness.Press(WaitPopUp<RewardPopup>(game).transform.Find("OkButton"));
        Assert.Equal(1, data.EnlistRewardLevel);
        Valuable mailed = InboxManager.Instance.GetInbox().Single(m => m.Title == "msg_enlist_reward_title").Gift.Items.Single();
        // The reward is mailed as a single item: FireBottle with the configured number of potions.
        Assert.Equal(("FireBottle", (long)config.EnlistNumPotions), (mailed.ItemId, mailed.Amount.Value));
        Assert.True(game.RunUntil(() => MenuIs("InnMenu") && PopUpManager.Instance.CurrentPopUp == null, 10), Shown());
        ((InnMenuScript)MenuManager.Instance.CurrentMenu).EnlistButton.onClick.Invoke();
        var tiers = WaitPopUp<EnlistPopup>(game);
        // Of four tier backgrounds, only the first is tinted away from white, the one tier
        // reached.
        Assert.Equal(new[] { true, false, false, false }, tiers.RewardBGs.Select(bg => bg.color != Color.white).ToArray());
        // Opening the enlist pop-up marks every enlisted player as seen.
        Assert.Equal(data.EnlistedPlayers.Count, data.LastEnlistNumberSeen);
    }

    [Fact]
    public void AlliesSyncedForADungeonAreProposedPickedAndPutOnCoolDownOnceUsed()
    {
        using var game = new GameHarness();
        var bob = new OtherPlayer(game, "bob");
        var carol = new OtherPlayer(game, "carol");
        StartReturningPlayer(game, data =>
        {
            data.Friends.Add(bob.Card());
            // A full team, as the tutorial leaves it.
            while (data.MonstersInventory.Count < 4) data.AddMonster(new PlayerMonster("MushroomFire", 0, 1, 0, MonsterStarGrowthModel.HPAndDP));
            TeamDefinition team = data.GetTeam();
            for (int i = 0; i < 4; i++) team.Monsters[i] = data.MonstersInventory[i].Id;
        });
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        // The ally selection works for the current dungeon, here the first one of the first
        // campaign.
        CampaignsDefinitionManager.Instance.CurrentDungeon = CampaignsDefinitionManager.Instance.AllChapters[0].Campaigns[0].Dungeons[0];

        var menu = OpenMenu<AllySelectionMenu>(game, "AllySelectionMenu");
        List<AllySelectionMenuItem> items = menu.ItemGameObjects.Select(go => go.GetComponent<AllySelectionMenuItem>()).ToList();
        // The list always has the proposing count: bob as an ally, carol as a registered player
        // who is not one, and bots for the rest.
        Assert.Equal(AlliesCacheManager.AllyProposingCount, items.Count);
        AllySelectionMenuItem bobItem = items.Single(i => Field<Ally>(i, "_definition").objectId == bob.Inbox);
        Assert.True(Field<GameObject>(bobItem, "_friendIndicator").activeSelf);
        Assert.Single(items, i => Field<Ally>(i, "_definition").objectId == carol.Inbox);
        // Apart from bob and carol, every proposed ally is a bot.
        Assert.Equal(items.Count - 2, items.Count(i => Field<Ally>(i, "_definition").bot));

        Press(bobItem, "_button");
        Assert.True(game.RunUntil(() => MenuIs("TeamSelectionMenu"), 10), Shown());
        Assert.Equal(bob.Inbox, FriendManager.Instance.SelectedAlly.objectId);
        // The chosen ally's leader takes the generic ally monster id in the team.
        Assert.Equal(TeamDefinition.AllyMonsterGenericID, FriendManager.Instance.SelectedAlly.leaderMonster.Id);

        // The dungeon, won with the ally, ends on its score card (as MazeScript ends it).
        long coins = data.GetSpecialItemCount("FriendCoin");
        // The constructor arguments stand as the game's own code passes them when a dungeon ends.
        MenuManager.Instance.CurrentMissionRecord = new MissionRecord(10, 0, 0, true, null, CampaignsDefinitionManager.Instance.CurrentDungeon,
            null, null, null);
        MenuManager.Instance.ReturnToMenuScene("ScoreCardMenu");
        Assert.True(game.RunUntil(() => MenuIs("ScoreCardMenu") && MenuManager.Instance.CurrentMenu.IsReady, 10), Shown());
        // Reaching the score card records bob in the allies cache as used.
        Assert.NotNull(FileManager.Instance.GetJSONObject<Allies>("AlliesCache.json", false, true).GetUsedAlly(bob.Inbox));
        // Two taps move the score card on, each followed by one loop frame.
        for (int tap = 0; tap < 2; tap++)
        {
            MenuManager.Instance.CurrentMenu.GetComponent<Button>().onClick.Invoke();
            game.Loop.Frame();
        }
        Assert.True(game.RunUntil(() => data.GetSpecialItemCount("FriendCoin") > coins, 15), "no friend bonus: " + Shown());
        // The player's bonus is exactly the configured self-coin amount, counted from the value
        // read before the dungeon.
        Assert.Equal(coins + GlobalGameConfigManager.Instance.GameConfig.UseFriendSelfCoinBonus, data.GetSpecialItemCount("FriendCoin"));
        // The friend is told at the next inbox sync.
        SyncInbox(game);
        Assert.Contains(bob.ReceivedMessages(), m => (string)m["Title"] == "afriendusedyou_title");
    }

    [Fact]
    public void TheTutorialsSecondDungeonProposesItsThreeHelpersWithTheirOwnLeaders()
    {
        using var game = new GameHarness();
        StartReturningPlayer(game);
        // At this tutorial step the ally list is the tutorial's helpers rather than synced allies.
        ProgressionManager.Instance.PlayerData.CurrentTutorialStep = TutorialStep.NextDungeonRail;
        MenuManager.Instance.PushMenu("AllySelectionMenu");
        Assert.True(game.RunUntil(() => MenuIs("AllySelectionMenu") && MenuManager.Instance.CurrentMenu.IsReady, 10), Shown());

        var menu = (AllySelectionMenu)MenuManager.Instance.CurrentMenu;
        List<Ally> helpers = menu.ItemGameObjects.Select(go => Field<Ally>(go.GetComponent<AllySelectionMenuItem>(), "_definition")).ToList();
        // The order is fixed: a fire, a wood and a water rat as leaders.
        Assert.Equal(new[] { "RatFire", "RatWood", "RatWater" }, helpers.Select(a => a.leaderMonster.MonsterId));
        Assert.All(helpers, a => Assert.True(a.bot && a.level == 5));
    }

    // ----------------------------------------------------------------------------------------------------------------

    /// <summary>
    /// The footer's "misc" menu, and the item with that text pressed.
    /// </summary>
    static void MiscMenuItem(GameHarness game, string key)
    {
        // The misc menu is reached from the footer, not pushed.
        MenuManager.Instance.FooterPanel.MiscButton.onClick.Invoke();
        Assert.True(game.RunUntil(() => MenuIs("MiscMenu") && MenuManager.Instance.CurrentMenu.IsReady, 10), "no misc menu: " + Shown());
        // RunUntil with a condition that never holds just runs the game for half a second, letting
        // the list's items settle before they are searched.
        game.RunUntil(() => false, 0.5f);
        string text = LocalizationManager.Instance.Localize(key);
        var list = (MenuListScript)MenuManager.Instance.CurrentMenu;
        // The item is matched by its localized text, and Single fails unless exactly one item
        // shows it.
        list.ItemGameObjects.Single(go => go.transform.Find("Text").GetComponent<Text>().text == text).GetComponent<Button>().onClick.Invoke();
    }

    /// <summary>
    /// The home screen's "add allies" pop-up with a code typed and validated: what it says (its error text, or the
    /// title of the message that follows), the message then closed.
    /// </summary>
    static string TypeAllyCode(GameHarness game, InnMenuScript inn, string code)
    {
        // The pop-up is opened from the home screen's allies button, so the inn menu passed in
        // must be the current one.
        inn.AlliesButton.onClick.Invoke();
        var enter = WaitPopUp<EnterAllyCodePopUp>(game);
        Field<InputField>(enter, "_inputField").text = code;
        Press(enter, "_validateButton");
        Text error = Field<Text>(enter, "_errorText");
        string said;
        if (error.gameObject.activeSelf)
        {
            // The invalid-code error may contain more than the localized text, so a match maps it
            // back to its key; any other error text is returned as it reads.
            said = error.text.Contains(LocalizationManager.Instance.Localize("enterallycode_notvalidcode")) ? "enterallycode_notvalidcode" : error.text;
        }
        else
        {
            MessagePopUp message = WaitPopUp<MessagePopUp>(game);
            said = Field<LocalizedTextField>(message, "_title").LocalizedText;
            // A refusal from the server is a message pop-up, closed here after its title is read.
            Press(message, "_button");
        }
        // A short run lets the closing message hand back to the entry pop-up if it reopens.
        game.RunUntil(() => false, 0.3f);
        // The entry pop-up is still open after an error text, or after a message returned to it,
        // and is quit so each call starts from the home screen with no pop-up.
        if (PopUpManager.Instance.CurrentPopUp is EnterAllyCodePopUp open)
        {
            GameHarness.Press(open.transform.Find("QuitButton"));
        }
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5), Shown());
        return said;
    }

    static T Field<T>(object owner, string name)
    {
        // Public and non-public instance fields are searched, so the private button and text
        // fields of the game's scripts can be read.
        const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Public;
        // GetField looks only at the runtime type and the fields it inherits; a private field
        // declared in a base class is not found, and a missing name gives a null field and a
        // NullReferenceException.
        return (T)owner.GetType().GetField(name, any).GetValue(owner);
    }

    static string SubHeaderText(string child)
    {
        return MenuManager.Instance.CurrentMenu.SubHeader.transform.Find(child).GetComponent<Text>().text;
    }

    static InboxMessageItem Item(InboxMenuScript inbox, Func<MessageModel, bool> which)
    {
        // Only active rows are considered, and Single fails unless exactly one of them matches the
        // filter.
        return inbox.ItemGameObjects.Select(go => go.GetComponent<InboxMessageItem>()).Single(i => i.gameObject.activeInHierarchy && which(i.Message));
    }

    /// <summary>
    /// A new player boots (the tutorial's first dungeon), then comes back past the tutorial, with a name and the news
    /// seen: the boot from the scene "Update" syncs, installs the rest of the content and shows the home screen.
    /// </summary>
    static void StartReturningPlayer(GameHarness game, Action<CompressedProgressionData> seed = null)
    {
        // The seed runs on the saved data during the boot, before the home screen is waited for.
        game.BootReturningPlayer(seed);
        Assert.True(game.RunUntil(() => MenuIs("InnMenu") && PopUpManager.Instance.CurrentPopUp == null, 20), "no home screen: " + Shown());
        // Half a second more lets the home screen settle before the test acts.
        game.RunUntil(() => false, 0.5f);
    }

    static string Shown()
    {
        PopUpGeneric popUp = PopUpManager.Instance.CurrentPopUp;
        MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
        // The texts of every Text under the pop-up are joined with " | " to help show why a wait
        // failed.
        string text = popUp == null ? "" : string.Join(" | ", popUp.GetComponentsInChildren<Text>().Select(t => t.text));
        // An example with nothing open: "menu InnMenu, pop-up none".
        return "menu " + (menu == null ? "none" : menu.name) + ", pop-up " + (popUp == null ? "none" : popUp.name + " (" + text + ")");
    }

    static bool MenuIs(string name)
    {
        MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
        // The menu's GameObject name is compared, so a null current menu counts as no match.
        return menu != null && menu.name == name;
    }

    static T OpenMenu<T>(GameHarness game, string name) where T : MenuMonoBehaviour
    {
        MenuManager.Instance.PushMenu(name);
        // The menu must be shown, ready and free of pop-ups within 15 seconds, otherwise the test
        // fails with what is on screen.
        Assert.True(game.RunUntil(() => MenuIs(name) && MenuManager.Instance.CurrentMenu.IsReady && PopUpManager.Instance.CurrentPopUp == null, 15),
            name + " not shown: " + Shown());
        game.RunUntil(() => false, 0.5f);
        // The cast throws if the pushed name opened a menu of another type.
        return (T)MenuManager.Instance.CurrentMenu;
    }

    static T WaitPopUp<T>(GameHarness game) where T : PopUpGeneric
    {
        // A pop-up of the type must be current and ready; a pop-up of another type keeps the wait
        // going.
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp is T popUp && popUp.IsReady, 15),
            typeof(T).Name + " not shown: " + Shown());
        // The extra 0.3 seconds lets the pop-up finish opening before its buttons are pressed.
        game.RunUntil(() => false, 0.3f);
        return (T)PopUpManager.Instance.CurrentPopUp;
    }

    static void Press(object owner, string buttonField)
    {
        GameHarness.Press(Field<Button>(owner, buttonField));
    }

    static void SyncInbox(GameHarness game)
    {
        bool done = false;
        // The callback only marks the end; the wait below fails if it never comes within 10
        // seconds.
        InboxManager.Instance.SyncInboxes((s, e) => done = true, true);
        Assert.True(game.RunUntil(() => done, 10), "the inbox sync did not end");
    }

    /// <summary>
    /// The player's database id is also its inbox address for the other players.
    /// </summary>
    static string MyInbox() { return UpdateManager.GetLocalRegistry().Session.DataBaseId.ToString(); }

    static MessageModel GlobalGift(int gid, Valuable item)
    {
        var gift = new Gift();
        gift.Items.Add(item);
        return new MessageModel
        {
            GID = gid, Title = "inbox_gift_title", Body = "inbox_gift_body", Summary = "inbox_gift_summary", Gift = gift,
            sentDate = DateTime.UtcNow.AddMinutes(-5),
        };
    }

    static void WriteServerFile(GameHarness game, string name, object content)
    {
        // The file is saved with Json.NET in the server's folder, where the server reads it under
        // that name.
        File.WriteAllText(Path.Combine(game.ServerFolder, name), JsonConvert.SerializeObject(content));
    }

    /// <summary>
    /// Another player: a second client of the server stand-in, with its own account and ally card.
    /// </summary>
    sealed class OtherPlayer
    {
        /// <summary>
        /// One HttpClient is shared by every other player.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        readonly string _url;
        readonly string _token;
        readonly OutboxModel _outbox = new OutboxModel();
        public readonly string Inbox;
        public readonly string Nickname;
        public readonly string AllyCode;

        public OtherPlayer(GameHarness game, string nickname)
        {
            _url = game.ServerUrl;
            Nickname = nickname;
            // The login runs while _token is still null, so it goes without an Authorization
            // header.
            JObject session = Post("/login", new { login = nickname + "-device", password = "", deviceId = nickname, platform = "Desktop",
                clientVersion = "1" });
            _token = (string)session["sessionToken"];
            // The session's player id is this player's inbox address for messages and ally checks.
            Inbox = (string)session["playerId"];
            var card = new ProgressionSyncParams
            {
                platform = "Desktop",
                allyRegistration = new AllyRegistration
                {
                    nickname = nickname, level = 5, leaderMonster = new PlayerMonster("MushroomFire", 0, 1, 0, MonsterStarGrowthModel.HPAndDP),
                },
            };
            // The first Sync registers the ally card, with level 5 and a mushroom leader, and
            // hands back this player's ally code.
            AllyCode = (string)Command("Sync", card)["userAllyCode"];
        }

        /// <summary>
        /// The player as the server hands it to others (an Ally, as AskAllyByCode answers).
        /// </summary>
        public Ally Card()
        {
            // The card is the server's answer for this player's own code, read as an Ally to seed
            // the game's allies or invites.
            return Command("AskAllyByCode", new { clientTime = DateTime.UtcNow, allyCode = AllyCode }).ToObject<Ally>();
        }

        /// <summary>
        /// Every command answer is read from its "response" field.
        /// </summary>
        public JToken Command(string name, object param) { return Post("/command/" + name, param)["response"]; }

        public void Send(string inbox, MessageToSendType type, string key = null, string image = null)
        {
            // The message is queued with this player's nickname as its first parameter and sent at
            // once by the sync that follows.
            _outbox.AddMessage(new MessageToSend { type = type, playerInbox = inbox, message = key, Params = new[] { Nickname }, image = image });
            SyncInbox();
        }

        /// <summary>
        /// Every call syncs again and returns every personal message received so far, since no
        /// last-message date is kept.
        /// </summary>
        public JArray ReceivedMessages() { return (JArray)SyncInbox()["personalMsgs"]["Messages"]; }

        JToken SyncInbox()
        {
            // Syncing from the smallest date asks for all personal messages, and sends whatever is
            // queued.
            JToken result = Command("SyncInbox", new InboxSyncParam { platform = "Desktop", lastPersonalMsg = DateTime.MinValue, msgsToSend = _outbox });
            // The server's lastMsgSentGID goes to Cleanup before the next sync.
            _outbox.Cleanup((int)result["lastMsgSentGID"]);
            return result;
        }

        JObject Post(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _url + path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"),
            };
            if (_token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
            // The request is sent synchronously, so each call finishes before the test goes on.
            HttpResponseMessage response = Http.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            // A failed status fails the test with the path and the server's answer.
            Assert.True(response.IsSuccessStatusCode, path + ": " + text);
            return JObject.Parse(text);
        }
    }
}


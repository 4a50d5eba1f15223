using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Boot errors, in-game updates, the save, deep links, support, device transfer. The game reaches the server
// stand-in through a Relay, which keeps what the game sent and can be down or answer a command itself.
public class BootAndSaveTests
{
    // ---- 1. Boot errors ----

    [Fact]
    public void UnreachableBackendShowsTheErrorCodeAndClosingThePopUpRetriesTheBoot()
    {
        // The relay is built but not started, so its reserved address refuses connections and the
        // boot cannot reach the backend.
        using var session = new Session(relayUp: false);
        var (game, relay) = (session.Game, session.Relay);
        StartBoot(relay);

        MessagePopUp popUp = WaitForPopUp<MessagePopUp>(game);
        Assert.Equal("need_connection_title", Title(popUp));
        // Error 1 is the code the boot screen's info text shows for this failure.
        Assert.Equal("Error 1", UpdateScript.Instance.UpdateInfo.text);

        // The relay starts on the same Url reserved at construction, so the retry triggered by the
        // pop-up's button finds the backend.
        relay.Start();
        Click(popUp, "button");
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the retried boot did not reach the scene Game");
    }

    [Fact]
    public void InstalledContentBootsOfflineAndAFileOfAnotherLengthIsUninstalledWithError6()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        BootReturningPlayer(game, relay);

        // With the relay down, the reboot must still reach the scene Game without a MessagePopUp,
        // using only the content BootReturningPlayer installed.
        relay.Stop();
        Reboot(game);
        Assert.False(PopUpManager.Instance.CurrentPopUp is MessagePopUp, "an error pop-up was shown offline");

        // One extra byte changes the file's length; the next reboot is expected to report Error 6,
        // delete the Content folder and reset InstalledContentVersion to -1, with the relay still
        // down.
        File.AppendAllText(Path.Combine(game.DataFolder, "Content", "Monsters.wtf"), " ");
        Utils.ProceedToGameReboot(false, false);
        MessagePopUp popUp = WaitForPopUp<MessagePopUp>(game);
        Assert.Equal("error_corrupt_content_title", Title(popUp));
        Assert.Equal("Error 6", UpdateScript.Instance.UpdateInfo.text);
        Assert.False(Directory.Exists(Path.Combine(game.DataFolder, "Content")));
        Assert.Equal(-1, UpdateManager.GetLocalRegistry().InstalledContentVersion);
    }

    [Fact]
    public void ClientOlderThanMinClientVersionGetsTheUpdatePopUpWhichOpensTheStore()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        File.WriteAllText(Path.Combine(game.ServerFolder, "boot.json"),
            "{\"version\": {\"MinClientVersion\": \"99.0\", \"UpdatePath\": \"https://store.example/game\"}}");
        StartBoot(relay);

        MessagePopUp popUp = WaitForPopUp<MessagePopUp>(game);
        Assert.Equal("need_client_update_title", Title(popUp));
        Click(popUp, "button");
        // The store link comes from UpdatePath; afterwards the pop-up stays on top and the scene
        // is still Update, so the boot does not go on.
        Assert.Equal("https://store.example/game", Engine.LastOpenedURL);
        Assert.Same(popUp, PopUpManager.Instance.CurrentPopUp);
        Assert.Equal("Update", Application.loadedLevelName);
    }

    [Fact]
    public void AnswerWithInvalidTimeShowsTheServerTimeAndClosingItReboots()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        DateTime serverTime = DateTime.UtcNow.AddHours(3);
        relay.Answer = path => path == "/command/Sync" ? Envelope(null, false, serverTime) : null;
        StartBoot(relay);

        TimeCheatPopUp popUp = WaitForPopUp<TimeCheatPopUp>(game);
        string template = Localized("timecheat_body");
        // The shown time is cut from the offset where (ServerTime) stands in the template, so the
        // text before it must match the template and the time must end the body for DateTime.Parse
        // to read it.
        string shown = popUp.transform.Find("body").GetComponent<Text>().text.Substring(template.IndexOf("(ServerTime)"));
        // Only the local time of day is compared, so a gap near 1440 minutes is also accepted:
        // shown 00:00 against 23:59 gives off = -1439, and |1439 - 1440| = 1 < 2.
        double off = (DateTime.Parse(shown).TimeOfDay - serverTime.ToLocalTime().TimeOfDay).TotalMinutes;
        Assert.True(Math.Abs(off) < 2 || Math.Abs(Math.Abs(off) - 1440) < 2, "the pop-up shows " + shown + ", not the server's time");
        int updateLoads = 0;
        // Counts loads of the scene Update from here on; exactly one must follow the click.
        Engine.SceneLoaded += name => { if (name == "Update") updateLoads++; };
        Click(popUp, "button");
        Assert.True(game.RunUntil(() => updateLoads == 1, 5), "closing the pop-up did not reboot");
        // Answer still rejects the time of every Sync, so the rebooted boot shows a new
        // TimeCheatPopUp instance.
        Assert.NotSame(popUp, WaitForPopUp<TimeCheatPopUp>(game));
        Assert.Equal("Update", Application.loadedLevelName);
    }

    // ---- 2. In-game update check ----

    [Fact]
    public void InGameCheckWaitsForItsIntervalThenANewerContentLeadsToTheUpdateSceneAndBack()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        BootReturningPlayer(game, relay);
        // The server now offers content version 2 for the checks below.
        File.WriteAllText(Path.Combine(game.ServerFolder, "boot.json"), "{\"version\": {\"ContentVersion\": 2}}");

        // The Sync count before the check: a check within its interval must call back without
        // posting another Sync.
        int syncs = relay.Posted("/command/Sync");
        bool finished = false;
        UpdateManager.Instance.EndDungeonReturnEvents(0.5f, sender => finished = true);
        Assert.True(game.RunUntil(() => finished, 5), "the check within its interval did not call back");
        Assert.Equal(syncs, relay.Posted("/command/Sync"));

        // Moving the last check two hours back puts the next call past its interval, so it syncs,
        // and forceSave true shows up in the posted Sync body.
        UpdateManager.GetLocalRegistry().LastCheck = DateTime.UtcNow.AddHours(-2);
        UpdateManager.Instance.EndDungeonReturnEvents(0.5f, null, forceSave: true);
        MessagePopUp popUp = WaitForPopUp<MessagePopUp>(game);
        Assert.Equal("update_found_popup_title", Title(popUp));
        Assert.True((bool)relay.LastPosted("/command/Sync")["forceSave"]);

        // Accepting the pop-up goes through the scene Update, which is expected to install version
        // 2 and return to Game with CheckUpdateOnLoad set.
        Click(popUp, "button");
        Assert.True(game.RunUntil(() => Application.loadedLevelName == "Update", 5));
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the update scene did not come back to the scene Game");
        Assert.Equal(2, UpdateManager.GetLocalRegistry().InstalledContentVersion);
        Assert.True(UpdateScript.CheckUpdateOnLoad);
    }

    // ---- 3. The save ----

    [Fact]
    public void SaveKeepsThePreviousOneWhichRestoresAnUnreadableOrMissingSave()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        Boot(game, relay);
        ProgressionManager progression = ProgressionManager.Instance;
        string save = Path.Combine(game.DataFolder, "GameSave.wtf");

        progression.PlayerProgression.nickName = "Before";
        // After two saves GameSave_old.wtf is expected to hold the first one (Before) and
        // GameSave.wtf the second.
        progression.SaveProgressionToDisk(true);
        progression.PlayerProgression.nickName = "After";
        progression.SaveProgressionToDisk(true);

        // An unreadable save gives way to the backup: the read returns Before, the text logged
        // during it names the restore, and GameSave.wtf ends up byte for byte equal to
        // GameSave_old.wtf.
        File.WriteAllText(save, "not a save");
        string log = GameHarness.Logged(() => Assert.Equal("Before", progression.ReadProgressionFromDisk().nickName));
        Assert.Contains("SaveRestoredFromBackup : Save File corrupt", log);
        Assert.Equal(File.ReadAllBytes(Path.Combine(game.DataFolder, "GameSave_old.wtf")), File.ReadAllBytes(save));

        // A missing save is restored the same way, logged with a different reason.
        File.Delete(save);
        log = GameHarness.Logged(() => Assert.Equal("Before", progression.ReadProgressionFromDisk().nickName));
        Assert.Contains("SaveRestoredFromBackup : Save File missing", log);
    }

    [Fact]
    public void SaveReturnedBySyncReplacesTheLocalOneWithTheRollBackPopUpOutsideTheUpdateScene()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        Boot(game, relay);
        ProgressionManager.Instance.PlayerProgression.nickName = "Keeper";
        Sync(game);

        // The device loses its save: the boot's Sync asks for the server's (no pop-up in the scene Update).
        Utils.ProceedToGameReboot(true, true);
        Assert.True(game.RunUntil(() => Application.loadedLevelName == "Update", 5));
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot with the server's save did not reach the scene Game");
        // The boot's last Sync asked for the server's progress, and the save it got back carries
        // the nickname.
        Assert.True((bool)relay.LastPosted("/command/Sync")["retrieveProgress"]);
        Assert.Equal("Keeper", ProgressionManager.Instance.PlayerProgression.nickName);

        // In the scene Game: the save is replaced, then the roll-back pop-up sends the player to the scene Update.
        ProgressionManager.Instance.WipeLoadedProgression();
        File.Delete(Path.Combine(game.DataFolder, "GameSave.wtf"));
        File.Delete(Path.Combine(game.DataFolder, "GameSave_old.wtf"));
        UpdateManager.Instance.CheckUpdateInGame();
        MessagePopUp popUp = WaitForPopUp<MessagePopUp>(game);
        Assert.Equal("error_nonvalid_vref_title", Title(popUp));
        Assert.Equal("Keeper", ProgressionManager.Instance.PlayerProgression.nickName);
        Click(popUp, "button");
        Assert.True(game.RunUntil(() => Application.loadedLevelName == "Update", 5));
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot after the roll-back did not reach the scene Game");
        Assert.Equal("Keeper", ProgressionManager.Instance.PlayerProgression.nickName);
    }

    [Fact]
    public void SaveWithOldIdsIsConvertedBeforeItsSync()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        Boot(game, relay);
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        // An id that is not numeric, with HasNewIds false, makes the game convert ids before
        // syncing.
        data.FriendHistoric.Add("oLdPaRsEiD");
        data.HasNewIds = false;

        Sync(game);

        // The ConvertIds body is the JSON array of the old ids; afterwards the flag is set and the
        // single friend id parses as a long.
        Assert.Equal(new JArray("oLdPaRsEiD"), relay.LastPosted("/command/ConvertIds"));
        Assert.True(data.HasNewIds);
        Assert.True(long.TryParse(data.FriendHistoric.Single(), out _), "the old id was not replaced: " + data.FriendHistoric.Single());
    }

    // ---- 4. Deep links ----

    [Fact]
    public void DeepLinkWaitsOutsideTheGameSceneAndEachFormLeadsToItsScreen()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        // IAPEnabled is set true for the boot; the Offer link below is expected to end on the shop
        // menu.
        File.WriteAllText(Path.Combine(game.ServerFolder, "boot.json"), "{\"version\": {\"IAPEnabled\": true}}");
        // This helper returns in the scene Update, so the first link arrives outside the scene
        // Game; it stays pending until the Misc menu shows, then is cleared.
        RebootPastTheTutorial(game, relay);

        DeepLinkManager links = DeepLinkManager.Instance;
        links.TravelTo("MiscMenu");
        Assert.True(links.ThereIsADeepLinkToProcess());
        WaitForMenu<MiscMenuScript>(game);
        Assert.False(links.ThereIsADeepLinkToProcess());

        links.TravelTo("https://www.example.com/news");
        // A web address is opened at once, and the inn menu comes back.
        Assert.Equal("https://www.example.com/news", Engine.LastOpenedURL);
        WaitForMenu<InnMenuScript>(game);

        // A Code link fills the redeem pop-up's input field with the text after the colon.
        links.TravelTo("Code:WELCOME");
        RedeemCodePopUp redeem = WaitForPopUp<RedeemCodePopUp>(game);
        Assert.Equal("WELCOME", redeem.transform.Find("inputField").GetComponent<InputField>().text);
        // Each pop-up is closed before the next link, so the next WaitForPopUp sees the new one on
        // top.
        Close(game, redeem);

        links.TravelTo("MonsterCard:ScarabFire");
        Assert.Equal("ScarabFire", WaitForPopUp<MonsterPopUp>(game).Monster.MonsterId);
        Close(game, PopUpManager.Instance.CurrentPopUp);

        links.TravelTo("Offer:StarterPack");
        Assert.Equal("offer_starterpack", Title(WaitForPopUp<OfferPopUp>(game)));
        WaitForMenu<ShopMenuScript>(game);
        Close(game, PopUpManager.Instance.CurrentPopUp);

        links.TravelTo("PVP");
        MessagePopUp pvp = WaitForPopUp<MessagePopUp>(game);
        // In this state the PVP link is refused with a pop-up.
        Assert.Equal("pvp_cantenterpvplevel_title", Title(pvp));
        Close(game, pvp);

        // An event's link with no sync since the event began: the sync first, then the event's begin pop-up.
        UpdateManager.GetLocalRegistry().LastTimeSync = DateTime.MinValue;
        int syncs = relay.Posted("/command/Sync");
        links.TravelTo("CampaignDetailMenu/Events/event_fire");
        Assert.Equal("event_fire", WaitForPopUp<EventBeginPopUp>(game).EventDef.Id);
        Assert.Equal(syncs + 1, relay.Posted("/command/Sync"));
    }

    [Fact]
    public void DungeonLinkOutsideTheGameSceneEndsOnTheCampaignDetailMenu()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        RebootPastTheTutorial(game, relay);

        DeepLinkManager.Instance.TravelTo("CampaignDetailMenu/Campaigns/ch01_cp01_dg_01");
        // The link is taken in the scene Update; the wait is for the scene Game and a ready
        // CampaignDetailMenuScript.
        Assert.True(game.RunUntil(() => Application.loadedLevelName == "Game" && MenuManager.Instance.CurrentMenu is CampaignDetailMenuScript m && m.IsReady),
            "no campaign detail menu (menu: " + MenuManager.Instance.CurrentMenu?.name + ")");
        // Two seconds of frames, every pop-up closed, two more seconds: the menu must still be the
        // campaign detail one, so nothing opening after it navigates away.
        game.RunUntil(() => false, 2);
        while (PopUpManager.Instance.CurrentPopUp != null) Close(game, PopUpManager.Instance.CurrentPopUp);
        game.RunUntil(() => false, 2);
        Assert.IsType<CampaignDetailMenuScript>(MenuManager.Instance.CurrentMenu);
    }

    // ---- 5. Support ----

    [Fact]
    public void SupportMenuListsAButtonPerPrintableLinkAndOpensTheSupportAddressWithItsParameters()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        BootReturningPlayer(game, relay);
        GlobalGameConfigModel config = GlobalGameConfigManager.Instance.GameConfig;
        // A go-to with a caption but no link; the list asserted below holds only the faq and
        // contact items, in that order, so it gets no button.
        config.GoTos.Add(new SuppotGoTo { ButtonCaption = "supportmenu_nolink" });

        MenuManager.Instance.PushMenu("MiscMenu");
        Click(Item(WaitForMenu<MiscMenuScript>(game), "miscmenu_support_menu_button"));
        SupportMenu support = WaitForMenu<SupportMenu>(game);
        Assert.Equal(new[] { Localized("supportmenu_faq"), Localized("supportmenu_contactus") },
            support.ItemGameObjects.Select(item => item.transform.Find("Text").GetComponent<Text>().text));

        Click(Item(support, "supportmenu_faq"));
        Assert.Equal("http://www.support-site.example/faq/", Engine.LastOpenedURL);
        Click(Item(support, "supportmenu_contactus"));
        string id = UpdateManager.GetLocalRegistry().Session.DataBaseId.ToString();
        // The contact address carries p=Desktop, the DataBaseId as u, an empty e, the id's
        // HashData as h, the language suffix as l and an unchecked cb, and ends with
        // feedback=false.
        Assert.StartsWith(config.SUPPORT_ADDRESS + "?p=Desktop&u=" + id + "&e=&h=" + Utils.HashData(id) + "&l="
            + LocalizationManager.Instance.LanguageCodeSuffix + "&cb=", Engine.LastOpenedURL);
        Assert.EndsWith("&feedback=false", Engine.LastOpenedURL);
    }

    // ---- 6. Device transfer ----

    [Fact]
    public void DeviceTransferOpensFromTheUpdateSceneAndTheMiscMenuAndEndsWithoutFacebook()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        // DeviceTransferEnabled true is expected to make the scene Update show its transfer
        // button.
        File.WriteAllText(Path.Combine(game.ServerFolder, "boot.json"), "{\"version\": {\"DeviceTransferEnabled\": true}}");
        RebootPastTheTutorial(game, relay);

        // The boot screen's button: the Facebook stand-in refuses the sign-in, the fail pop-up ends the feature and
        // the boot goes on.
        Assert.True(game.RunUntil(() => UpdateScript.Instance != null && UpdateScript.Instance.DeviceTransferButton.activeSelf, 20),
            "the scene Update did not show its transfer button");
        Click(UpdateScript.Instance.DeviceTransferButton.transform);
        Click(WaitForPopUp<DeviceTransferPopUp>(game), "connectButton");
        DTFailPopUp fail = WaitForPopUp<DTFailPopUp>(game);
        // One second of frames shows the fail pop-up does not leave the scene Update by itself;
        // only its okButton lets the boot go on.
        game.RunUntil(() => false, 1);
        Assert.Equal("Update", Application.loadedLevelName);
        Click(fail, "okButton");
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot did not go on after the transfer");
        ReachTheInn(game);

        // The Misc menu's last item; closing the transfer pop-up closes its waiting pop-up too.
        MenuManager.Instance.PushMenu("MiscMenu");
        // From the Misc menu the transfer pop-up opens again, and its closeButton must leave no
        // pop-up on top within five seconds.
        Click(Item(WaitForMenu<MiscMenuScript>(game), "miscmenu_deviceTransfer"));
        Click(WaitForPopUp<DeviceTransferPopUp>(game), "closeButton");
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5),
            "the transfer's pop-ups stayed open (" + PopUpManager.Instance.CurrentPopUp?.name + ")");
    }

    [Fact]
    public void DeviceTransferRefusedForACoolDownShowsItAndDoesNotReboot()
    {
        using var session = new Session();
        var (game, relay) = (session.Game, session.Relay);
        relay.Answer = path => path == "/command/ExecuteDeviceTransfer" ? Envelope(3600) : null;
        Boot(game, relay);

        // Another player's game opens the confirmation pop-up; confirming is expected to post
        // ExecuteDeviceTransfer.
        DeviceTransferManager.Instance.ShowSelected(new DungeonMonstersGame { playerID = "7", playerName = "Other", level = 3 });
        Click(WaitForPopUp<DTDoTransferPopUp>(game), "confirmButton");
        Assert.Equal("devicetransfer_timeBlock_title", Title(WaitForPopUp<MessagePopUp>(game)));
        // A second of frames after the time-block pop-up, the scene must still be Game, so the
        // refusal does not reboot.
        game.RunUntil(() => false, 1);
        Assert.Equal("Game", Application.loadedLevelName);
    }

    [Fact]
    public void DeviceTransferCoolDownMessageTellsTheWaitLeft()
    {
        using var session = new Session();
        session.Relay.Answer = path => path == "/command/ExecuteDeviceTransfer" ? Envelope(3600) : null;
        Boot(session.Game, session.Relay);

        DeviceTransferManager.Instance.ShowSelected(new DungeonMonstersGame { playerID = "7", playerName = "Other", level = 3 });
        Click(WaitForPopUp<DTDoTransferPopUp>(session.Game), "confirmButton");
        // The 3600 of the answer must appear in the pop-up's body text.
        Assert.Contains("3600", WaitForPopUp<MessagePopUp>(session.Game).transform.Find("body").GetComponent<Text>().text);
    }

    // ---- helpers ----

    static void StartBoot(Relay relay)
    {
        Environment.SetEnvironmentVariable(ServerCommandManager.BACKEND_URL_VARIABLE, relay.Url);
        GameScenes.Register();
        Engine.LoadScene("Update");
    }

    static void Boot(GameHarness game, Relay relay)
    {
        StartBoot(relay);
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot did not reach the scene Game");
    }

    /// <summary>
    /// The game's reboot (the session kept), back to the scene Game.
    /// </summary>
    static void Reboot(GameHarness game)
    {
        // ProceedToGameReboot(false, false) is the plain reboot used throughout; the waits check
        // it passes through the scene Update and comes back to Game.
        Utils.ProceedToGameReboot(false, false);
        Assert.True(game.RunUntil(() => Application.loadedLevelName == "Update", 5));
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the reboot did not reach the scene Game");
    }

    /// <summary>
    /// A new player's boot, then the tutorial marked complete and the game's reboot: in the scene Update again.
    /// </summary>
    static void RebootPastTheTutorial(GameHarness game, Relay relay)
    {
        Boot(game, relay);
        // With the tutorial marked complete, the next boot is a returning player's; the helper
        // stops as soon as the scene Update is loaded.
        TutorialManager.Instance.SetState(TutorialStep.TutorialComplete);
        Utils.ProceedToGameReboot(false, false);
        Assert.True(game.RunUntil(() => Application.loadedLevelName == "Update", 5));
    }

    /// <summary>
    /// A player past the tutorial, back at the inn: the whole content installed (not the first-time one).
    /// </summary>
    static void BootReturningPlayer(GameHarness game, Relay relay)
    {
        RebootPastTheTutorial(game, relay);
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the reboot did not reach the scene Game");
        // The full content, not the first-time one, must be installed.
        Assert.False(UpdateManager.GetLocalRegistry().IsFTUVersion);
        ReachTheInn(game);
    }

    /// <summary>
    /// The player closes what waits over the menus (the daily news) and lands on the inn.
    /// </summary>
    static void ReachTheInn(GameHarness game)
    {
        while (PopUpManager.Instance.CurrentPopUp != null) Close(game, PopUpManager.Instance.CurrentPopUp);
        // Pop-ups are closed one at a time above, and each Close fails the test after five
        // seconds, so the loop cannot spin forever; then the inn menu must show.
        WaitForMenu<InnMenuScript>(game);
    }

    /// <summary>
    /// An in-game check with no interval: the save goes to the server.
    /// </summary>
    static void Sync(GameHarness game)
    {
        bool done = false;
        // The callback is the only sign that the check ended; ten seconds are allowed.
        UpdateManager.Instance.CheckUpdateInGame(false, false, sender => done = true);
        Assert.True(game.RunUntil(() => done, 10), "the in-game sync did not end");
    }

    static T WaitForPopUp<T>(GameHarness game, float seconds = 20f) where T : PopUpGeneric
    {
        // The pop-up must be the top one, ready and active in the hierarchy; on failure the
        // message names whatever is on top instead.
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp is T p && p.IsReady && p.gameObject.activeInHierarchy, seconds),
            "no " + typeof(T).Name + " shown (top pop-up: " + (PopUpManager.Instance.CurrentPopUp != null ? PopUpManager.Instance.CurrentPopUp.name : "none") + ")");
        var popUp = (T)PopUpManager.Instance.CurrentPopUp;
        // One more frame runs after the pop-up is found, before the caller acts on it.
        game.Loop.Frame();
        return popUp;
    }

    static T WaitForMenu<T>(GameHarness game) where T : MenuMonoBehaviour
    {
        // A fixed ten-second limit, unlike WaitForPopUp's adjustable one.
        Assert.True(game.RunUntil(() => MenuManager.Instance.CurrentMenu is T m && m.IsReady && m.gameObject.activeInHierarchy, 10),
            "no " + typeof(T).Name + " shown (menu: " + (MenuManager.Instance.CurrentMenu != null ? MenuManager.Instance.CurrentMenu.name : "none") + ")");
        return (T)MenuManager.Instance.CurrentMenu;
    }

    /// <summary>
    /// The back key on a pop-up, and the frames until it is gone.
    /// </summary>
    static void Close(GameHarness game, PopUpGeneric popUp)
    {
        // The name is read before closing, for the failure message.
        string name = popUp.name;
        popUp.CloseWithNoValidation();
        // ReferenceEquals compares identity only: any other pop-up on top, or none, counts as
        // closed.
        Assert.True(game.RunUntil(() => !ReferenceEquals(PopUpManager.Instance.CurrentPopUp, popUp), 5), name + " did not close");
    }

    /// <summary>
    /// The item of a menu list whose text is the key's.
    /// </summary>
    static Transform Item(MenuListScript menu, string key)
    {
        // Single fails when no item, or more than one, shows the localized text.
        return menu.ItemGameObjects.Single(item => item.transform.Find("Text").GetComponent<Text>().text == Localized(key)).transform;
    }

    static string Localized(string key) { return LocalizationManager.Instance.Localize(key); }

    /// <summary>
    /// A command's answer (GameCommandResult) as the server writes it.
    /// </summary>
    static string Envelope(JToken response, bool validTime = true, DateTime? serverTime = null)
    {
        // serverTime defaults to now and channel is always 0; response is the command's own
        // answer, such as 3600 for the transfer cool-down.
        return new JObject { ["response"] = response, ["validTime"] = validTime, ["serverTime"] = serverTime ?? DateTime.UtcNow, ["channel"] = 0 }.ToString();
    }

    static string Title(PopUpGeneric popUp)
    {
        // Reads the title's LocalizedText, which the tests compare with localization keys rather
        // than shown text.
        return popUp.transform.Find("title").GetComponent<LocalizedTextField>().LocalizedText;
    }

    static void Click(Component root, string child)
    {
        Click(root.transform.Find(child));
    }

    static void Click(Transform button)
    {
        // onClick is invoked directly, skipping OnPointerClick's active, enabled and interactable
        // check, so the bound calls run even on a disabled button.
        button.GetComponent<Button>().onClick.Invoke();
    }

    /// <summary>
    /// A test's game and its relay. At the end a few frames run first, so that what is under way (a file read, an
    /// answer) lands before the engine is reset: a singleton of the game waiting for it would wait in the next test.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly GameHarness Game = new GameHarness();
        public readonly Relay Relay;

        /// <summary>
        /// The relay forwards to the harness's server URL; relayUp false leaves it unstarted.
        /// </summary>
        public Session(bool relayUp = true) { Relay = new Relay(Game.ServerUrl, relayUp); }

        public void Dispose()
        {
            Game.RunUntil(() => false, 0.5f);
            Relay.Dispose();
            Game.Dispose();
        }
    }

    static string FreeUrl()
    {
        // Port 0 lets the system pick a free loopback port; the probe is stopped so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>
    /// The game's way to the server stand-in: passes each request on and keeps what the game posted; Answer may
    /// answer a path itself (a body, or null to pass it on); stopped, the address refuses connections.
    /// </summary>
    sealed class Relay : IDisposable
    {
        /// <summary>
        /// One HttpClient is shared by every relay for forwarding.
        /// </summary>
        static readonly HttpClient Client = new HttpClient();
        readonly string _target;
        /// <summary>
        /// Written by thread-pool tasks and read by the test, so every access locks it.
        /// </summary>
        readonly List<(string Path, string Body)> _posted = new List<(string, string)>();
        HttpListener _listener;
        /// <summary>
        /// Chosen once, so Stop followed by Start keeps the address the game was given.
        /// </summary>
        public readonly string Url = FreeUrl();
        public Func<string, string> Answer = path => null;

        public Relay(string target, bool start = true)
        {
            _target = target;
            if (start) Start();
        }

        public void Start()
        {
            // A closed HttpListener cannot be started again, so each Start makes a new one.
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The loop holds its own listener, so it still watches the one it serves after Stop
            // nulls the field or a later Start replaces it.
            HttpListener listener = _listener;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once its listener is closed, which ends the loop.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Each request is handled in its own task, so a slow forward does not hold up
                    // the next accept.
                    _ = Task.Run(() => Pass(context));
                }
            });
        }

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Close();
            _listener = null;
        }

        public int Posted(string path) { lock (_posted) return _posted.Count(p => p.Path == path); }

        public JToken LastPosted(string path)
        {
            // Last throws if nothing was posted on that path, and the body must be JSON.
            lock (_posted) return JToken.Parse(_posted.Last(p => p.Path == path).Body);
        }

        async Task Pass(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            // The body is read for every method, before Answer decides, so it can be both recorded
            // and forwarded.
            string body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            // Only POSTs are recorded, and before any answer, so a test sees them even when Answer
            // replies itself.
            if (context.Request.HttpMethod == "POST") lock (_posted) _posted.Add((path, body));
            // Answer runs on a pool thread and sees only the path; null means forward.
            string own = Answer(path);
            byte[] bytes;
            if (own != null)
            {
                context.Response.StatusCode = 200;
                bytes = Encoding.UTF8.GetBytes(own);
            }
            else
            {
                // Forwarding keeps the method, the path, a POST body sent as JSON and the
                // Authorization header; other request headers are not copied.
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), _target + path);
                if (context.Request.HttpMethod == "POST") request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                string session = context.Request.Headers["Authorization"];
                if (session != null) request.Headers.TryAddWithoutValidation("Authorization", session);
                using HttpResponseMessage response = await Client.SendAsync(request);
                // The server's status code and body are passed back; its headers are not.
                context.Response.StatusCode = (int)response.StatusCode;
                bytes = await response.Content.ReadAsByteArrayAsync();
            }
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the output stream ends the response.
            context.Response.OutputStream.Close();
        }

        public void Dispose() { Stop(); }
    }
}

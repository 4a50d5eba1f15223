using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;

// The menus, the shop and purchases, energy and VIP, challenges and quests, the daily gift and news,
// the settings; a returning player (tutorial done) on the home screen, against the game server stand-in.
public class MenuShopTests
{
    [Fact]
    public void HomeScreenFooterHeaderPushPopDeepLinkAndBackKey()
    {
        using var game = BootToInn();
        var inn = (InnMenuScript)MenuManager.Instance.CurrentMenu;
        Assert.Equal(((long)ProgressionManager.Instance.PlayerProgression.Gems).ToString(), HeaderText("RightInfos/GemsText"));
        Assert.Equal("1", Badge(MenuManager.Instance.FooterPanel.ShopButton.transform));

        // PvP is locked below the minimum level: chains, and a message on tap that the back key closes.
        Assert.True(inn.PvPButton.transform.Find("Chains").gameObject.activeSelf);
        inn.PvPButton.onClick.Invoke();
        Assert.Equal("pvp_cantenterpvplevel_title", Title(PopUpManager.Instance.CurrentPopUp));
        PressBack(game);
        Assert.Null(PopUpManager.Instance.CurrentPopUp);

        // The footer goes to a screen; a screen pushed over it; its return button pops it.
        MenuManager.Instance.FooterPanel.MiscButton.onClick.Invoke();
        Wait(game, "MiscMenu");
        Item((MenuListScript)MenuManager.Instance.CurrentMenu, "miscmenu_credits").onClick.Invoke();
        Wait(game, "CreditsMenu");
        Assert.Equal(2, MenuManager.Instance.MenuSize);
        GameHarness.Press(((CreditsMenu)MenuManager.Instance.CurrentMenu).ButtonTransform);
        Wait(game, "MiscMenu");
        Assert.Equal(1, MenuManager.Instance.MenuSize);

        // A deep link opens the shop on its tab.
        MenuManager.Instance.GoToMenuByDeepLink(new[] { "ShopMenu", "GoldShop" });
        Wait(game, "ShopMenu");
        Assert.Equal(new[] { "Offer_Gold_S", "Offer_Gold_L" }, Rows(MenuManager.Instance.CurrentMenu));

        // The back key on the home screen asks whether to quit; "yes" quits.
        MenuManager.Instance.FooterPanel.InnButton.onClick.Invoke();
        Wait(game, "InnMenu");
        PressBack(game);
        var quit = Assert.IsType<QuestionPopUp>(PopUpManager.Instance.CurrentPopUp);
        Assert.Equal("quitpopup_title", Title(quit));
        Click(quit, "declineButton");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void ShopSellsForDiamondsOffersAMiniShopWhenShortAndAnUnpaidInAppPurchaseEndsInItsFailureMessage()
    {
        using var game = BootToInn();
        MenuManager.Instance.FooterPanel.ShopButton.onClick.Invoke();
        Wait(game, "ShopMenu");
        MenuMonoBehaviour shop = MenuManager.Instance.CurrentMenu;
        long gems = Gems();

        // An item offer bought with diamonds.
        Click(shop, "ButtonZone/ItemsButton");
        Settle(game);
        Assert.Equal(new[] { "Offer_BuyMoreSlots", "Offer_GoldKeys", "Offer_HPBottle", "Offer_FireBottle" }, Rows(shop).Take(4));
        long bottles = Count(new Valuable(ValuableType.SpecialItem, 1, "HPBottle"));
        Row(shop, "Offer_HPBottle").onClick.Invoke();
        Assert.Equal(gems - 5, Gems());
        Assert.Equal(bottles + 1, Count(new Valuable(ValuableType.SpecialItem, 1, "HPBottle")));

        // Too few diamonds for a gold offer: the diamond mini-shop.
        OfferManager.Instance.DebitValuable(new Valuable(ValuableType.Diamond, Gems()), "test");
        Click(shop, "ShopSlot/BackButton");
        Settle(game);
        Click(shop, "ButtonZone/CoinsButton");
        Settle(game);
        Row(shop, "Offer_Gold_S").onClick.Invoke();
        Settle(game);
        var miniShop = Assert.IsType<MiniShopPopUp>(PopUpManager.Instance.CurrentPopUp);
        Assert.Equal(new[] { "Offer_Diamonds_S", "Offer_Diamonds_L" }, Rows(miniShop));

        // An in-app offer: the store declines it; the failure message, nothing credited, the purchase lock released.
        Click(miniShop, "closingCross");
        Settle(game);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            Row(shop, "Offer_Gold_S").onClick.Invoke();
            Settle(game);
            Row(PopUpManager.Instance.CurrentPopUp, "Offer_Diamonds_S").onClick.Invoke();
            Settle(game);
            Assert.Equal("popup_purchase_failed_title", Title(PopUpManager.Instance.CurrentPopUp));
            Assert.Equal(0, Gems());
            PopUpManager.Instance.CloseAllPopUps();
        }
    }

    [Fact]
    public void AnApprovedPurchaseThatTheServerRefusesCreditsNothingAndIsNoLongerPending()
    {
        using var game = BootToInn();
        MenuManager.Instance.FooterPanel.ShopButton.onClick.Invoke();
        Wait(game, "ShopMenu");
        MenuMonoBehaviour shop = MenuManager.Instance.CurrentMenu;
        Click(shop, "ButtonZone/DiamondsButton");
        Settle(game);
        long gems = Gems();

        TestStore.ApproveNextPurchase();
        Row(shop, "Offer_Diamonds_S").onClick.Invoke();
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp is MessagePopUp, 5), "no answer to the purchase");
        Assert.Equal("popup_purchase_failed_title", Title(PopUpManager.Instance.CurrentPopUp));
        Assert.Equal(gems, Gems());
        Assert.Empty(FileManager.Instance.GetJSONObject<List<Offer>>("pOffs.json", false));
    }

    [Fact]
    public void AnApprovedPurchaseSetAsideIsReplayedWhenTheShopOpensAndItsReportReleasesThePurchaseLock()
    {
        using var game = BootToInn();
        long gems = Gems();
        // The store approves a purchase while a content reload (OfferManager gives InAppManager the store's products
        // again) has set the purchase aside: it waits until pop-ups may be shown.
        TestStore.ApproveNextPurchase();
        InAppManager.Instance.PurchaseInApp(OfferManager.Instance.GetOfferById("Diamonds_S"), "DiamondShop");
        InAppManager.Instance.Init(OfferManager.Instance.GetAllOffers().Where(o => o.PriceType == PriceType.InAppPurchase).Select(o => o.InAppIdGooglePlay).ToList());
        Settle(game);
        PopUpManager.Instance.CloseAllPopUps();

        // The shop opens: the purchase is replayed; its offer is found again by its product, and the player is asked
        // to retry or to report it. The report (refused by the server) ends the purchase.
        MenuManager.Instance.FooterPanel.ShopButton.onClick.Invoke();
        Wait(game, "ShopMenu");
        var retry = Assert.IsType<RetryPurchaseValidationPopup>(PopUpManager.Instance.CurrentPopUp);
        Click(retry, "contactOptionButton");
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5), "the retry pop-up stayed");
        Assert.Equal(gems, Gems());

        // The purchase lock is released: the next purchase reaches the store, which declines it.
        MenuMonoBehaviour shop = MenuManager.Instance.CurrentMenu;
        Click(shop, "ButtonZone/DiamondsButton");
        Settle(game);
        Row(shop, "Offer_Diamonds_S").onClick.Invoke();
        Settle(game);
        Assert.Equal("popup_purchase_failed_title", Title(PopUpManager.Instance.CurrentPopUp));
    }

    [Fact]
    public void EnergyRefillWithinTheDailyVIPAllowanceAndWhatAVIPLevelGrants()
    {
        using var game = BootToInn();
        CompressedProgressionData data = ProgressionManager.Instance.PlayerData;
        OfferManager.Instance.CreditValuable(new Valuable(ValuableType.Diamond, 20));
        long gems = Gems();

        // The refill pop-up (the campaign screens show it when energy is short): diamonds for full energy, once a
        // day without VIP; the challenge signal counted.
        data.CurrentEnergy = 0;
        Click(PopUpManager.Instance.PushPopup("RefillPopUp"), "purchaseButton", game);
        Assert.Equal((long)data.EnergyMaximum, data.CurrentEnergy);
        Assert.Equal(gems - 10, Gems());
        Assert.Equal(0, data.EnergyRefillLeft.Value);
        Assert.Equal(1, data.Challenges.GetDailyValueOfChallengeCounter("BuyFoodRefill"));

        // None left today: the VIP low-status pop-up instead, nothing spent.
        data.CurrentEnergy = 0;
        Click(PopUpManager.Instance.PushPopup("RefillPopUp"), "purchaseButton", game);
        Assert.IsType<VIPLowStatusPopUp>(PopUpManager.Instance.CurrentPopUp);
        Assert.Equal(0, data.CurrentEnergy);
        Assert.Equal(gems - 10, Gems());
        PopUpManager.Instance.CloseAllPopUps();

        // VIP points reach VIP 1: the level-up pop-up grants its perks; the header shows it, its VIP button the table.
        data.AddSpecialItem("VIPPoint", 10);
        ((VIPLevelUpPopup)PopUpManager.Instance.PushPopup("VIPLevelUpPopUp")).InitializeText(0);
        Settle(game);
        Assert.Equal(2, data.EnergyRefillLeft.Value);
        Assert.Equal(5, data.GetSpecialItemCount("RaidTicket"));
        Assert.Equal(6, ProgressionManager.Instance.PlayerProgression.CurrentFightTokens);
        Assert.Equal("VIP 1", HeaderText("VIPButton/VIPLevel"));
        PopUpManager.Instance.CloseAllPopUps();
        Click(MenuManager.Instance.HeaderPanel, "HeaderBG/VIPButton", game);
        Assert.IsType<VIPPopUp>(PopUpManager.Instance.CurrentPopUp);

        // The next day the VIP level's refills come back (the header checks it every frame).
        data.EnergyRefillLeft.Value = 0;
        data.Challenges.StartTime = DateTime.UtcNow.AddDays(-1);
        Settle(game, 0.1f);
        Assert.Equal(2, data.EnergyRefillLeft.Value);
    }

    [Fact]
    public void ChallengesCountedThroughPlayAreShownAndAClaimedQuestIsMailedAndItsThreadAdvances()
    {
        using var game = BootToInn();
        ChallengeModel challenges = ProgressionManager.Instance.PlayerData.Challenges;
        int mails = InboxManager.Instance.GetInbox().Count;

        // Three dungeons cleared: the day's dungeon challenge is done (its reward mailed), the achievement counts 3/5,
        // the thread's first quest can be claimed.
        challenges.UpdateChallenge("CompleteCampaignDungeon", 3);
        Assert.Equal(mails + 1, InboxManager.Instance.GetInbox().Count);

        // The challenge screen (the home screen's quest button): the day's challenges, then the achievements tab.
        ((InnMenuScript)MenuManager.Instance.CurrentMenu).QuestButton.onClick.Invoke();
        Wait(game, "ChallengeMenu");
        var menu = (ChallengeMenuScript)MenuManager.Instance.CurrentMenu;
        GameObject daily = menu.ItemGameObjects[0];
        Assert.False(daily.transform.Find("progression").gameObject.activeSelf);
        Assert.Equal("0/2", menu.ItemGameObjects[1].transform.Find("progression").GetComponent<Text>().text);
        menu.SubheaderScript.AchievementTab.onClick.Invoke();
        Settle(game, 1f);
        Transform chain = menu.ItemGameObjects[0].transform;
        Assert.Equal("3/5", chain.Find("progression").GetComponent<Text>().text);
        Assert.Equal(2, chain.Find("starsHolder").childCount);

        // The quest thread screen (the home screen's thread button): the quest claimed is mailed, the thread moves on.
        MenuManager.Instance.FooterPanel.InnButton.onClick.Invoke();
        Wait(game, "InnMenu");
        ((InnMenuScript)MenuManager.Instance.CurrentMenu).QuestThreadButton.onClick.Invoke();
        Wait(game, "QuestThreadMenu");
        Transform row = ((MenuListScript)MenuManager.Instance.CurrentMenu).ItemGameObjects[0].transform;
        row.Find("ClaimButton").GetComponent<Button>().onClick.Invoke();
        Settle(game, 1f);
        Assert.Equal(mails + 2, InboxManager.Instance.GetInbox().Count);
        Assert.Equal("quest_fusion", challenges.QuestsInProgress[0].QuestID);
        Assert.True(row.Find("ShowButton").gameObject.activeSelf);
    }

    [Fact]
    public void TheAchievementsTabIsEmptyWhenTheContentHasNoAchievements()
    {
        using var game = BootToInn();
        GlobalGameConfigManager.Instance.GameConfig.Achievements = null;
        ((InnMenuScript)MenuManager.Instance.CurrentMenu).QuestButton.onClick.Invoke();
        Wait(game, "ChallengeMenu");
        var menu = (ChallengeMenuScript)MenuManager.Instance.CurrentMenu;

        menu.SubheaderScript.AchievementTab.onClick.Invoke();
        Settle(game, 1f);
        Assert.Empty(menu.ItemGameObjects);
    }

    [Fact]
    public void DailyGiftAfterADayTheLocalNotificationsAndTheDailyNewsFromTheHomeScreen()
    {
        using var game = BootToInn(d => d.LastDailyReward = DateTime.Now.AddHours(-30));
        AndroidNotificationManager notifications = SA_Singleton<AndroidNotificationManager>.Instance;
        notifications.CancelAllLocalNotifications();
        ProgressionManager.Instance.PlayerData.CurrentEnergy = 0;
        int mails = InboxManager.Instance.GetInbox().Count;

        // Back from a dungeon: a sync, then the day's gift (the chain's second day) and the local notifications.
        bool checkedUpdates = false; // the sync's update check ends (its loading pop-up closed) before the next pop-up opens
        UpdateManager.Instance.EndDungeonReturnEvents(0f, sender => checkedUpdates = true, true);
        Assert.True(game.RunUntil(() => checkedUpdates && InboxManager.Instance.GetInbox().Count == mails + 1, 10), "no daily gift");
        MessageModel gift = InboxManager.Instance.GetInbox().Single(m => m.Title == "msg_daily_gift_title");
        Assert.Equal("FriendCoin", gift.Gift.Items[0].ItemId);
        Assert.Contains(notifications.ScheduledNotifications, n => n.Id == -666);

        // The daily news from the home screen's button, over EmptyContextMenu; the back key declines them: home again.
        ((InnMenuScript)MenuManager.Instance.CurrentMenu).DailyNewsButton.onClick.Invoke();
        Wait(game, "EmptyContextMenu");
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp is DailyNewsPopup p && p.IsReady, 5), "no news shown");
        PressBack(game);
        Wait(game, "InnMenu");
        Assert.Null(PopUpManager.Instance.CurrentPopUp);
    }

    [Fact]
    public void SettingsKeptAndHonouredTheCreditsTheNamePopUpAndTheLanguageChoice()
    {
        using var game = BootToInn(d => ProgressionManager.Instance.PlayerProgression.nickName = EnterNamePopUp.DefaultName);
        MenuManager.Instance.FooterPanel.MiscButton.onClick.Invoke();
        Wait(game, "MiscMenu");
        var misc = (MenuListScript)MenuManager.Instance.CurrentMenu;

        // The settings pop-up: music off, kept in settings.json and the music silent; on again.
        Item(misc, "miscmenu_game_settings").onClick.Invoke();
        var settings = Assert.IsType<SettingsPopupScript>(PopUpManager.Instance.CurrentPopUp);
        Settle(game);
        Click(settings, "musicButton");
        Assert.False(FileManager.Instance.GetJSONObject<SettingModel>("settings.json", false, true).MusicActive);
        Assert.Equal(0f, Music().volume);
        Click(settings, "musicButton");
        Assert.True(Music().volume > 0f);
        Click(settings, "closeButton");

        // The credits: the content's credits.txt, highlighted spans coloured.
        Item(misc, "miscmenu_credits").onClick.Invoke();
        Wait(game, "CreditsMenu");
        Assert.Contains("<color=#FFFFBB>Game design</color>", ((CreditsMenu)MenuManager.Instance.CurrentMenu).ScrollerObject.text);
        GameHarness.Press(((CreditsMenu)MenuManager.Instance.CurrentMenu).ButtonTransform);
        Wait(game, "MiscMenu");

        // The default name gets the header's rename button: the name pop-up refuses a name with symbols, keeps one
        // of letters, digits and spaces.
        Transform rename = MenuManager.Instance.HeaderPanel.transform.Find("HeaderBG/LeftInfos/ChangeName");
        Assert.True(rename.gameObject.activeSelf);
        rename.GetComponent<Button>().onClick.Invoke();
        var name = Assert.IsType<EnterNamePopUp>(PopUpManager.Instance.CurrentPopUp);
        Settle(game);
        foreach (string typed in new[] { "Zed!", "Zed 7" })
        {
            name.transform.Find("inputField").GetComponent<InputField>().text = typed;
            Click(name, "validateButton");
        }
        Settle(game);
        Assert.Equal("Zed 7", ProgressionManager.Instance.PlayerProgression.nickName);
        Assert.Equal("Zed 7", HeaderText("LeftInfos/PlayerName"));
        Assert.False(rename.gameObject.activeSelf);

        // The language chosen (English, after the automatic row) is saved and the game boots again from "Update", to the
        // home screen.
        string scene = null;
        Engine.SceneLoaded += loaded => scene = scene ?? loaded;
        Item(misc, "miscmenu_language").onClick.Invoke();
        var language = Assert.IsType<LanguageChoicePopUp>(PopUpManager.Instance.CurrentPopUp);
        Settle(game);
        language.GetComponentInChildren<ScrollRectSnapping>().SetCurrentIndex(1);
        Click(language, "validateButton", game);
        Assert.Equal("Update", scene);
        Assert.Equal("en", FileManager.Instance.GetJSONObject<SettingModel>("settings.json", false, true).Locale);
        Wait(game, MenuManager.HomeMenuName);
        UserSettings.Instance.CurrentSettings.Locale = null;
    }

    // ----- helpers -----

    /// <summary>
    /// A new player boots (the tutorial's first dungeon), then comes back with the tutorial done, the news seen and a
    /// name: the boot from the scene "Update" installs the rest of the content and shows the home screen. seed changes
    /// the save before that.
    /// </summary>
    static GameHarness BootToInn(Action<CompressedProgressionData> seed = null)
    {
        var game = new GameHarness();
        game.BootReturningPlayer(seed);
        Wait(game, MenuManager.HomeMenuName);
        return game;
    }

    /// <summary>
    /// Runs frames until the menu is on top of the stack and shown, then lets its transition end.
    /// </summary>
    static void Wait(GameHarness game, string menu)
    {
        Assert.True(game.RunUntil(() =>
        {
            MenuMonoBehaviour m = MenuManager.Instance.CurrentMenu;
            return m != null && m.name == menu && m.IsReady && m.gameObject.activeInHierarchy && MenuManager.Instance.MenuSize > 0;
        }, 15), "the menu " + menu + " was not shown (" + MenuManager.Instance.CurrentMenu?.name + ")");
        Settle(game);
    }

    static void Settle(GameHarness game, float seconds = 0.5f) { game.RunUntil(() => false, seconds); }

    static void PressBack(GameHarness game)
    {
        game.PressBack();
        Settle(game);
    }

    static string HeaderText(string path)
    {
        return MenuManager.Instance.HeaderPanel.transform.Find("HeaderBG/" + path).GetComponent<Text>().text;
    }

    /// <summary>
    /// The text of the counter badge under a button ("" when hidden).
    /// </summary>
    static string Badge(Transform button)
    {
        NumberedNotificationWidget w = button.GetComponentInChildren<NumberedNotificationWidget>(true);
        Text t = w.GetComponentInChildren<Text>(true);
        return t.text;
    }

    /// <summary>
    /// The title key of a pop-up.
    /// </summary>
    static string Title(PopUpGeneric popUp)
    {
        Assert.NotNull(popUp);
        return popUp.transform.Find("title").GetComponent<LocalizedTextField>().LocalizedText;
    }

    /// <summary>
    /// The button of a list screen's row whose text is the given key's.
    /// </summary>
    static Button Item(MenuListScript list, string key)
    {
        string text = LocalizationManager.Instance.Localize(key);
        return list.ItemGameObjects.First(go => go.transform.Find("Text").GetComponent<Text>().text == text).GetComponent<Button>();
    }

    /// <summary>
    /// The offer rows of the shop widget of a screen or pop-up, in their order.
    /// </summary>
    static string[] Rows(Component owner)
    {
        ShopWidget widget = owner.GetComponentInChildren<ShopWidget>(true);
        return widget.transform.Find("content").Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name).ToArray();
    }

    static Button Row(Component owner, string name)
    {
        return owner.GetComponentInChildren<ShopWidget>(true).transform.Find("content/" + name).GetComponent<Button>();
    }

    static void Click(Component owner, string path) { owner.transform.Find(path).GetComponent<Button>().onClick.Invoke(); }

    /// <summary>
    /// Lets the pop-up or screen come in (and its button wake up), then clicks the button and lets the result show.
    /// </summary>
    static void Click(Component owner, string path, GameHarness game)
    {
        Settle(game, 1f);
        Click(owner, path);
        Settle(game);
    }

    /// <summary>
    /// The channel of the music playing (SoundManager's looping channel).
    /// </summary>
    static AudioSource Music()
    {
        return UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(a => a.loop && a.gameObject.activeInHierarchy);
    }

    static long Gems() { return ProgressionManager.Instance.PlayerProgression.Gems; }

    static long Count(Valuable v) { return OfferManager.Instance.CountValuable(v); }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The monster jobs: summoning, XP fusion, evolution and star evolution, selling, teams, the box, the
// bestiary and the monster pop-up, driven as the player drives them on the screens of a returning player.
public class MonsterTests
{
    /// <summary>
    /// A property, so each use reads ProgressionManager's current data, including after
    /// ReturningPlayer's reboot has reloaded the save.
    /// </summary>
    static CompressedProgressionData PD { get { return ProgressionManager.Instance.PlayerData; } }

    // ---- 1. Summoning ----

    [Theory]
    [InlineData("main_gacha", 1)]     // ten draws paid in diamonds, the first guaranteed
    [InlineData("friends_gacha", 0)]  // paid in friend coins
    [InlineData("cristal_gacha", 0)]  // one crystal of each colour
    public void SummonPaysDrawsSyncsAndComesBackToTheMenu(string gachaId, int pricePoint)
    {
        using var game = new GameHarness();
        // GiveCurrencies runs before the reboot: 500 diamonds, 200 friend coins and one crystal of
        // each colour.
        ReturningPlayer(game, GiveCurrencies);
        var summon = SummonTab(game, gachaId);
        GachaModel gacha = summon.CurrentModel;
        // pricePoint chooses both the price point checked here and the button pressed below: 0 is
        // the left offer button, 1 the middle one.
        GachaPricePoint price = gacha.pricePoints[pricePoint];
        int before = PD.MonstersInventory.Count;
        // A snapshot of diamonds and the four special items, subtracted from after the draw to
        // find what was paid.
        Dictionary<string, long> wallet = Wallet();

        // The two-element array maps pricePoint to its button, so main_gacha's 1 presses
        // SummonOfferButtonsMiddle.
        GameHarness.Press(new[] { summon.SummonOfferButtonsLeft, summon.SummonOfferButtonsMiddle }[pricePoint].GetComponent<Button>());
        // The draw synced, the chest opens: a tap shows every monster left, another goes back to the menu.
        Assert.True(game.RunUntil(() => summon.SummonChest != null, 10), "no summon animation");
        // The first tap reveals the remaining monsters and the second leaves the chest. The wait
        // below needs SummonChest gone, which only the second tap brings.
        game.TapScreen();
        game.TapScreen();
        Assert.True(game.RunUntil(() => summon.SummonChest == null && MenuManager.Instance.ContentPanel.activeSelf, 5), "not back to the menu");

        // For each wallet key, the amount before minus the amount after. A balance that did not
        // change gives 0 and is dropped by the Value != 0 filter below.
        Dictionary<string, long> paid = Wallet().ToDictionary(kv => kv.Key, kv => wallet[kv.Key] - kv.Value);
        // The expected cost depends on the gacha type. A Cristal gacha takes one of each colour, a
        // HardCurrency gacha takes price.price under "Gems", and any other takes price.price of
        // its specialItem.
        var expected = gacha.type == GachaType.Cristal ? new[] { "RedCristal", "GreenCristal", "BlueCristal" }.ToDictionary(c => c, c => 1L)
            : new Dictionary<string, long> { [gacha.type == GachaType.HardCurrency ? "Gems" : gacha.specialItem] = price.price };
        // Both sides are ordered by key before comparing. Any currency charged that the gacha does
        // not name stays in paid and fails the check.
        Assert.Equal(expected.OrderBy(kv => kv.Key), paid.Where(kv => kv.Value != 0).OrderBy(kv => kv.Key));
        // The test relies on drawn monsters being appended after the ones owned before, so
        // skipping the earlier count leaves exactly the draw.
        List<PlayerMonster> drawn = PD.MonstersInventory.Skip(before).ToList();
        Assert.Equal(price.lootAmount, drawn.Count);
        // Only the first includedGaranteeNumber draws must come from the guaranteed pool. For
        // main_gacha at price point 1, this is the guaranteed first draw named on its InlineData.
        Assert.All(drawn.Take(price.includedGaranteeNumber), m => Assert.Contains(m.MonsterId, gacha.guaranteedLoots.Select(l => l.monsterId)));
        Assert.All(drawn, m => Assert.Contains(m.MonsterId, gacha.loots.Concat(gacha.guaranteedLoots).Select(l => l.monsterId)));
        // At most one legendary monster per draw, whatever the number of draws.
        Assert.True(drawn.Count(m => m.Definition.Rarity == MonsterRarity.legendary) <= 1);
        // Every drawn monster is also recorded in the bestiary.
        Assert.All(drawn, m => Assert.Contains(m.MonsterId, PD.MonstersBestiary));
        // The save the server stored shows that the draw was synced, not only applied locally: the
        // same uids in the same order, and the same diamonds.
        PlayerProgressionModel stored = ServerSave(game);
        Assert.Equal(PD.MonstersInventory.Select(m => m.Id), stored.CompressedData.MonstersInventory.Select(m => m.Id));
        Assert.Equal((long)ProgressionManager.Instance.PlayerProgression.Gems, (long)stored.Gems);
    }

    /// <summary>
    /// All four cases start with no currency from a seed. Only the first fills the box with
    /// WormWood up to TotalMonsterSlot, and it still expects the room message, not the diamond one.
    /// </summary>
    [Theory]
    [InlineData("main_gacha", 1, true, "scorecard_not_enough_room_title")]
    [InlineData("main_gacha", 1, false, "summonmenu_notenoughdiamond_title")]
    [InlineData("friends_gacha", 0, false, "summonmenu_notenoughfriendcoin_title")]
    [InlineData("cristal_gacha", 0, false, "summonmenu_notenoughcristal_title")]
    public void SummonWithoutRoomOrCurrencyShowsItsShopOrMessageAndDrawsNothing(string gachaId, int pricePoint, bool boxFull, string title)
    {
        using var game = new GameHarness();
        // The while loop adds monsters until Count reaches TotalMonsterSlot. With boxFull false
        // its condition fails at once and nothing is given.
        ReturningPlayer(game, pd => { while (boxFull && pd.MonstersInventory.Count < pd.TotalMonsterSlot) Give(pd, "WormWood"); });
        var summon = SummonTab(game, gachaId);
        int before = PD.MonstersInventory.Count;
        Dictionary<string, long> wallet = Wallet();

        GameHarness.Press(new[] { summon.SummonOfferButtonsLeft, summon.SummonOfferButtonsMiddle }[pricePoint].GetComponent<Button>());
        // Title reads the localisation key, not the shown text, so the check holds in any
        // language.
        Assert.Equal(title, Title(ShownPopUp(game)));
        Assert.Equal(before, PD.MonstersInventory.Count);
        // Wallet covers all five balances, so nothing at all may have been charged.
        Assert.Equal(wallet, Wallet());
    }

    [Fact]
    public void SummonWhoseSyncFailsIsRolledBackWithAMessage()
    {
        using var game = new GameHarness();
        ReturningPlayer(game, GiveCurrencies);
        var summon = SummonTab(game, "main_gacha");
        // ToList copies taken before the press, since the rollback must bring the lists back to
        // these contents.
        var inventory = PD.MonstersInventory.ToList();
        var bestiary = PD.MonstersBestiary.ToList();
        long gems = ProgressionManager.Instance.PlayerProgression.Gems;
        // The game server out of reach: the backend's address is a closed port.
        Environment.SetEnvironmentVariable(ServerCommandManager.BACKEND_URL_VARIABLE, "http://127.0.0.1:" + FreePort());

        // The test relies on the summon's sync reading the backend address set just above, which
        // points to a port nobody listens on.
        GameHarness.Press(summon.SummonOfferButtonsLeft.GetComponent<Button>());
        // 20 seconds instead of the default 5, leaving time for the request to the closed port to
        // fail.
        var message = Assert.IsType<MessagePopUp>(ShownPopUp(game, 20));
        Assert.Equal("gacha_fail_sync_title", Title(message));
        Assert.Null(summon.SummonChest);
        Assert.Equal(gems, (long)ProgressionManager.Instance.PlayerProgression.Gems);
        // The inventory is compared element by element, in order. The bestiary is compared sorted,
        // so only its contents count.
        Assert.Equal(inventory, PD.MonstersInventory);
        Assert.Equal(bestiary.OrderBy(id => id), PD.MonstersBestiary.OrderBy(id => id));
    }

    [Fact]
    public void SeeAllListsTheGachasPoolAndItsButtonClosesIt()
    {
        using var game = new GameHarness();
        ReturningPlayer(game);
        var summon = SummonTab(game, "main_gacha");
        Click(summon, "seeAllButton");
        var list = Assert.IsType<MonsterListPopUp>(ShownPopUp(game));
        // The list must hold exactly the gacha's loots, compared as sorted ids. The guaranteed
        // loots are not added to the expected side.
        Assert.Equal(summon.CurrentModel.loots.Select(l => l.monsterId).OrderBy(id => id), list.GetComponentInChildren<MonsterBox>().MonsterList.Select(m => m.MonsterId).OrderBy(id => id));
        // Press asserts that the close button is active and interactable before it clicks.
        GameHarness.Press(list.transform.Find("CloseButton"));
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 2), "the list stayed open");
    }

    // ---- 2. XP fusion ----

    [Fact]
    public void XpFusionFeedsTheTargetPaysGoldAndConsumesTheFuel()
    {
        using var game = new GameHarness();
        // Declared outside the seed lambda so the monsters can be found again by uid after the
        // reboot.
        PlayerMonster target = null, same = null, element = null, other = null;
        ReturningPlayer(game, pd =>
        {
            // Coins for the fusion fee, given before the reboot so they are in the reloaded save.
            ProgressionManager.Instance.AddCoins(1000);
            target = Give(pd, "MushroomWood");
            same = Give(pd, "MushroomWood");
            // 100 XP on the same-species fuel feeds the ratio term of the gain traced below.
            same.Xp = 100;
            // ScarabWood at level 1 with one star: the target's element but another species, and a
            // star bonus.
            element = Give(pd, "ScarabWood", 1, 1);
            // RatFire shares neither species nor element, so it adds only the base term.
            other = Give(pd, "RatFire");
        });
        // The seed's references belong to the data from before the reboot. Looking them up by uid
        // gives the objects the screens use.
        target = PD.GetMonsterById(target.Id);
        var fuel = new[] { same, element, other }.Select(m => PD.GetMonsterById(m.Id)).ToArray();
        long coins = ProgressionManager.Instance.PlayerProgression.Coins;
        Footer("MonstersButton");
        Click(Shown<MonsterMenuScript>(game, "MonsterMenu"), "FusionButton");
        var fusion = Shown<XpFusionMenuScript>(game, "XpFuseMenu");
        // The first card tapped becomes the fusion target, and later taps fill the fuel grid in
        // tap order, as the two checks below confirm.
        GameHarness.TapCard(Card(fusion.InventoryBox, target));
        foreach (PlayerMonster m in fuel) GameHarness.TapCard(Card(fusion.InventoryBox, m));
        Assert.Same(target, fusion.TargetMonsterGrid.GetCard(0).PlayerMonster);
        Assert.Equal(fuel, fusion.TargetFuelGrid.GetMonstersInGrid());

        // The luck roll and the ability's chance, drawn in this order: a seed that gives a lucky fusion and a level passed on.
        int seed = Enumerable.Range(0, 1000).First(i => { UnityEngine.Random.InitState(i); return UnityEngine.Random.value < 0.2f && UnityEngine.Random.Range(0f, 1f) <= 0.3f; });
        // Reseeding with the found seed replays the same two draws inside the fuse, so the lucky
        // roll and the ability's pass are forced. Any other use of UnityEngine.Random before the
        // fusion's rolls would shift them.
        UnityEngine.Random.InitState(seed);
        GameHarness.Press(fusion.FuseButton);
        // BigButton is pressed twice: once to move the result on, then, after Success shows, to
        // close it.
        Transform result = fusion.transform.Find("ResultZone");
        Assert.True(game.RunUntil(() => result.gameObject.activeSelf, 5), "no fusion result");
        GameHarness.Press(result.Find("BigButton").GetComponent<Button>());
        Assert.True(game.RunUntil(() => result.Find("Success").gameObject.activeSelf, 10), "the fusion result did not end");
        // The medium-success text is the one expected for the lucky fusion the seed forces.
        Assert.Equal(LocalizationManager.Instance.Localize("fusionmenu_success_medium"), result.Find("Success").GetComponent<Text>().text);
        GameHarness.Press(result.Find("BigButton").GetComponent<Button>());
        Assert.True(game.RunUntil(() => !result.gameObject.activeSelf, 5), "the result did not close");

        // Gain per fuel: (rarity base + ratio × its XP) × same monster (2.8) or element (1.2) × its stars' bonus; × 1.5 for luck.
        int gain = (int)((50f + 0.1f * 100) * 2.8f * 1f) + (int)((50f + 0.1f * 0) * 1.2f * 1.2f) + (int)((50f + 0.1f * 0) * 1f * 1f);
        // Traced through the three terms: same species (50 + 10) × 2.8 = 168, element 50 × 1.2 ×
        // 1.2 = 72, other fuel 50. That sums to 290, and 1.5 × 290 truncates to 435 XP.
        Assert.Equal((int)(1.5f * gain), target.Xp);
        // Ability level 2 comes from the second seeded draw, which passed a level on.
        Assert.Equal(2, target.AbilityLevel);
        // 10 × 1 × 3 = 30 coins; the factor 3 matches the three fuel monsters.
        Assert.Equal(coins - 10 * 1 * 3, (long)ProgressionManager.Instance.PlayerProgression.Coins);
        // The fuel leaves the inventory, and the fuel grid is left empty.
        Assert.DoesNotContain(PD.MonstersInventory, m => fuel.Contains(m));
        Assert.Null(fusion.TargetFuelGrid.GetMonstersInGrid().FirstOrDefault());
    }

    /// <summary>
    /// On both the XP fusion and the sell screen, two questions must come in turn, one for the rare
    /// pick and one for the evolution material. keys is the prefix of both warning keys.
    /// </summary>
    [Theory]
    [InlineData("FusionButton", "XpFuseMenu", "FuseButton", "fusionmenu")]
    [InlineData("SellButton", "SellMenu", "sellButton", "sellmenu")]
    public void RareAndEvoMaterialPicksAreEachConfirmedBeforeTheyGo(string menuButton, string menu, string goButton, string keys)
    {
        using var game = new GameHarness();
        PlayerMonster target = null, rare = null, material = null;
        ReturningPlayer(game, pd => { target = Give(pd, "MushroomWood"); rare = Give(pd, "JellyCubeWood"); material = Give(pd, "TotemWood"); });
        Footer("MonstersButton");
        Click(Shown<MonsterMenuScript>(game, "MonsterMenu"), menuButton);
        var screen = Shown<MenuMonoBehaviour>(game, menu);
        MonsterBox box = screen.GetComponentsInChildren<MonsterBox>().Single();
        // Fusion needs a target before any fuel, so MushroomWood is tapped only there. The sell
        // screen gets just the two monsters to warn about.
        foreach (PlayerMonster m in menu == "XpFuseMenu" ? new[] { target, rare, material } : new[] { rare, material })
            GameHarness.TapCard(Card(box, m));

        Click(screen, goButton);
        // The warnings come in this order, and accepting one brings the next.
        foreach (string warning in new[] { "_rarewarning_title", "_evomaterialwarning_title" })
        {
            var question = Assert.IsType<QuestionPopUp>(ShownPopUp(game));
            Assert.Equal(keys + warning, Title(question));
            // While a question is open, all three monsters are still owned: nothing is removed
            // before the last acceptance.
            Assert.Equal(3, PD.MonstersInventory.Count(m => m.Id == target.Id || m.Id == rare.Id || m.Id == material.Id));
            Click(question, "acceptButton");
        }
        Assert.DoesNotContain(PD.MonstersInventory, m => m.Id == rare.Id || m.Id == material.Id);
    }

    // ---- 3. Evolution and star evolution ----

    [Fact]
    public void EvolutionChangesTheFormKeepingUidStarsAndAbilityAndConsumesTheFuel()
    {
        using var game = new GameHarness();
        PlayerMonster crab = null;
        // Level 20 with one star and ability level 2, so the checks after evolution can see stars
        // and ability kept. The three WormWood are its fuel.
        ReturningPlayer(game, pd =>
        {
            ProgressionManager.Instance.AddCoins(5000);
            crab = Give(pd, "CrabWood", 20, 1);
            crab.AbilityLevel = 2;
            for (int i = 0; i < 3; i++) Give(pd, "WormWood");
        });
        crab = PD.GetMonsterById(crab.Id);
        long coins = ProgressionManager.Instance.PlayerProgression.Coins;
        var evo = OpenEvo(game);
        // At its last level, with the fuel its evolution needs, set in the slots from the box.
        GameHarness.TapCard(Card(evo.InventoryBox, crab));
        // Tapping the crab alone fills its fuel slots from the box with the three WormWood.
        Assert.Equal(new[] { "WormWood", "WormWood", "WormWood" }, evo.TargetFuelGrid.GetMonstersInGrid().Select(m => m.MonsterId));
        // Kept so the test can check afterwards that these very monsters left the inventory.
        var fuel = evo.TargetFuelGrid.GetMonstersInGrid();

        GameHarness.Press(evo.FuseButton);
        // A tap while the old form turns into the new one skips to the reveal: the new form's pop-up, once.
        FusionEnnemyScript newForm = null;
        // The wait ends once the new form's sprite is being tweened, which is when the
        // transformation plays. The assignment inside the lambda keeps the object it found.
        Assert.True(game.RunUntil(() => (newForm = UnityEngine.Object.FindObjectOfType<FusionEnnemyScript>()) != null
            && DG.Tweening.DOTween.TweensByTarget(newForm.SpriteRenderer)?.Count > 0, 15), "no evolution");
        // This tap skips to the reveal. ShownPopUp then waits for the dialog, SkipDialogs taps it
        // through, and the next pop-up must be the new form's MonsterPopUp.
        GameHarness.Press(evo.transform.Find("ResultZone/BigButton").GetComponent<Button>());
        ShownPopUp(game);
        SkipDialogs(game);
        var popUp = Assert.IsType<MonsterPopUp>(ShownPopUp(game));
        // Counted over the whole pop-up slot, inactive ones included, so the reveal may not leave
        // a second MonsterPopUp behind.
        Assert.Single(PopUpManager.Instance.PopUpSlot.GetComponentsInChildren<MonsterPopUp>(true));
        Assert.Equal("BigCrabWood", popUp.Monster.MonsterId);
        Click(popUp, "closingCross");
        Assert.True(game.RunUntil(() => !evo.transform.Find("ResultZone").gameObject.activeSelf, 5), "not back to the menu");

        // The same monster (uid) in its new form, its stars and ability level kept; the cost of an Elite final form paid.
        Assert.Equal(("BigCrabWood", 0, 1, 2), (crab.MonsterId, crab.Xp, crab.Stars, crab.AbilityLevel));
        // Assert.Same on the reference fetched before evolving: the PlayerMonster is changed in
        // place, not replaced.
        Assert.Same(crab, PD.GetMonsterById(crab.Id));
        Assert.Contains("BigCrabWood", PD.MonstersBestiary);
        Assert.DoesNotContain(PD.MonstersInventory, m => fuel.Contains(m));
        Assert.Equal(coins - 2000, (long)ProgressionManager.Instance.PlayerProgression.Coins);
    }

    [Fact]
    public void TheFinderGuideLeadsFromAMissingFuelToItsLinkerAndBackToTheFuelsPopUp()
    {
        using var game = new GameHarness();
        PlayerMonster crab = null;
        // Only two WormWood, one short of the three the crab's evolution takes, so the finder
        // guide starts.
        ReturningPlayer(game, pd => { crab = Give(pd, "CrabWood", 20); Give(pd, "WormWood"); Give(pd, "WormWood"); });
        var evo = OpenEvo(game);
        // Short of its third fuel, which a dungeon gives: the guide's first dialog, then its mask on that slot's card.
        GameHarness.TapCard(Card(evo.InventoryBox, crab));
        SkipDialogs(game);
        // The tutorial flag raised by the guide's first dialog.
        Assert.True(TutorialManager.Instance.DoingFirstTimeMonsterLinker);
        // SlotList[2] is the third slot, the empty one the guide's mask points to.
        GameHarness.TapCard(evo.TargetFuelGrid.SlotList[2].GetComponent<EvoSlotScript>().Card);
        ShownPopUp(game);
        SkipDialogs(game);
        var fuel = Assert.IsType<MonsterPopUp>(ShownPopUp(game));
        // The loupe opens the linker; its cross brings back the guide's last dialog, and that dialog's tap the fuel's pop-up.
        Click(fuel, "linkerButton");
        var linker = Assert.IsType<MonsterLinkerPopUp>(ShownPopUp(game));
        Click(linker, "closingCross");
        GameHarness.Press(Assert.IsType<DialogPopupScript>(ShownPopUp(game)));
        // Checked by reference: the dialog's tap must bring back the very same fuel pop-up, not a
        // new one.
        Assert.Same(fuel, ShownPopUp(game));
        Click(fuel, "closingCross");
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp == null, 5), "the fuel's pop-up did not close");
    }

    [Fact]
    public void StarEvolutionAddsAStarAndConsumesTheFuel()
    {
        using var game = new GameHarness();
        PlayerMonster fairy = null, mushroom = null;
        ReturningPlayer(game, pd =>
        {
            // Enough coins for the mushroom's star evolution and then the fairy's 2 × 4000.
            ProgressionManager.Instance.AddCoins(20000);
            // The fairy at level 30 with one star, plus two copies as fuel for its second star.
            // MushroomWood at level 15 with a spare copy runs first.
            fairy = Give(pd, "FairyWood", 30, 1);
            Give(pd, "FairyWood");
            Give(pd, "FairyWood");
            mushroom = Give(pd, "MushroomWood", 15);
            Give(pd, "MushroomWood");
        });
        fairy = PD.GetMonsterById(fairy.Id);
        var evo = OpenEvo(game);
        // First a monster of two stars at most: its result shows two star places.
        GameHarness.TapCard(Card(evo.InventoryBox, PD.GetMonsterById(mushroom.Id)));
        GameHarness.Press(evo.FuseButton);
        Transform result = evo.transform.Find("SecondaryResultZone");
        Assert.True(game.RunUntil(() => result.Find("Success").gameObject.activeSelf, 15), "no star evolution result");
        SkipDialogs(game);
        GameHarness.Press(result.Find("ResultPanel/Button").GetComponent<Button>());
        Assert.True(game.RunUntil(() => !result.gameObject.activeSelf, 5), "not back to the menu");
        // The slide back to the menu (0.2 s) ends before the next tap, as a player's would.
        game.RunUntil(() => false, 0.5f);
        // Measured after the mushroom's run, so only the fairy's cost is counted.
        long coins = ProgressionManager.Instance.PlayerProgression.Coins;
        // A monster with no further form can only gain a star: the screen turns to star evolution, the fuel of its
        // second star (two copies) set in its slots.
        GameHarness.TapCard(Card(evo.InventoryBox, fairy));
        // A static flag; the harness resets it for every test.
        Assert.True(EvoMenuScript.isStarSystemMode);
        Assert.Equal(new[] { "FairyWood", "FairyWood" }, evo.TargetFuelGrid.GetMonstersInGrid().Select(m => m.MonsterId));

        GameHarness.Press(evo.FuseButton);
        // activeInHierarchy here instead of activeSelf: after the first run, Success can still be
        // active while its parent is hidden, and activeSelf would pass at once.
        Assert.True(game.RunUntil(() => result.Find("Success").gameObject.activeInHierarchy, 15), "no star evolution result");
        // The fairy's three star places are all shown again.
        Assert.True(result.Find("ResultPanel/Stars/3").gameObject.activeSelf, "the third star place stayed hidden");
        SkipDialogs(game);
        GameHarness.Press(result.Find("ResultPanel/Button").GetComponent<Button>());
        Assert.True(game.RunUntil(() => !result.gameObject.activeSelf, 5), "not back to the menu");
        // Back in the menu, the device's back key leaves the screen.
        Engine.SetKey(KeyCode.Escape, true);
        game.Loop.Frame();
        Engine.SetKey(KeyCode.Escape, false);
        Shown<MonsterMenuScript>(game, "MonsterMenu");

        // Two stars, XP back to 0, and only the fairy itself left of the FairyWood copies. The two
        // fuel copies were used, and 2 × 4000 coins were paid.
        Assert.Equal((2, 0), (fairy.Stars, fairy.Xp));
        Assert.Equal(new[] { fairy.Id }, PD.MonstersInventory.Where(m => m.MonsterId == "FairyWood").Select(m => m.Id));
        Assert.Equal(coins - 2 * 4000, (long)ProgressionManager.Instance.PlayerProgression.Coins);
    }

    // ---- 4. Selling ----

    [Fact]
    public void SellCreditsTheGoldOfThePickedMonstersAndRemovesThem()
    {
        using var game = new GameHarness();
        PlayerMonster mushroom = null, bee = null, rat = null, leader = null;
        ReturningPlayer(game, pd =>
        {
            // Level 5, which gives the 10 × 5 part of the sell price.
            mushroom = Give(pd, "MushroomWood", 5);
            bee = Give(pd, "GoldenBeeLight");
            rat = Give(pd, "RatFire");
            leader = Give(pd, "ScarabFire");
            // Putting the scarab into team 0's first place is what makes the sell screen refuse it
            // below.
            pd.MonstersTeams[0].Monsters[0] = leader.Id;
        });
        long coins = ProgressionManager.Instance.PlayerProgression.Coins;
        Footer("MonstersButton");
        Click(Shown<MonsterMenuScript>(game, "MonsterMenu"), "SellButton");
        var sell = Shown<SellMenuScript>(game, "SellMenu");
        MonsterBox box = sell.GetComponentsInChildren<MonsterBox>().Single();
        MonsterGrid picked = sell.GetComponentsInChildren<MonsterGrid>().First(g => g != box.Grid);

        // A team's monster is refused; three picked, the middle one taken back.
        GameHarness.TapCard(Card(box, leader));
        Assert.Equal("evomenu_inteampopup_title", Title(ShownPopUp(game)));
        PopUpManager.Instance.CloseTopPopup();
        // Three cards picked in the box. The rat's card tapped again in the picked grid takes it
        // back, leaving the mushroom and the bee.
        foreach (PlayerMonster m in new[] { mushroom, rat, bee }) GameHarness.TapCard(Card(box, m));
        GameHarness.TapCard(picked.GetCard(PD.GetMonsterById(rat.Id)));
        // Level 5 × 10 for a common monster, 2000 for the golden bee.
        Assert.Equal("2050", sell.transform.Find("sellAmount").GetComponent<Text>().text);

        Click(sell, "sellButton");
        // 10 × 5 + 2000 = 2050 coins credited, the same amount the label showed.
        Assert.Equal(coins + 10 * 5 + 2000, (long)ProgressionManager.Instance.PlayerProgression.Coins);
        // The sorted intersection must be exactly the rat, whose pick was undone, and the leader,
        // whom the screen refused.
        Assert.Equal(new[] { rat.Id, leader.Id }, PD.MonstersInventory.Select(m => m.Id).Intersect(new[] { mushroom.Id, bee.Id, rat.Id, leader.Id }).OrderBy(id => id));
        // Each sold card's slot empties as it bursts, the last one (a gap before it) included.
        Assert.True(game.RunUntil(() => picked.NbCard == 0, 0.5f), "a sold card stayed in the sell grid");
        // The rat's card is back in the box and no longer ticked.
        Assert.True(game.RunUntil(() => box.Grid.GetCard(PD.GetMonsterById(rat.Id)) != null && !box.Grid.GetCard(PD.GetMonsterById(rat.Id)).Ticked, 3));
    }

    // ---- 5. Teams ----

    [Fact]
    public void TeamsAreFilledUnderTheCostLimitSwitchedWhenFullOrEmptyAndSaved()
    {
        using var game = new GameHarness();
        PlayerMonster[] m = null;
        // Six monsters given in this order; the indices 0 to 5 below refer to them.
        ReturningPlayer(game, pd => m = new[] { "LegendaryKnightLight", "FairyWood", "BigCrabWood", "FairyFire", "MushroomWood", "RatFire" }.Select(id => Give(pd, id)).ToArray());
        m = m.Select(x => PD.GetMonsterById(x.Id)).ToArray();
        Footer("MonstersButton");
        Click(Shown<MonsterMenuScript>(game, "MonsterMenu"), "TeamButton");
        var menu = Shown<TeamMenuScript>(game, "TeamMenu");
        MonsterBox box = menu.GetComponentsInChildren<MonsterBox>().Single();
        TeamPanelScript panel = menu.GetComponentsInChildren<TeamPanelScript>().Single();

        // 25 + 16 + 14, then 16 more would pass the cost limit of 60, 5 more reach it.
        foreach (PlayerMonster x in m.Take(4)) GameHarness.TapCard(Card(box, x));
        // The fourth tap is the one refused: 25 + 16 + 14 = 55, and another 16 would make 71.
        Assert.Equal("team_score_too_high_title", Title(ShownPopUp(game)));
        PopUpManager.Instance.CloseTopPopup();
        GameHarness.TapCard(Card(box, m[4]));
        // Team order follows the taps, without m[3]. The -1 is the empty fifth place.
        Assert.Equal(new[] { m[0].Id, m[1].Id, m[2].Id, m[4].Id, -1 }, panel.CurTeam.Monsters);
        Assert.True(panel.Grid.GetCard(TeamDefinition.FriendIdx).Friend, "the ally's slot is not the mystery friend");
        Assert.Equal("60 / 60", menu.transform.Find("TeamStatZone/CostPanel/Text").GetComponent<Text>().text);

        // The next team: one monster in it, it can't be left; cleared, it can.
        Click(panel, "Pagination/Next");
        // One monster in the second team makes it incomplete, so the Next press below is refused.
        GameHarness.TapCard(Card(box, m[5]));
        Click(panel, "Pagination/Next");
        Assert.Equal("teammenu_teamunvalid_title", Title(ShownPopUp(game)));
        PopUpManager.Instance.CloseTopPopup();
        // Clearing empties the team, which then may be left. Previous goes back to the first team,
        // and OK saves and leaves.
        Click(menu, "clearButton");
        Click(panel, "Pagination/Previous");
        Click(menu, "okButton");
        Shown<MonsterMenuScript>(game, "MonsterMenu");

        // Leaving from the first team keeps it as the current team.
        Assert.Equal(0, PD.CurrentTeam);
        // Read back from disk, so the check covers the saved teams and not only those in memory.
        CompressedProgressionData saved = ProgressionManager.Instance.ReadProgressionFromDisk().CompressedData;
        Assert.Equal(new[] { m[0].Id, m[1].Id, m[2].Id, m[4].Id, -1 }, saved.MonstersTeams[0].Monsters);
        Assert.DoesNotContain(saved.MonstersTeams[1].Monsters, id => id != -1);
    }

    [Fact]
    public void BeforeADungeonACompleteTeamIsPickedAndTheRunStartsWithIt()
    {
        using var game = new GameHarness();
        int[][] teams = null;
        ReturningPlayer(game, pd =>
        {
            // Teams of four, four and one monsters at level 10, each padded with -1 to five
            // places. The third team is incomplete.
            teams = new[] { new[] { "ScarabFire", "MushroomWood", "JellyCubeWater", "FairyWood" }, new[] { "RatFire", "RatWood", "RatWater", "MushroomFire" }, new[] { "WormWood" } }
                .Select(ids => ids.Select(id => Give(pd, id, 10).Id).Concat(Enumerable.Repeat(-1, 5 - ids.Length)).ToArray()).ToArray();
            for (int i = 0; i < teams.Length; i++) pd.MonstersTeams[i].Monsters = teams[i].ToList();
            pd.CurrentTeam = 0;
        });
        long energy = PD.CurrentEnergy;
        Footer("DungeonButton");
        // Campaign, then dungeon, then ally: the first entry of each list, each pressed once its
        // menu is shown.
        GameHarness.Press(Shown<CampaignMenuScript>(game, "CampaignMenu").ItemGameObjects.First().GetComponent<CampaignMenuItemScript>().Button);
        GameHarness.Press(Shown<CampaignDetailMenuScript>(game, "CampaignDetailMenu").ItemGameObjects.First().GetComponent<CampaignDetailMenuItemScript>().Button);
        GameHarness.Press(Shown<AllySelectionMenu>(game, "AllySelectionMenu").ItemGameObjects.First().GetComponent<Button>());
        var selection = Shown<TeamSelectionMenu>(game, "TeamSelectionMenu");
        TeamPanelScript panel = selection.transform.Find("Panel/TeamPanelSlot").GetComponentInChildren<TeamPanelScript>();

        // Only the complete teams are offered, with the chosen ally in the last slot; the one switched to becomes the
        // current team.
        Assert.Equal(teams.Take(2).Select(t => t.Take(4)), panel.TeamLists.Select(t => t.Monsters.Take(4)));
        // The ally's slot holds the very leader monster FriendManager keeps as the selected ally.
        Assert.Same(FriendManager.Instance.SelectedAlly.leaderMonster, panel.Grid.GetCard(TeamDefinition.FriendIdx).PlayerMonster);
        Click(panel, "Pagination/Next");
        // Switching page changes PD.CurrentTeam at once, before the run starts.
        Assert.Equal(1, PD.CurrentTeam);
        GameHarness.Press(selection._startButton);
        // IsRunning marks that the dungeon run has started.
        Assert.True(game.RunUntil(() => UIComponentManager.Instance.MazeScript.IsRunning, 10), "the run did not start");
        Assert.Equal(teams[1].Take(4), InGameHudView.Instance.MonsterTeam.Take(4).Select(m => m.Id));
        // Energy drops by the current dungeon's cost at its difficulty.
        Assert.Equal(energy - CampaignsDefinitionManager.Instance.CurrentDungeon.EnergyForCurrentDifficulty, PD.CurrentEnergy);
    }

    // ---- 6. The box, the bestiary, the monster pop-up; the hub's tutorial locks ----

    [Fact]
    public void BoxFillsSortsPagesOffersMoreSlotsAndShowsTheDetails()
    {
        using var game = new GameHarness();
        // Fills the box to two below TotalMonsterSlot, alternating MushroomWood and RatFire at
        // levels 1 to 15. For example, i = 16 gives MushroomWood at level 1 + 16 % 15 = 2.
        ReturningPlayer(game, pd => { for (int i = 0; i < pd.TotalMonsterSlot - 2; i++) Give(pd, i % 2 == 0 ? "MushroomWood" : "RatFire", 1 + i % 15); });
        Footer("MonstersButton");
        var monsterMenu = Shown<MonsterMenuScript>(game, "MonsterMenu");
        // Two places left in the box: the fusion and sell buttons warn of it.
        foreach (string button in new[] { "FusionButton", "SellButton" })
            Assert.Equal("!", monsterMenu.transform.Find(button).GetComponentInChildren<NumberedNotificationWidget>().GetComponentInChildren<Text>(true).text);
        Click(monsterMenu, "SellButton");
        MonsterBox box = Shown<SellMenuScript>(game, "SellMenu").GetComponentsInChildren<MonsterBox>().Single();
        // Info reads the box's "count / size" label.
        Assert.Equal(PD.MonstersInventory.Count + " / " + PD.TotalMonsterSlot, Info(box));

        // Sorted by level, the player's choice, kept for the next box.
        Click(box, "sortingButton");
        var sorting = Assert.IsType<SortingPopUp>(ShownPopUp(game));
        // The snapping index is set from the enum value, so the rows are taken to follow
        // MonsterSortingType's order.
        sorting.GetComponentInChildren<ScrollRectSnapping>().SetCurrentIndex((int)MonsterSortingType.level);
        Click(sorting, "SortButton");
        Assert.Equal(MonsterSortingType.level, PD.FavoriteSorting);
        // Sorted by level, the first card holds the highest level in the inventory.
        Assert.Equal(PD.MonstersInventory.Max(m => m.Level), box.Grid.GetCard(0).PlayerMonster.Level);

        // Paging: the next page, then back past the first to the last, where the places past the box's size are "+".
        Click(box, "next");
        // After one next, the first card is MonsterList[Grid.Length], the first monster of page
        // two.
        Assert.Same(box.MonsterList[box.Grid.Length], box.Grid.GetCard(0).PlayerMonster);
        // Two previous presses from page two: one to the first page, then a wrap to the last page.
        Click(box, "previous");
        Click(box, "previous");
        Assert.Equal(box.NbTotalPage - 1, box.CurrentPage);
        // TotalMonsterSlot minus the places on earlier pages is the first place past the box's
        // size on this page. For example, 50 slots with 20 per page gives slot 10 on page index 2.
        // Its plus button opens the shop for more slots.
        Button plus = box.Grid.GetSlot((int)PD.TotalMonsterSlot - box.CurrentPage * box.Grid.Length).PlusButton;
        GameHarness.Press(plus);
        var shop = Assert.IsType<MiniShopPopUp>(ShownPopUp(game));
        Assert.Equal("monsterbox_not_enough_room_title", Title(shop));
        Click(shop, "closingCross");

        // The details: a card held shows its monster, and the pop-up's arrow the box's next one.
        Click(box, "next");
        // Next from the last page wraps to the first, so the held card is MonsterList[0], and the
        // pop-up's next arrow should show MonsterList[1].
        MenuMonsterCardScript held = box.Grid.GetCard(0);
        // A pointer down alone opens the details, before the pointer is released.
        held.GetComponent<EventTrigger>().OnPointerDown(new PointerEventData(EventSystem.current));
        var details = Assert.IsType<MonsterPopUp>(ShownPopUp(game));
        held.GetComponent<EventTrigger>().OnPointerUp(new PointerEventData(EventSystem.current));
        Assert.Same(held.PlayerMonster, details.Monster);
        Click(details, "nextButton");
        Assert.Same(box.MonsterList[1], details.Monster);

        // Back in the hub, each button keeps a single badge.
        Click(details, "closingCross");
        Engine.SetKey(KeyCode.Escape, true);
        game.Loop.Frame();
        Engine.SetKey(KeyCode.Escape, false);
        // Single badge per button: coming back must not add a second widget under either one.
        foreach (string button in new[] { "FusionButton", "SellButton" })
            Assert.Single(Shown<MonsterMenuScript>(game, "MonsterMenu").transform.Find(button).GetComponentsInChildren<NumberedNotificationWidget>());
    }

    [Fact]
    public void BestiaryShowsEveryDefinitionWithTheUndiscoveredHiddenAndKeepsThePlayersSorting()
    {
        using var game = new GameHarness();
        ReturningPlayer(game, pd => { Give(pd, "MushroomWood"); pd.FavoriteSorting = MonsterSortingType.level; });
        Footer("MonstersButton");
        Click(Shown<MonsterMenuScript>(game, "MonsterMenu"), "BestiaryButton");
        var bestiary = Shown<BestiaryMenu>(game, "BestiaryMenu");
        MonsterBox box = bestiary.GetComponentsInChildren<MonsterBox>().Single();

        // Every definition is listed, owned or not, compared as sorted ids.
        Assert.Equal(MonsterDefinitionManager.Instance.AllMonstersId.OrderBy(id => id), box.MonsterList.Select(m => m.MonsterId).OrderBy(id => id));
        Assert.Equal(PD.MonstersBestiary.Count + " / " + MonsterDefinitionManager.Instance.AllMonsters.Count, Info(box));
        // The first monster not in the bestiary must show as undiscovered, with its question mark.
        MenuMonsterCardScript unknown = Card(box, box.MonsterList.First(m => !PD.MonstersBestiary.Contains(m.MonsterId)));
        Assert.True(!unknown.Discovered && unknown.transform.Find("QuestionMark").gameObject.activeSelf);
        // A tap on a known one shows it, at its last level.
        MenuMonsterCardScript known = Card(box, box.MonsterList.First(m => m.MonsterId == "MushroomWood"));
        GameHarness.TapCard(known);
        var details = Assert.IsType<MonsterPopUp>(ShownPopUp(game));
        // Shown at the definition's LvlMax, whatever the level of the owned monster.
        Assert.Equal(("MushroomWood", known.PlayerMonster.Definition.LvlMax), (details.Monster.MonsterId, details.Monster.Level));
        Click(details, "closingCross");

        // Its sorting offers no level, attack, hp or latest, and leaves the player's own choice as it was.
        Click(box, "sortingButton");
        var sorting = Assert.IsType<SortingPopUp>(ShownPopUp(game));
        // Eight sorting rows in the bestiary's pop-up.
        Assert.Equal(8, sorting.transform.Find("grid").childCount);
        // Choosing row 1 sorts the bestiary but must leave PD.FavoriteSorting at level, as the
        // seed set it.
        sorting.GetComponentInChildren<ScrollRectSnapping>().SetCurrentIndex(1);
        Click(sorting, "SortButton");
        Assert.Equal(MonsterSortingType.level, PD.FavoriteSorting);
    }

    [Fact]
    public void DuringTheTutorialTheMonsterMenuKeepsSellEvolutionAndFusionLocked()
    {
        using var game = new GameHarness();
        // The tutorial is left at WaitForEnoughMonsters instead of TutorialComplete.
        ReturningPlayer(game, step: TutorialStep.WaitForEnoughMonsters);
        Footer("MonstersButton");
        var menu = Shown<MonsterMenuScript>(game, "MonsterMenu");
        foreach (string locked in new[] { "SellButton", "EvolutionButton", "FusionButton" })
            Assert.True(!menu.transform.Find(locked).GetComponent<Button>().interactable && menu.transform.Find(locked + "/Lock").gameObject.activeSelf, locked + " is open");
        // Team and bestiary stay usable while the other three are locked.
        Assert.True(menu.transform.Find("TeamButton").GetComponent<Button>().interactable && menu.transform.Find("BestiaryButton").GetComponent<Button>().interactable);
    }

    // ------------------------------------------------------------------------------------------------ set-up

    /// <summary>
    /// A returning player: a new player's boot, what seed gives, the tutorial at step (done by default), the game
    /// rebooted (the save reloaded), and its home menu shown once the daily news is declined.
    /// </summary>
    static void ReturningPlayer(GameHarness game, Action<CompressedProgressionData> seed = null, TutorialStep step = TutorialStep.TutorialComplete)
    {
        GameScenes.Register();
        Engine.LoadScene("Update");
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the boot did not reach the scene Game");
        // seed runs on the first boot's data, before the tutorial step is set and before the
        // reboot.
        seed?.Invoke(PD);
        TutorialManager.Instance.SetState(step);
        // The reboot reloads the save, so everything seed gave is read back as a returning
        // player's.
        Utils.ProceedToGameReboot(false, false);
        // The loaded level must first turn to Update; only then does the wait for the end state
        // below mean the reboot finished.
        Assert.True(game.RunUntil(() => Application.loadedLevelName == "Update", 5));
        Assert.True(game.RunUntil(GameScenes.ReachedEndState), "the reboot did not reach the scene Game");
        // Up to five pop-ups, such as the daily news, are closed without validation, 0.3 s apart.
        // A sixth would stay, and the home-menu wait would time out.
        for (int i = 0; i < 5 && PopUpManager.Instance.CurrentPopUp != null; i++)
        {
            PopUpManager.Instance.CurrentPopUp.CloseWithNoValidation();
            game.RunUntil(() => false, 0.3f);
        }
        Shown<MenuMonoBehaviour>(game, MenuManager.HomeMenuName);
    }

    static PlayerMonster Give(CompressedProgressionData pd, string id, int level = 1, int stars = 0)
    {
        var m = new PlayerMonster(id, 0, 1, stars);
        // XP set to exactly what the level requires, so the monster starts at that level.
        m.Xp = m.Definition.XPForLevel(level);
        // A refused add fails the test at once, inside the seed.
        Assert.True(pd.AddMonster(m));
        return m;
    }

    /// <summary>
    /// Press asserts that the footer button is active and interactable.
    /// </summary>
    static void Footer(string button) { GameHarness.Press(MenuManager.Instance.FooterPanel.transform.Find(button).GetComponent<Button>()); }

    static void Click(Component root, string path) { GameHarness.Press(root.transform.Find(path).GetComponent<Button>()); }

    /// <summary>
    /// The menu once its transition has ended, with its first-time dialog (if any) tapped through.
    /// </summary>
    static T Shown<T>(GameHarness game, string name) where T : MenuMonoBehaviour
    {
        // No menu still loading and the named one on top. Its type is only checked by the cast at
        // the end.
        Assert.True(game.RunUntil(() => MenuManager.Instance._menuCurrentLoading == null && MenuManager.Instance.CurrentMenu != null
            && MenuManager.Instance.CurrentMenu.name == name, 10), name + " not shown");
        // A short run so the menu's transition ends before the dialog check.
        game.RunUntil(() => false, 0.1f);
        SkipDialogs(game);
        return (T)MenuManager.Instance.CurrentMenu;
    }

    static void SkipDialogs(GameHarness game)
    {
        // Loops while the top pop-up is a dialog, so chained dialogs are all tapped through. Each
        // one gets two presses and 0.5 s.
        while (PopUpManager.Instance.CurrentPopUp is DialogPopupScript dialog)
        {
            GameHarness.Press(dialog.GetComponent<Button>());
            GameHarness.Press(dialog.GetComponent<Button>());
            game.RunUntil(() => false, 0.5f);
        }
    }

    /// <summary>
    /// The pop-up on top once it is shown.
    /// </summary>
    static PopUpGeneric ShownPopUp(GameHarness game, float seconds = 5)
    {
        // Also waits until no pop-up is queued to appear, so a pop-up about to replace the top one
        // is not returned.
        Assert.True(game.RunUntil(() => PopUpManager.Instance.CurrentPopUp != null && PopUpManager.Instance.CurrentPopUp.IsReady
            && !PopUpManager.Instance.APopUpIsGoingToPop(), seconds), "no pop-up shown");
        game.RunUntil(() => false, 0.3f);
        return PopUpManager.Instance.CurrentPopUp;
    }

    static EvoMenuScript OpenEvo(GameHarness game)
    {
        Footer("MonstersButton");
        Click(Shown<MonsterMenuScript>(game, "MonsterMenu"), "EvolutionButton");
        return Shown<EvoMenuScript>(game, "EvoMenu");
    }

    static void GiveCurrencies(CompressedProgressionData pd)
    {
        ProgressionManager.Instance.PlayerProgression.AddGems(500, false);
        OfferManager.Instance.CreditValuable(new Valuable(ValuableType.SpecialItem, 200, "FriendCoin"));
        // One crystal of each colour, which is exactly the cristal_gacha price.
        foreach (string crystal in new[] { "RedCristal", "GreenCristal", "BlueCristal" })
            OfferManager.Instance.CreditValuable(new Valuable(ValuableType.SpecialItem, 1, crystal));
    }

    static Dictionary<string, long> Wallet()
    {
        // Keys match the names used by the expected-payment dictionary in the summon test: "Gems"
        // and the special item ids.
        var wallet = new Dictionary<string, long> { ["Gems"] = ProgressionManager.Instance.PlayerProgression.Gems };
        foreach (string item in new[] { "FriendCoin", "RedCristal", "GreenCristal", "BlueCristal" })
            wallet[item] = OfferManager.Instance.CountValuable(new Valuable(ValuableType.SpecialItem, 0, item));
        return wallet;
    }

    /// <summary>
    /// The summon menu from the footer, on the tab of that gacha (its panel loaded).
    /// </summary>
    static SummonMenuScript SummonTab(GameHarness game, string gachaId)
    {
        Footer("SummonButton");
        var summon = Shown<SummonMenuScript>(game, "SummonMenu");
        // A tab for each gacha the main summon menu shows.
        Assert.Equal(GachaManager.Instance.GetDisplayedGachas("Main").Select(g => g.TitleShort), Tabs(summon).Select(t => t.GetComponentInChildren<LocalizedTextField>().text));
        // Subscribed before the tab press, so the load event cannot pass unseen.
        bool loaded = false;
        summon.OnGachaLoaded += sender => loaded = true;
        // Tabs sorts the buttons left to right, so the position in the displayed gacha list is the
        // tab's index.
        int index = GachaManager.Instance.GetDisplayedGachas("Main").FindIndex(g => g.id == gachaId);
        GameHarness.Press(Tabs(summon)[index]);
        Assert.True(game.RunUntil(() => loaded, 5), "the tab did not load");
        Assert.Equal(gachaId, summon.CurrentModel.id);
        return summon;
    }

    static int FreePort()
    {
        // Port 0 lets the system choose a free port. Stopping the listener leaves nothing there,
        // so requests to it fail. The harness uses the same steps to find its server's port.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// No null check here: a missing pop-up fails at the transform access.
    /// </summary>
    static string Title(PopUpGeneric popUp) { return popUp.transform.Find("title").GetComponent<LocalizedTextField>().LocalizedText; }

    static List<Button> Tabs(SummonMenuScript summon)
    {
        // The tab buttons ordered left to right by their local x.
        return summon.GetComponentsInChildren<Button>(true).Where(b => b.name.StartsWith("GachaTab")).OrderBy(b => b.transform.localPosition.x).ToList();
    }

    /// <summary>
    /// The save that the server stand-in stored for the (only) player.
    /// </summary>
    static PlayerProgressionModel ServerSave(GameHarness game)
    {
        var store = new GameServer.DataStore(game.ServerFolder);
        // Single: the test's harness holds only the one account.
        var save = store.ReadSave(store.Accounts.Accounts.Single().Id);
        // Converted to the client's model, so fields compare directly with the game's own.
        return save.ToObject<ServerProgression>().ToClientData();
    }

    static string Info(MonsterBox box) { return box.transform.Find("information").GetComponent<Text>().text; }

    /// <summary>
    /// The monster's card in the box, paged to with the box's arrow.
    /// </summary>
    static MenuMonsterCardScript Card(MonsterBox box, PlayerMonster monster)
    {
        // A monster of the player's is looked up by its uid (the save was reloaded since it was given).
        if (!box.MonsterList.Contains(monster)) monster = PD.GetMonsterById(monster.Id);
        // Pages forward at most NbTotalPage times, stopping when the card appears. The cast below
        // fails if it never does.
        for (int page = 0; page < box.NbTotalPage && box.Grid.GetCard(monster) == null; page++) Click(box, "next");
        return Assert.IsType<MenuMonsterCardScript>(box.Grid.GetCard(monster));
    }

}

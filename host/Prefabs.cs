// The engine's part: the prefabs that the start path instantiates (Resources.Load paths), each a root with the
// component that the code expects (wired by Builder) and the named children that the code looks up.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds every prefab that the start path loads by path. Later steps load and change prefabs
    /// made earlier, so a Make has to run before any Resources.Load, Find or Bind on the same path.
    /// </summary>
    public static class Prefabs
    {
        public static void Register()
        {
            // Sound (SoundManager): the listener kept across scenes, the pooled channels.
            Make("Sound/SoundListener", null);
            Make("Sound/SoundChannel", typeof(AudioSource), typeof(AudioLowPassFilter));
            // Tutorial hands (TutorialMask).
            Make("Tutorial/ClickTuto", null);
            Make("Tutorial/HoldClickTuto", null);
            Make("AriannaGuide", typeof(AriannaGuideScript));
            // The dungeon's doors and chests (MazeScript), and its enemies (FightNode).
            Make("MazeDoor", typeof(DoorScript), typeof(BoxCollider), "Wall");
            Make("MazeGoldDoor", typeof(DoorScript), typeof(BoxCollider), "Wall");
            Make("MazeChest", typeof(ChestScript), "ChestRoot/PointLight:Light", "ChestRoot/ChestAnim:FCLid", "ChestRoot/ChestAnim/Chest_01B_Lid");
            Make("Ennemy", typeof(EnnemyScript), typeof(BoxCollider), "EnnemyRoot/EnnemySprite:SpriteRenderer", "EnnemyShadow");
            // Menu screens (MenuManager: "ScreenPrefabs/" + menu name) and widgets.
            Make("ScreenPrefabs/InnMenu", typeof(InnMenuScript), "stretchingPanel/TapHere:Text,LocalizedTextField",
                "PvPButton/Chains", "PvPButton/Images/Icone", "InboxButton/Image/Icone", "QuestButton/Image/Chains", "QuestButton/Image/Icone",
                "DailyNewsButton/Image", "EnlistButton/Image", "FBConnectButton/Image", "QuestThreadButton/Image");
            Make("ScreenPrefabs/EmptyContextMenu", typeof(EmptyContextMenu));
            Make("ScreenPrefabs/NumberedNotificationWidget", typeof(NumberedNotificationWidget));
            // Pop-ups (PopUpManager: "PopUpPrefabs/" + name).
            Make("PopUpPrefabs/DialogPopup", typeof(DialogPopupScript));
            Make("PopUpPrefabs/MessagePopUp", typeof(MessagePopUp), "button/Text:LocalizedTextField");
            Make("PopUpPrefabs/LoadingPopUp", typeof(LoadingPopUp));
            Make("PopUpPrefabs/EnterNamePopUp", typeof(EnterNamePopUp));
            Make("PopUpPrefabs/TimeCheatErrorPopUp", typeof(TimeCheatPopUp));
            Make("PopUpPrefabs/DailyNewsPopUp", typeof(DailyNewsPopup));
            Make("PopUpPrefabs/NewsDisplay", typeof(NewsDisplay), "callToActionButton:Button,ButtonFXScript");
            // Dungeons, fights and loot: the swipe hint, the pooled pickups (LootFactory), the chest's rays.
            Make("Tutorial/SwipeTuto", null);
            Make("PoppingText", typeof(PoppingTextScript), "Text:Text");
            Make("SpinningCoin", typeof(LootDrop), typeof(Rigidbody), "SpinningCoinVisual:Animator");
            Make("XPLoot", typeof(LootDrop), typeof(Rigidbody), "XPLootVisual:Animator");
            Make("HPLoot", typeof(LootDrop), typeof(Rigidbody), "HPLootVisual:Animator");
            Make("TorchLoot", typeof(LootDrop), typeof(Rigidbody), "SpinningFlameVisual:Animator");
            Make("SpecialItemLoot", typeof(SpecialItemLootScript), typeof(Rigidbody), "ItemSprite:SpriteRenderer,CameraAlign");
            Make("QuestItemLoot", typeof(SpecialItemLootScript), typeof(Rigidbody), "ItemSprite:SpriteRenderer,CameraAlign");
            // The three boxes are built alike and differ only in path.
            foreach (string box in new[] { "MysteryBox", "RareMysteryBox", "AwesomeMysteryBox" })
                Make(box, typeof(LootDrop), typeof(Rigidbody), "Cube");
            Make("ChestRays", null);
            Make("FXPrefabs/Firework2", null);
            // The score card, the unboxing and its boxes (the cards, their slots, the list, the refill and VIP pop-ups
            // are registered below with the other screens that use them).
            Make("ScreenPrefabs/ScoreCardMenu", typeof(ScoreCardMenuScript), typeof(Button), "FireworkSlot",
                "Panel/WinHeader/RedBanner:Image", "Panel/WinHeader/RedBanner/TitleText:LocalizedTextField", "Panel/DungeonNameText:LocalizedTextField",
                "Panel/Gold/Value:Text", "Panel/CommonLoot/Value:Text", "Panel/RareLoot/Value:Text", "Panel/Treasures/XPValue:Text",
                "Panel/Treasures/Title:Text", "Panel/Treasures/Value:Text", "Panel/Treasures/XPImage:Image", "Panel/Treasures/Icon:Image",
                "Panel/Treasures/Particles:UIParticles", "Panel/Treasures/Particles/ParticleObjects:Image", "Panel/Unlocks/Title:Text", "Panel/Unlocks/Value:Text", "Panel/Unlocks/Image",
                "Panel/WinHeader/RightFlags/Trump1", "Panel/WinHeader/RightFlags/Trump2", "Panel/WinHeader/RightFlags/Trump3",
                "Panel/WinHeader/LeftFlags/Trump1", "Panel/WinHeader/LeftFlags/Trump2", "Panel/WinHeader/LeftFlags/Trump3",
                "Panel/WinHeader/RightFlags/Flag1", "Panel/WinHeader/RightFlags/Flag2", "Panel/WinHeader/RightFlags/Flag3",
                "Panel/WinHeader/LeftFlags/Flag1", "Panel/WinHeader/LeftFlags/Flag2", "Panel/WinHeader/LeftFlags/Flag3");
            Make("ScreenPrefabs/MonsterUnboxingMenu", typeof(MonsterUnboxingMenu), "UnboxingZone", "StarBoxZone/CardSlot", "StarBoxZone:StarBoxOpeningScript",
                "BonusZone/CardSlot", "BonusZone:BonusScript", "Header/Title:LocalizedTextField", "menuButton/Text:LocalizedTextField");
            Make("MenuMysteryBox", typeof(MysteryBoxScript));
            // The campaign menus, the ally and team selection, the raid, full-box and event pop-ups.
            // An event's item is its own button (the menu listens on it; the item sets whether it can be tapped); its parts sit
            // under one main panel, its first child (the list switches it on and off), the start button in the unstarted part.
            GameObject eventItem = Make("ScreenPrefabs/CampaignMenuEventItem", null, typeof(Button), "Panel/UnstartedRoot/StartButtonObject:Button");
            // OpenButton is the root's own Button, added as an extra component by Make. The two
            // Child paths name objects already made by the spec above.
            Builder.Add<CampaignMenuEventItemScript>(eventItem, ("OpenButton", eventItem.GetComponent<Button>()),
                ("UnstartedRoot", Builder.Child(eventItem, "Panel/UnstartedRoot")), ("StartButtonObject", Builder.Child(eventItem, "Panel/UnstartedRoot/StartButtonObject")));
            // Panel was the first child made (by the first spec), so it stays at index 0. Every
            // later child is moved under it, one per pass, until only Panel is left at the root.
            // This runs after the wiring, so parts made while wiring also end up in the panel that
            // the list toggles. Passing false keeps their local positions.
            while (eventItem.transform.childCount > 1)
                eventItem.transform.GetChild(1).SetParent(eventItem.transform.GetChild(0), false);
            // The event item must be fully built, including the reparenting, before it is handed
            // over as itemEventPrefab.
            Builder.Add(Make("ScreenPrefabs/CampaignMenu", null, "Loading:Image,LoadingAnimScript", "difficultyCombo/ElementTemplate:Button,DifficultyElementScript"),
                typeof(CampaignMenuScript), 0, ("_CampaignSubHeaderPrefab", null), ("itemEventPrefab", eventItem));
            Make("ScreenPrefabs/CampaignMenuSubHeader", typeof(CampaignSubHeaderScript), "SpecialTab/Mask:Image");
            Make("ScreenPrefabs/CampaignMenuItem", typeof(CampaignMenuItemScript), typeof(Button), "Panel/Title:Image", "Panel/Title/Text:Text",
                "Panel/Title/CampaignCounter:Text", "Panel/DungeonCleared:Text", "Panel/Chest/Text:Text", "Panel/CommonLoot/Text:Text",
                "Panel/RareLoot/Text:Text", "Panel/Particles:UIParticles", "Panel/Particles/ParticleObjects:Image", "Panel/Chest/Progress/ProgressBar:ProgressBar",
                "Panel/CommonLoot/Progress/ProgressBar:ProgressBar", "Panel/RareLoot/Progress/ProgressBar:ProgressBar",
                "Panel/DungeonThumbnail/BG:Image", "Panel/DungeonThumbnail/Monster:Image", "Panel/DungeonThumbnail:DungeonThumbnailScript",
                "Panel/NewFlag", "Panel/ClearedFlag", "Panel/CompletedFlag");
            Builder.Add(Make("ScreenPrefabs/CampaignDetailMenu", null), typeof(CampaignDetailMenuScript), 0, ("_CampaignDetailSubHeaderPrefab", null));
            Make("ScreenPrefabs/CampaignDetailMenuSubHeader", null, "ButtonAnchor/BackButton:Button", "NoRaidsText:Text",
                "CampaignHeader/Title:LocalizedTextField", "CampaignHeader/Difficulty:Text", "CampaignHeader/ChestProgress/Text:Text",
                "CampaignHeader/CommonProgress/Text:Text", "CampaignHeader/RareProgress/Text:Text", "EventHeader/CoverIMG:Image",
                "EventHeader/Title:Text", "EventHeader/Timer:Text,TimerText", "EventHeader/EventItem1/ItemImage", "EventHeader/EventItem1/DungeonIcon",
                "EventHeader/EventItem1:OfferDisplay", "EventHeader/EventItem1/Text:Text", "EventHeader/EventItem2:OfferDisplay",
                "EventHeader/EventItem2/Text:Text", "EventHeader/EventItem3:OfferDisplay", "EventHeader/EventItem3/Text:Text");
            Make("ScreenPrefabs/CampaignDetailMenuItem", typeof(CampaignDetailMenuItemScript), "Panel/Title:Image", "Panel/Title/Text:LocalizedTextField",
                "Panel/ChestCompletion/Text:Text", "Panel/StartDungeonButton:Button", "Panel/StartDungeonButton/StepsCounter/Text:Text",
                "Panel/RaidButton:Button", "Panel/Particles:UIParticles", "Panel/Particles/ParticleObjects:Image", "Panel/LootGrid:GridLayoutGroup", "Panel/DungeonThumbnail/BG:Image",
                "Panel/DungeonThumbnail/Monster:Image", "Panel/DungeonThumbnail:DungeonThumbnailScript", "Panel/BonusLootSlot/CardSlot",
                "Panel/BonusLootSlot/Lock", "Panel/NewFlag", "Panel/ClearedFlag", "Panel/CompletedFlag");
            Make("ScreenPrefabs/CampaignDetailMenuItemLootSlot", null, "UnknownRare", "UnknownCommon");
            // The sub-header field stays empty, like the campaign menus' fields.
            Builder.Add(Make("ScreenPrefabs/AllySelectionMenu", null), typeof(AllySelectionMenu), 0, ("_SubHeaderPrefab", null));
            Make("ScreenPrefabs/AllySelectionMenuSubHeader", null, "BGImage/BackButton:Button");
            // The item is its own button (the next-dungeon rail listens on it).
            GameObject allyItem = Make("ScreenPrefabs/AllySelectionMenuItem", null, typeof(Button), "Panel");
            Builder.Add<AllySelectionMenuItem>(allyItem, ("_button", allyItem.GetComponent<Button>()));
            // The empty object that the rail's mask is placed around.
            Make("EmptyPrefab", null);
            // Its texts and buttons are found by path (the fields left empty); the team panel is its own prefab.
            Builder.Add(Make("ScreenPrefabs/TeamSelectionMenu", null, "Panel/Rules:LocalizedTextField", "Panel/TeamPanelSlot",
                "BackButton:Button", "ManageTeamButton:Button", "Panel/EnterDungeonButton:Button", "Panel/Torch/Image/Text:Text",
                "Panel/Title:Image", "Panel/Title/Text:LocalizedTextField"), typeof(TeamSelectionMenu), 0,
                ("_teamPanelPrefab", Make("ScreenPrefabs/TeamSelectionTeamPanel", typeof(TeamPanelScript), "TeamGrid:MonsterGrid", "Pagination/Next:Button",
                    "Pagination/Previous:Button", "Pagination/Text:Text")),
                ("_rules", null), ("_energyCount", null), ("_backButton", null), ("_teamButton", null), ("_startButton", null), ("_titleBanner", null), ("_title", null));
            Make("PopUpPrefabs/RaidPopUp", typeof(RaidPopupScript), "incrementButton:Button,ButtonFXScript", "decrementButton:Button,ButtonFXScript");
            // Its texts and buttons are found under "PopUp" (the fields left empty).
            Builder.Add(Make("PopUpPrefabs/MonsterBoxFullPopUp", null, "PopUp/Title:LocalizedTextField", "PopUp/Body:LocalizedTextField",
                "PopUp/AcceptButton:Button", "PopUp/DeclineButton:Button", "PopUp/AcceptButton/Text:LocalizedTextField", "PopUp/DeclineButton/Text:LocalizedTextField"),
                typeof(MonsterBoxFullPopUp), 0, ("_title", null), ("_body", null), ("_acceptButton", null), ("_declineButton", null),
                ("_acceptButtonText", null), ("_declineButtonText", null));
            Make("PopUpPrefabs/EventBeginPopUp", typeof(EventBeginPopUp));
            Make("PopUpPrefabs/RewardPopup", typeof(RewardPopup), typeof(OfferDisplay), "Ray1:Image", "Ray2:Image", "Ray3:Image");
            Make("PopUpPrefabs/DifficultyUnlockedPopup", typeof(DifficultyUnlockedPopupScript), "Ray1:Image", "Ray2:Image", "Ray3:Image");
            Make("PopUpPrefabs/LevelUpPopUp", typeof(LevelUpPopup), "Ray1:Image", "Ray2:Image", "Ray3:Image", "PopUp/Star1/LevelLabel:Text",
                "PopUp/Star2/LevelLabel:Text", "PopUp/Title:Text", "PopUp/Details:Text", "PopUp/Details2:Text");
            // Menus, shop, VIP, challenges and quests, news, settings.
            Make("ScreenPrefabs/VerticalList", typeof(VerticalListScript), typeof(GridLayoutGroup));
            Make("ScreenPrefabs/MiscMenu", typeof(MiscMenuScript));
            // The Button is added after the two children; the order follows the arguments.
            Make("ScreenPrefabs/MiscMenuItem", null, "BGImage:Image", "Text:Text", typeof(Button));
            Make("ScreenPrefabs/CreditsMenu", typeof(CreditsMenu));
            Make("PopUpPrefabs/QuestionPopUp", typeof(QuestionPopUp));
            Make("ScreenPrefabs/ShopMenu", typeof(ShopMenuScript), "ShopSlot/BackButton:Button",
                "ButtonZone/DiamondsButton:Button", "ButtonZone/ItemsButton:Button", "ButtonZone/CoinsButton:Button");
            Make("ScreenPrefabs/ShopMenuSubHeader", null, "Coin/Text:Text", "Gem/Text:Text");
            Make("BackgroundPrefabs/ShopBG", null);
            Make("ScreenPrefabs/ShopWidget", typeof(ShopWidget), "content", "itemTemplate:Button,OfferDisplay", "itemTemplate/Price:Text",
                "itemTemplate/Tag/Text:Text", "itemTemplate/Annotation:Text");
            Make("PopUpPrefabs/MiniShopPopUp", typeof(MiniShopPopUp), "PopUp");
            Make("PopUpPrefabs/RetryPurchaseValidationPopup", typeof(RetryPurchaseValidationPopup));
            Make("PopUpPrefabs/RefillPopUp", typeof(RefillEnergyPopUp));
            Make("PopUpPrefabs/VIPLowStatusPopUp", typeof(VIPLowStatusPopUp));
            Make("PopUpPrefabs/VIPLevelUpPopUp", typeof(VIPLevelUpPopup), "Ray1:Image", "Ray2:Image", "Ray3:Image", "PopUp/Title:Text",
                "PopUp/Details:Text", "PopUp/Details2:Text,BestFitStaticFont");
            Make("PopUpPrefabs/VIPPopup", typeof(VIPPopUp), "cellPrefab/Level:Text", "cellPrefab/VIPPointsRequired:Text", "cellPrefab/Bonus:Text",
                "cellPrefab/BG:Image", "cellPrefab/Current:Image");
            Make("ScreenPrefabs/ChallengeMenu", typeof(ChallengeMenuScript));
            Make("ScreenPrefabs/ChallengeSubHeader", typeof(ChallengeSubHeaderScript), "Title:LocalizedTextField,BestFitStaticFont",
                "Timer:LocalizedTextField,TimerText", "Navigation/ForegroundSlot/DailyQuestButton:Button", "Navigation/BackgroundSlot/AchievementButton:Button");
            Make("ScreenPrefabs/DailyChallengeMenuItem", typeof(DailyChallengeMenuItemScript), typeof(OfferDisplay));
            Make("ScreenPrefabs/AchievementMenuItem", typeof(AchievementMenuItemScript), typeof(OfferDisplay));
            Make("ScreenPrefabs/MenuStar", null, typeof(Image));
            Make("IGNPrefabs/IGN_DailyNotification", typeof(IGNDailyChallenge));
            Make("IGNPrefabs/IGN_AchievementNotification", typeof(IGNAchievement));
            Make("ScreenPrefabs/QuestThreadMenu", typeof(QuestThreadMenuScript), "SubHeaderPrefab/BGImage/BackButton:Button");
            Make("ScreenPrefabs/QuestThreadMenuItem", typeof(QuestThreadMenuItemScript));
            Make("PopUpPrefabs/SettingsPopup", typeof(SettingsPopupScript));
            Make("PopUpPrefabs/LanguageChoicePopUp", typeof(LanguageChoicePopUp), "scroll:ScrollRect,ScrollRectSnapping", "grid:GridLayoutGroup",
                "cellPrefab/Text:LocalizedTextField");
            // The name pop-up's field holds a name of at most 16 characters; its button's label.
            GameObject namePopUp = Resources.Load<GameObject>("PopUpPrefabs/EnterNamePopUp");
            namePopUp.transform.Find("inputField").GetComponent<InputField>().characterLimit = 16;
            // Adds the label under a button path that the Make did not create.
            Builder.Children(namePopUp, "validateButton/Text:LocalizedTextField");
            // PvP: the home screen with its leaderboard rows (the player's own in its colour), the team editor, and
            // the monster cards, their grids and the box (the grid and card prefabs are loaded by name, so the box's fields
            // for them stay empty).
            Builder.Add<RankedPlayerMenuItem>(Make("ScreenPrefabs/PvPMenu", typeof(PvPHomeMenu), "RankedPlayerItem:RankedPlayerMenuItem", "RankedPlayerEmptyItem")
                .transform.Find("RankedPlayerItem").gameObject, ("ColorPlayer", (object)Color.yellow), ("ColorLowees", (object)Color.gray));
            Make("ScreenPrefabs/PvPTeamMenu", typeof(PvPTeamMenu));
            // A card: one sprite per element and per rarity; its links to a box, a team panel and a pop-up are set at run time.
            System.Collections.Generic.List<Sprite> Sprites(int count) { var l = new System.Collections.Generic.List<Sprite>(); while (l.Count < count) l.Add(new Sprite()); return l; }
            // The pointer's press, release and exit reach the card through its event trigger.
            foreach (string card in new[] { "MenuMonsterCard", "MenuMonsterCardShortClick" })
            {
                // The list lengths are fixed here: 5 backgrounds, 5 element sprites, 6 rarity
                // sprites.
                MenuMonsterCardScript script = Builder.Add<MenuMonsterCardScript>(Make(card, null, typeof(Image), typeof(Button), typeof(EventTrigger),
                    "SpecialText:LocalizedTextField", "BottomText:LocalizedTextField",
                    "CardFrame:Image", "RarityAnchor/Rarity:Image", "MonsterImage:Image", "Stars/1", "Stars/2", "Stars/3", "Stars/4", "Stars/5",
                    "QuestionMark:Image", "Tick:Image", "Label:Image", "Label/Text:LocalizedTextField"), ("BoxOrigin", null), ("TeamPanelOrigin", null), ("GeneratedPopUp", null),
                    ("CardsBGSprites", Sprites(5)), ("ElementsSprites", Sprites(5)), ("RaritySprites", Sprites(6)));
                // The loop body runs once per card prefab. Each card gets its own three entries on
                // its own trigger, bound to its own script.
                foreach (var (id, call) in new (EventTriggerType, UnityAction<BaseEventData>)[] { (EventTriggerType.PointerDown, script.OnPointerDown),
                    (EventTriggerType.PointerUp, script.OnPointerUp), (EventTriggerType.PointerExit, script.OnPointerExit) })
                {
                    var entry = new EventTrigger.Entry { eventID = id };
                    entry.callback.AddPersistentListener(call);
                    // The EventTrigger was added as an extra component before the script, so it is
                    // already on the root here.
                    script.GetComponent<EventTrigger>().triggers.Add(entry);
                }
            }
            foreach (string slot in new[] { "CardSlot", "CardSlotWhite" })
                Make(slot, typeof(DropSlot), "Glow:Image");
            Make("MonsterGrid", typeof(MonsterGrid));
            Builder.Add<MonsterBox>(Make("MonsterBox", null, "GridSlot", "Pagination/Previous:Button", "Pagination/Next:Button",
                "Pagination/Text:Text", "MonstersInfos/Text:Text", "SortButton:Button", "SortButton/Selected:LocalizedTextField"),
                ("_gridPrefab", null), ("_cardPrefab", null));
            // The opponents' list (a row shows the three wave leaders in its slots), the pre-fight screen. A list's row has its
            // panel first (the list shows and hides a row's first child).
            Make("ScreenPrefabs/PvPOpponentsMenu", typeof(PvPOpponentsMenu));
            GameObject opponent = Make("ScreenPrefabs/PvPOpponentMenuItem", null, "panel", "Leader0/Glow:Image", "Leader1/Glow:Image", "Leader2/Glow:Image",
                "Leader0:DropSlot", "Leader1:DropSlot", "Leader2:DropSlot");
            // Index i holds the DropSlot of LeaderI, made by the specs above, so slot order
            // matches leader order 0, 1, 2.
            Builder.Add<PvPOpponentMenuItem>(opponent, ("_dropSlots", new[] { opponent.transform.Find("Leader0").GetComponent<DropSlot>(),
                opponent.transform.Find("Leader1").GetComponent<DropSlot>(), opponent.transform.Find("Leader2").GetComponent<DropSlot>() }));
            Make("ScreenPrefabs/PvPPrefightScreen", typeof(PvPPrefightScreen));
            // The arena: the slash of an attack (pooled).
            Make("SlashFX", typeof(SpriteRenderer));
            // The fight history and its rows (pooled); the pop-ups: the leagues' prizes (a row each), the season's reward,
            // the division change (their rays), out of fight tokens.
            Make("ScreenPrefabs/PvPHistoryMenu", typeof(PvPHistoryMenu));
            Make("ScreenPrefabs/PvPHistorySubHeader", typeof(pvpSubHeaderScript));
            Make("ScreenPrefabs/PvPHistoryItem", typeof(PvPHistoryItemScript), "Panel");
            Make("PopUpPrefabs/PvpPrizesPopup", typeof(PvpPrizesPopupScript), "LeagueGiftItem:PvPLeaguePrizeUIItem");
            // The type is found by name. The Bind below must use the same name, or it finds no
            // component and throws.
            Make("PopUpPrefabs/SeasonRewardPopup", Builder.TypeNamed("DivisionRewardPopup"), "Ray1:Image", "Ray2:Image", "Ray3:Image");
            Make("PopUpPrefabs/DivisionChangePopUp", Builder.TypeNamed("DivisionChangePopup"), "Ray1:Image", "Ray2:Image", "Ray3:Image");
            Make("PopUpPrefabs/NoMoreFightTokensPopup", typeof(NoMoreFightTokensPopup));
            // Deep links, support, device transfer.
            Make("ScreenPrefabs/SupportMenu", typeof(SupportMenu));
            Make("PopUpPrefabs/RedeemCodePopUp", typeof(RedeemCodePopUp), "validateButton/Text:LocalizedTextField");
            Make("PopUpPrefabs/OfferPopUp", typeof(OfferPopUp));
            Make("PopUpPrefabs/DeviceTransferPopUp", typeof(DeviceTransferPopUp));
            Make("PopUpPrefabs/DTFailPopUp", typeof(DTFailPopUp));
            Make("PopUpPrefabs/DTDoTransferPopUp", typeof(DTDoTransferPopUp));
            Make("PopUpPrefabs/MonsterPopUp", typeof(MonsterPopUp));
            // Inbox, gifts, friends and ally codes, enlisting, redeem codes, Facebook.
            Make("ScreenPrefabs/InboxMenu", typeof(InboxMenuScript));
            Make("ScreenPrefabs/InboxMenuSubHeader", null);
            Make("ScreenPrefabs/InboxMessageItem", typeof(InboxMessageItem), typeof(OfferDisplay));
            Make("PopUpPrefabs/InboxMessagePopUp", typeof(InboxMessagePopUp));
            Make("PopUpPrefabs/AlliesListFullPopUp", typeof(AlliesListFullPopUp));
            Make("ScreenPrefabs/FriendMenu", typeof(FriendMenuScript));
            Make("ScreenPrefabs/FriendMenuSubHeader", null, "Counter:Text", "AllyCode:Text");
            Make("ScreenPrefabs/FriendMenuItem", typeof(FriendMenuItem));
            Make("PopUpPrefabs/EnterAllyCodePopUp", typeof(EnterAllyCodePopUp), "validateButton/Text:LocalizedTextField");
            Make("PopUpPrefabs/AllyInvitePopUp", typeof(AllyInvitePopUp));
            Make("PopUpPrefabs/SendGreetingPopUp", typeof(SendGreetingPopUp), "cellPrefab/PanelTop", "cellPrefab/Text:LocalizedTextField", "scroll:ScrollRect,ScrollRectSnapping");
            Make("PopUpPrefabs/PromotionalGiftPopUp", typeof(PromotionalGiftPopUp));
            Make("PopUpPrefabs/FacebookConnectPopUp", typeof(FacebookConnectPopUp));
            // The enlist pop-up's four reward tiers: a needed count, a reward text and a background each.
            T[] Four<T>(GameObject root, string name) where T : Component { var a = new T[4]; for (int i = 0; i < 4; i++) a[i] = Builder.Child(root, name + i, typeof(T)).GetComponent<T>(); return a; }
            GameObject enlist = Make("PopUpPrefabs/EnlistPopUp", null);
            Builder.Add<EnlistPopup>(enlist, ("NeededTexts", Four<Text>(enlist, "Needed")), ("RewardTexts", Four<Text>(enlist, "Reward")), ("RewardBGs", Four<Image>(enlist, "RewardBG")));
            // Monsters: the hub, the bestiary, selling (its bursting cards), the sorting pop-up, summoning (its tabs, its
            // price buttons and their annotations, the chest view), XP fusion and evolution (their slots, the 3D result monster,
            // the orbiting cards, the stars), the team editor (its panel and stats).
            Make("ScreenPrefabs/MonsterMenu", typeof(MonsterMenuScript), "TeamButton/Lock", "FusionButton/Lock", "EvolutionButton/Lock", "SellButton/Lock", "BestiaryButton/Lock");
            // The fields stay empty even though BackButton and BoxSlot exist under those names.
            Builder.Add<BestiaryMenu>(Make("ScreenPrefabs/BestiaryMenu", null, "BackButton:Button", "BoxSlot"), ("_monsterBoxPrefab", null), ("_backButton", null), ("_boxSlot", null));
            Make("ScreenPrefabs/SellMenu", typeof(SellMenuScript), "SellingPanelZone/GridSlot");
            Make("ExplodingCardEffect", typeof(ExplodingCardEffect));
            Make("PopUpPrefabs/SortingPopUp", typeof(SortingPopUp), "scroll:ScrollRect,ScrollRectSnapping", "grid:GridLayoutGroup", "cellPrefab/Text:LocalizedTextField");
            GameObject summon = Make("ScreenPrefabs/SummonMenu", null, "panelTitle:LocalizedTextField,Gradient,Outline,Shadow", "panelChest:ContentImage", "banner:ContentImage",
                "redCrystalImage:ContentImage", "greenCrystalImage:ContentImage", "blueCrystalImage:ContentImage",
                "SummonOfferButtonsLeft:Button", "SummonOfferButtonsLeft/Panel/Text:LocalizedTextField", "SummonOfferButtonsMiddle:Button",
                "SummonOfferButtonsMiddle/Panel/Text:LocalizedTextField", "SummonOfferButtonsRight:Button", "SummonOfferButtonsRight/Panel/Text:LocalizedTextField");
            // Index i of each array belongs to AnnotationI. The strikethroughs sit under
            // annotations that Four has just made.
            Builder.Add<SummonMenuScript>(summon, ("AnnotationText", Four<Text>(summon, "Annotation")), ("AnnotationStrikethrough", new[] { Builder.Child(summon, "Annotation0/Strikethrough"),
                Builder.Child(summon, "Annotation1/Strikethrough"), Builder.Child(summon, "Annotation2/Strikethrough"), Builder.Child(summon, "Annotation3/Strikethrough") }));
            Make("ScreenPrefabs/GachaTab", null, typeof(Button), typeof(Image), "Icon:ContentImage", "Text:LocalizedTextField");
            Make("SummonChestView", typeof(SummonChestViewScript));
            Make("CardSlotFusionTarget", typeof(DropSlot), "Glow:Image");
            Make("CardSlotEvo", typeof(DropSlot), "Glow:Image", typeof(EvoSlotScript));
            Make("ScreenPrefabs/XpFuseMenu", typeof(XpFusionMenuScript), "TargetZone/GridSlot", "TargetZone/XPBar/Gauge:Image,ProgressBar",
                "TargetZone/XPBar/CurrentGauge:ProgressBar", "FuelZone/FoodSlot", "XPBonusText:Text,BestFitStaticFont", "ResultZone/BigButton:Button",
                "ResultZone/ResultPanel/CardSlot", "ResultZone/ResultPanel/XPBar/Gauge:ProgressBar", "ResultZone/ResultPanel/Level:Text", "ResultZone/ResultPanel/HP:Text",
                "ResultZone/ResultPanel/Attack:Text", "ResultZone/ResultPanel/AbilityLvl:Text", "ResultZone/ResultPanel/MonsterName:LocalizedTextField",
                "ResultZone/Success:LocalizedTextField,Gradient").transform.Find("TargetZone/XPBar/Gauge").GetComponent<Image>().sprite = new Sprite();
            Make("ScreenPrefabs/EvoMenu", typeof(EvoMenuScript), "TargetZone/GridSlot", "FuelZone/FoodSlot", "FuelZone/Tabs/AboveSlot/Evolution_tab/BG:Image",
                "FuelZone/Tabs/AboveSlot/Evolution_tab/Text:Text", "FuelZone/Tabs/AboveSlot/Evolution_tab:Button,ButtonFXScript",
                "FuelZone/Tabs/BelowSlot/StarEvolution_tab/BG:Image", "FuelZone/Tabs/BelowSlot/StarEvolution_tab/Text:Text",
                "FuelZone/Tabs/BelowSlot/StarEvolution_tab:Button,ButtonFXScript", "ResultZone/BigButton:Button", "SecondaryResultZone/BigButton:Button",
                "SecondaryResultZone/ResultPanel/Button:Button", "SecondaryResultZone/ResultPanel/CardSlot", "SecondaryResultZone/ResultPanel/HP_Layout/HP_Before:Text",
                "SecondaryResultZone/ResultPanel/HP_Layout/HP_After:Text", "SecondaryResultZone/ResultPanel/DP_Layout/DP_Before:Text",
                "SecondaryResultZone/ResultPanel/DP_Layout/DP_After:Text", "SecondaryResultZone/ResultPanel/MonsterName:LocalizedTextField",
                "SecondaryResultZone/Success:LocalizedTextField,Gradient", "SecondaryResultZone/ResultPanel/Stars:GridLayoutGroup",
                "SecondaryResultZone/ResultPanel/Stars/1:Image", "SecondaryResultZone/ResultPanel/Stars/2:Image", "SecondaryResultZone/ResultPanel/Stars/3:Image",
                "SecondaryResultZone/ResultPanel/Stars/4:Image", "SecondaryResultZone/ResultPanel/Stars/5:Image");
            Make("FusionMonster", null, "Ennemy/EnnemyRoot/EnnemySprite:SpriteRenderer", "Ennemy/EnnemyShadow", "Ennemy:EnnemyScript,FusionEnnemyScript,BoxCollider",
                "EnemyCenter", "InfiniteLevelUp", "PentacleSlot/Shine", "PentacleSlot/StarShine");
            Builder.Add<FusionCardScript>(Make("ScreenPrefabs/FusionCard", null, "Hit", typeof(TrailRenderer)), ("_card", null));
            Make("ScreenPrefabs/TeamMenu", typeof(TeamMenuScript), "TeamStatZone/CostPanel/Text:Text", "TeamStatZone/CostPanel:RateTextScript",
                "TeamStatZone/AttackPanel/Text:Text", "TeamStatZone/AttackPanel:RateTextScript", "TeamStatZone/HPPanel/Text:Text", "TeamStatZone/HPPanel:RateTextScript",
                "TeamStatZone:TeamStatsScript").transform.Find("TeamStatZone").GetComponent<TeamStatsScript>().ElementsSprites = Sprites(5);
            Make("ScreenPrefabs/TeamPanel", typeof(TeamPanelScript), "TeamGrid:MonsterGrid", "Pagination/Next:Button", "Pagination/Previous:Button", "Pagination/Text:Text");
            Make("AttackElementLabel", typeof(RateTextScript), "Logo:Image", "Text:Text");
            // The other pop-ups that src pushes: the rating's five stars, the device transfer's profile entry (a
            // template); the rest wire their own buttons.
            GameObject rating = Make("PopUpPrefabs/RatingPopUp", null, "Stars/1:Button", "Stars/2:Button", "Stars/3:Button", "Stars/4:Button", "Stars/5:Button");
            // GetComponentsInChildren lists the buttons in hierarchy order, so index 0 is star "1"
            // as long as the stars are made in the order listed. Inactive buttons would be left
            // out.
            Builder.Add<RatingPopUp>(rating, ("_stars", new System.Collections.Generic.List<Button>(rating.transform.Find("Stars").GetComponentsInChildren<Button>())));
            Make("PopUpPrefabs/FeedbackPopUp", typeof(FeedbackPopUp));
            Make("PopUpPrefabs/MonsterListPopUp", typeof(MonsterListPopUp));
            Make("PopUpPrefabs/MonsterLinkerPopUp", typeof(MonsterLinkerPopUp));
            Make("PopUpPrefabs/ConfirmationOfPurchase", typeof(PurchaseConfirmationPopUp));
            Make("PopUpPrefabs/SpecialGiftPopup", typeof(SpecialGiftPopup));
            Make("PopUpPrefabs/EnlistExplanationPopUp", typeof(EnlistExplanationPopUp));
            Make("PopUpPrefabs/DTSelectProfilePopUp", typeof(DTSelectProfilePopUp), "gameTemplate:Button,GameDisplay");

            // The taps that the editor binds on the prefabs.
            Bind("PopUpPrefabs/RaidPopUp", typeof(RaidPopupScript), ("ValidateButton", "ValidateAndClose"), ("CloseButton", "Close"));
            Bind("PopUpPrefabs/VIPLowStatusPopUp", typeof(VIPLowStatusPopUp), ("ValidateButton", "ValidateAction"), ("QuitButton", "QuitAction"),
                ("DetailsButton", "ClickOnDetailsButton"));
            Bind("PopUpPrefabs/VIPPopup", typeof(VIPPopUp), ("QuitButton", "QuitAction"));
            Bind("PopUpPrefabs/VIPLevelUpPopUp", typeof(VIPLevelUpPopup), ("OkButton", "OkAction"), ("DetailsButton", "ClickOnDetailsButton"));
            // A tap anywhere on the dialog finishes its text, the next one closes it.
            Bind("PopUpPrefabs/DialogPopup", typeof(DialogPopupScript), ("", "Skip"));
            Bind("PopUpPrefabs/RewardPopup", typeof(RewardPopup), ("OkButton", "OkAction"));
            Bind("PopUpPrefabs/LevelUpPopUp", typeof(LevelUpPopup), ("OkButton", "OkAction"));
            Bind("PopUpPrefabs/DifficultyUnlockedPopup", typeof(DifficultyUnlockedPopupScript), ("OkButton", "OkAction"));
            // Same type name as the Make, so that the lookup in Bind finds the component added
            // there.
            Bind("PopUpPrefabs/SeasonRewardPopup", Builder.TypeNamed("DivisionRewardPopup"), ("OkButton", "OkAction"));
            Bind("PopUpPrefabs/DivisionChangePopUp", Builder.TypeNamed("DivisionChangePopup"), ("OkButton", "OkAction"), ("ShareButton", "OnShare"));
            // The whole item is the tap target.
            Bind("ScreenPrefabs/FriendMenuItem", typeof(FriendMenuItem), ("", "OnItemClicked"));
            // The combo component is found among the menu's children, since the menu's specs don't
            // add it to the root.
            Bind("ScreenPrefabs/CampaignMenu", typeof(DifficultyComboScript), ("difficultyCombo/OpenButton", "Unfold"), ("difficultyCombo/CloseButton", "Fold"));
            // Runs after the Bind, which makes CloseButton if it is missing. Only the open button
            // is active on the prefab.
            Resources.Load<GameObject>("ScreenPrefabs/CampaignMenu").transform.Find("difficultyCombo/CloseButton").gameObject.SetActive(false);
            // The element template carries its own DifficultyElementScript (see the CampaignMenu
            // spec), so each copy of it calls its own handler.
            Bind("ScreenPrefabs/CampaignMenu", typeof(DifficultyElementScript), ("difficultyCombo/ElementTemplate", "OnButtonClicked"));
            Bind("ScreenPrefabs/PvPHistorySubHeader", typeof(pvpSubHeaderScript), ("BackButton", "OnBack"));
            Bind("ScreenPrefabs/SummonMenu", typeof(SummonMenuScript), ("backButton", "GoBack"));
            Bind("PopUpPrefabs/PvpPrizesPopup", typeof(PvpPrizesPopupScript), ("QuitButton", "QuitAction"));
            Bind("PopUpPrefabs/RedeemCodePopUp", typeof(RedeemCodePopUp), ("QuitButton", "QuitAction"));
            Bind("PopUpPrefabs/EnterAllyCodePopUp", typeof(EnterAllyCodePopUp), ("QuitButton", "QuitAction"), ("CopyButton", "CopyToClipBoard"));
            EnterAllyCodePopUp allyCode = Resources.Load<GameObject>("PopUpPrefabs/EnterAllyCodePopUp").GetComponent<EnterAllyCodePopUp>();
            // The inputField path is not made by the Make. It has to already exist under the
            // prefab, or Find returns null and this line throws.
            allyCode.transform.Find("inputField").GetComponent<InputField>().onValueChanged.AddPersistentListener(allyCode.OnValueChangeHandle);
            Bind("PopUpPrefabs/EnterNamePopUp", typeof(EnterNamePopUp), ("QuitButton", "QuitAction"));
            // UnitImage becomes a tap target too, made under the root where missing.
            Bind("PopUpPrefabs/EnlistPopUp", typeof(EnlistPopup), ("QuitButton", "QuitAction"), ("UnitImage", "CheckOutMonster"), ("ExplanationButton", "ShowExplanation"));
            Bind("PopUpPrefabs/RefillPopUp", typeof(RefillEnergyPopUp), ("QuitButton", "QuitAction"));
            Bind("IGNPrefabs/IGN_DailyNotification", typeof(IGNDailyChallenge), ("bigButton", "SkipNotification"));
            Bind("IGNPrefabs/IGN_AchievementNotification", typeof(IGNAchievement), ("bigButton", "SkipNotification"));
            Bind("PopUpPrefabs/MonsterListPopUp", typeof(MonsterListPopUp), ("CloseButton", "ValidateAndClose"));
            Bind("PopUpPrefabs/InboxMessagePopUp", typeof(InboxMessagePopUp), ("QuitButton", "QuitAction"));
            // The return button that the credits place under their text.
            Bind("ScreenPrefabs/CreditsMenu", typeof(CreditsMenu), ("ButtonTransform", "GoBackAction"));
        }

        /// <summary>
        /// Binds taps as the editor does: each (button, method) pair is a button under the prefab (made where missing;
        /// "" the root's own) whose tap calls the method of the prefab's component of that type.
        /// </summary>
        static void Bind(string prefab, Type type, params (string button, string method)[] calls)
        {
            // Resources.Load returns null for a path that was never made, and the next line then
            // throws. Bind must therefore follow the Make for its prefab.
            GameObject root = Resources.Load<GameObject>(prefab);
            // The component is looked up on the root or any child, inactive ones included. The
            // first one in hierarchy order wins, so the type needn't sit on the root (for example
            // the difficulty combo under the campaign menu).
            Component target = root.GetComponentInChildren(type, true);
            foreach (var (button, method) in calls)
                Builder.Bind(root, button, (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), target, method));
        }

        /// <summary>
        /// Registers a prefab: a root with the component of the given type (wired), after its parts: named children
        /// (strings: "path" or "path:TypeA,TypeB", see Builder.Children) and extra components of the root (Types).
        /// </summary>
        public static GameObject Make(string path, Type type, params object[] children)
        {
            // The root is registered under the path. Later Resources.Load calls on this path,
            // including those in Bind, return this same root, and their changes stay on the
            // prefab.
            GameObject root = Engine.CreatePrefab(path);
            // Every root gets a RectTransform, the 3D ones (doors, loot, monsters) as well as the
            // screens.
            root.AddComponent<RectTransform>();
            foreach (object child in children)
            {
                // Specs are applied in the order given, mixed with the Types. An empty string
                // makes nothing.
                if (child is string spec && spec.Length > 0) Builder.Children(root, spec);
                else if (child is Type extra) Builder.Add(root, extra, 0);
            }
            // The main component is added last, so that its wiring finds the children and extra
            // components made before it.
            if (type != null) Builder.Add(root, type, 0);
            return root;
        }
    }
}

// The engine's part: the game's two scenes ("Update", "Game") and the prefabs that the start path loads, each in its
// plainest working form (see Builder). Used by the host and by the tests.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class GameScenes
    {
        /// <summary>
        /// Registers both scenes and the prefabs with the engine stand-in.
        /// </summary>
        public static void Register()
        {
            Engine.RegisterScene("Update", BuildUpdate);
            Engine.RegisterScene("Game", BuildGame);
            Prefabs.Register();
        }

        /// <summary>
        /// The canvas of both scenes: UIComponentManager and the parts the code finds on it.
        /// </summary>
        static GameObject Canvas(MazeScript maze)
        {
            GameObject canvas = Builder.Root("Canvas");
            Builder.Add<UnityEngine.Canvas>(canvas);
            // A phone's screen: the monster boxes fit their pages to it.
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(640, 1136);
            Builder.Children(canvas, "PopUpSlot:Image", "NotificationSlot",
                "TipsText:Text,BestFitStaticFont", "OwnedCurrency/Text:Text", "OwnedCurrency/ButtonMoreDiamonds:Button", "OwnedCurrency/PlusButton:Button",
                "tutorialMask/topPanel:Image", "tutorialMask/bottomPanel:Image", "tutorialMask/leftPanel:Image", "tutorialMask/rightPanel:Image",
                "tutorialMask/maskedPanel:Image", "dungeonView:InGameHudView");
            Builder.Add<UIComponentManager>(canvas, ("_canvas", canvas), ("MazeScript", maze), ("ArenaView", null),
                ("TipsText", canvas.transform.Find("TipsText").GetComponent<Text>()),
                ("OwnedCurrency", canvas.transform.Find("OwnedCurrency").gameObject));
            // The currency bar's buttons for more diamonds (shown over the pop-ups that cost some) open the diamond mini shop.
            foreach (string more in new[] { "OwnedCurrency/ButtonMoreDiamonds", "OwnedCurrency/PlusButton" })
                canvas.transform.Find(more).GetComponent<Button>().onClick.AddListener(() =>
                    PopUpManager.Instance.ShowMiniShop("navigationbutton_shop", "vip_buyvippoints_body", "DiamondMiniShop", "OwnedCurrency"));
            return canvas;
        }

        /// <summary>
        /// The scene "Update": UpdateScript with its fields, and the canvas.
        /// </summary>
        public static void BuildUpdate()
        {
            GameObject canvas = Canvas(null);
            GameObject update = Builder.Root("UpdateScene");
            Builder.Children(update, "ProgressBarGameObject:ProgressBar,Image");
            UpdateScript script = Builder.Add<UpdateScript>(update, ("CanvasContext", canvas),
                ("PopupSlot", canvas.transform.Find("PopUpSlot").gameObject),
                ("NotificationSlot", canvas.transform.Find("NotificationSlot").gameObject));
            canvas.SetActive(true);
            update.SetActive(true);
            // The boot screen's background (the scene's value): loaded from the content, a placeholder when absent.
            script.BackgroundImageHandler.ImagePath = "Backgrounds/UpdateBackground.jpg";
            // The back key's handler: it keeps itself across scenes (DontDestroyOnLoad) and ignores the scene "Update".
            new GameObject("AndroidBackButtonHandler").AddComponent<AndroidBackButtonHandler>();
            // The device-transfer button: its click opens the transfer.
            Builder.Add<Button>(script.DeviceTransferButton).onClick.AddListener(script.OpenDeviceTransfer);
        }

        /// <summary>
        /// The scene "Game": the menus (MenuControllerScript), the canvas with the dungeon's HUD (InGameHudView on its
        /// dungeon view), the context switcher and the maze ("MazeRoot").
        /// </summary>
        public static void BuildGame()
        {
            GameObject mazeRoot = Builder.Root("MazeRoot");
            MazeScript maze = Builder.Add<MazeScript>(mazeRoot);
            GameObject canvas = Canvas(maze);
            GameObject menuView = canvas.transform.Find("menuView").gameObject;
            GameObject arenaRoot = canvas.transform.Find("ArenaRoot").gameObject;

            GameObject switcher = Builder.Root("ContextSwitcher");
            ContextSwitcherScript contexts = Builder.Add<ContextSwitcherScript>(switcher);
            contexts.MazeGameObjects.AddRange(new[] { mazeRoot, canvas.transform.Find("dungeonView").gameObject });
            contexts.MenuGameObjects.Add(menuView);
            contexts.ArenaGameObjects.Add(arenaRoot);

            // The menus' frame (MenuManager.BindToScene gets this object): the header, the footer, the slot of the
            // screens; the backgrounds beside it.
            Builder.Children(menuView, "BG/MainBG:Image", "BG/Vignette:Image", "BG/BGSlot");
            GameObject panel = Builder.Child(menuView, "MenuContentPanel");
            Builder.Children(panel, "MenuContentMask", "SubHeaderSlot",
                "FooterPanel/Bg", "FooterPanel/Bg/CommunicationTickerText:TickerText",
                "FooterPanel/InnButton/Text:Text", "FooterPanel/DungeonButton/Text:Text", "FooterPanel/MonstersButton/Text:Text",
                "FooterPanel/ShopButton/Text:Text", "FooterPanel/SummonButton/Text:Text", "FooterPanel/MiscButton/Text:Text",
                "FooterPanel:FooterPanelScript",
                "HeaderPanel/HeaderShadow", "HeaderPanel/HeaderBG/LeftInfos/PlayerName:Text", "HeaderPanel/HeaderBG/LeftInfos/ChangeName:Button",
                "HeaderPanel/HeaderBG/LeftInfos/XPBarBG/LevelLabel:Text", "HeaderPanel/HeaderBG/LeftInfos/XPBarBG/XPRatioText:Text",
                "HeaderPanel/HeaderBG/LeftInfos/XPBarBG/Gauge:ProgressBar", "HeaderPanel/HeaderBG/LeftInfos/EnergyRatioText:Text",
                "HeaderPanel/HeaderBG/LeftInfos/EnergyTimer:Text", "HeaderPanel/HeaderBG/LeftInfos/EnergyBarBG/Gauge:ProgressBar",
                "HeaderPanel/HeaderBG/RightInfos/GemsText:Text", "HeaderPanel/HeaderBG/RightInfos/GoldsText:Text",
                "HeaderPanel/HeaderBG/RightInfos/GoldKeysText:Text", "HeaderPanel/HeaderBG/RightInfos/RaidTicketsText:Text",
                "HeaderPanel/HeaderBG/RightInfos/ButtonMoreGold:Button", "HeaderPanel/HeaderBG/RightInfos/ButtonMoreDiamonds:Button",
                "HeaderPanel/HeaderBG/RightInfos/GoldPlus", "HeaderPanel/HeaderBG/RightInfos/DiamondsPlus",
                "HeaderPanel/HeaderBG/VIPButton/VIPLevel:Text,BestFitStaticFont", "HeaderPanel/HeaderBG/VIPButton/CallToAction",
                "HeaderPanel:HeaderScript");
            Builder.Add<MenuControllerScript>(panel, ("_canvas", canvas), ("_contextSwitcher", contexts),
                ("_popUpSlot", canvas.transform.Find("PopUpSlot").gameObject),
                ("_notificationSlot", canvas.transform.Find("NotificationSlot").gameObject));
            // The header's buttons bound in the scene (HeaderScript: the VIP pop-up, the name pop-up); the camera of the
            // UI effects (fireworks of VIPLevelUpPopup and LootFactory, found by name).
            HeaderScript header = panel.transform.Find("HeaderPanel").GetComponent<HeaderScript>();
            Builder.Add<Button>(header.transform.Find("HeaderBG/VIPButton").gameObject).onClick.AddListener(header.ClickOnVIPButton);
            header.transform.Find("HeaderBG/LeftInfos/ChangeName").GetComponent<Button>().onClick.AddListener(header.OpenChangeNamePopUp);
            // Its buttons for more gold and diamonds open the shop on that tab, by its deep link.
            header.transform.Find("HeaderBG/RightInfos/ButtonMoreGold").GetComponent<Button>().onClick.AddListener(() => DeepLinkManager.Instance.TravelTo("ShopMenu/GoldShop"));
            header.transform.Find("HeaderBG/RightInfos/ButtonMoreDiamonds").GetComponent<Button>().onClick.AddListener(() => DeepLinkManager.Instance.TravelTo("ShopMenu/DiamondShop"));
            new GameObject("UIFXCamera").AddComponent<Camera>();
            // The monster screens: the menus' frame under the name they find its background by
            // ("Canvas/MenuView/BG/MainBG"), the tutorial mask's panels hidden until a tutorial shows them (the box pages only
            // then), the camera of the fusion and evolution results (found by name).
            menuView.name = "MenuView";
            canvas.GetComponent<UIComponentManager>().TutorialMask.SetPanelsActive(false);
            new GameObject("3DOverlayCamera").AddComponent<Camera>();

            // The arena: its HUD (UIComponentManager.ArenaView), shown with the arena's context.
            canvas.GetComponent<UIComponentManager>().ArenaView = ArenaHud(arenaRoot);
            contexts.ArenaGameObjects.Add(canvas.GetComponent<UIComponentManager>().ArenaView.gameObject);

            foreach (GameObject root in new[] { mazeRoot, canvas, switcher }) root.SetActive(true);
        }

        /// <summary>
        /// The arena's HUD: three vignettes, gauges, wave crosses, portals and trackers a side (gauges: a sprite per
        /// element); the arena's camera, which ArenaCamera moves; the fury skill's banner.
        /// </summary>
        static ArenaHudScript ArenaHud(GameObject arenaRoot)
        {
            GameObject hud = Builder.Child(arenaRoot, "ArenaHud");
            GameObject camera = Builder.Child(hud, "PvPCamera", typeof(Camera));
            Builder.Children(hud, "SkillAnimation/AbilityCard/Title:Text", "SkillAnimation/AbilityCard/Desc:Text",
                "SkillAnimation/MonsterImage/MonsterImageSprite:Image");
            System.Collections.Generic.List<Sprite> sprites() { return new System.Collections.Generic.List<Sprite> { new Sprite(), new Sprite(), new Sprite(), new Sprite(), new Sprite() }; }
            T[] three<T>(string name, string[] parts, params (string, object)[] links) where T : Component
            {
                var all = new T[3];
                for (int i = 0; i < 3; i++)
                {
                    GameObject one = Builder.Child(hud, name + i);
                    Builder.Children(one, parts);
                    all[i] = typeof(T) == typeof(Transform) ? (T)(Component)one.transform : (T)Builder.Add(one, typeof(T), 0, links);
                }
                return all;
            }
            string[] gauge = { "HPBar:ProgressBar,Image", "HPSubBar:ProgressBar", "ATBBar:ProgressBar", "ATBBar/ATBBlink:Image",
                "ATBBar/ATBGlow:Image", "Image:Image", "IconGrid:IconGrid" };
            GameObject[] objects(string name) { return Array.ConvertAll(three<Transform>(name, new string[0]), t => t.gameObject); }
            ArenaHudScript script = Builder.Add<ArenaHudScript>(hud, ("PvPCamera", camera.GetComponent<Camera>()), ("ArenaCamera", Builder.Add<ArenaCamera>(camera)),
                ("Vignettes", three<PVPCombatVignette>("PlayerVignette", new string[0])),
                ("EnnemiesVignettes", three<PVPCombatVignette>("EnemyVignette", new string[0])),
                ("PlayersAtb", three<EnnemiATB>("PlayerAtb", gauge, ("BarSprites", sprites()), ("EnemyBarSprites", sprites()))),
                ("EnnemiesAtb", three<EnnemiATB>("EnemyAtb", gauge, ("BarSprites", sprites()), ("EnemyBarSprites", sprites()))),
                ("PlayerWavesCrosses", three<Image>("PlayerWaveCross", new string[0])), ("EnemyWavesCrosses", three<Image>("EnemyWaveCross", new string[0])),
                ("TeleportPortal", objects("Portal")), ("EnnemiesTrackers", objects("Tracker")));
            // Its buttons, bound in the scene.
            script.FastForwardButton.onClick.AddListener(script.OnFastForwardClick);
            script.ContinueButton.onClick.AddListener(script.ContinueBackToMenus);
            return script;
        }

        /// <summary>
        /// The end of the start path: in the scene "Game", the tutorial's first dungeon running, or the home menu shown.
        /// </summary>
        public static bool ReachedEndState() { return EndStateName() != null; }

        public static string EndStateName()
        {
            if (Application.loadedLevelName != "Game") return null;
            MazeScript maze = UIComponentManager.Instance != null ? UIComponentManager.Instance.MazeScript : null;
            if (maze != null && maze.IsRunning)
                return "dungeon " + MenuManager.Instance.CurMazeId + " running" + (PopUpManager.Instance.CurrentPopUp != null ? ", pop-up " + PopUpManager.Instance.CurrentPopUp.name + " shown" : "");
            MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
            PopUpGeneric popUp = PopUpManager.Instance.CurrentPopUp;
            // A pop-up that waits for the player over the menus (the daily news over EmptyContextMenu, before InnMenu).
            if (menu != null && popUp != null && popUp.IsReady && MenuManager.Instance.MenuSize > 0)
                return "menu " + menu.name + " shown, pop-up " + popUp.name + " waiting for the player";
            if (menu != null && menu.gameObject.activeInHierarchy && menu.name == MenuManager.HomeMenuName && MenuManager.Instance.MenuSize > 0)
                return "menu " + menu.name + " shown";
            return null;
        }
    }
}

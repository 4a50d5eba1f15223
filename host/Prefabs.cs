// The engine's part: the prefabs that the start path instantiates (Resources.Load paths), each a root with the
// component that the code expects (wired by Builder) and the named children that the code looks up.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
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
            // Dungeons, fights and loot (issue 12): the swipe hint, the pooled pickups (LootFactory), the chest's rays.
            Make("Tutorial/SwipeTuto", null);
            Make("PoppingText", typeof(PoppingTextScript), "Text:Text");
            Make("SpinningCoin", typeof(LootDrop), typeof(Rigidbody), "SpinningCoinVisual:Animator");
            Make("XPLoot", typeof(LootDrop), typeof(Rigidbody), "XPLootVisual:Animator");
            Make("HPLoot", typeof(LootDrop), typeof(Rigidbody), "HPLootVisual:Animator");
            Make("TorchLoot", typeof(LootDrop), typeof(Rigidbody), "SpinningFlameVisual:Animator");
            Make("SpecialItemLoot", typeof(SpecialItemLootScript), typeof(Rigidbody));
            Make("QuestItemLoot", typeof(SpecialItemLootScript), typeof(Rigidbody));
            foreach (string box in new[] { "MysteryBox", "RareMysteryBox", "AwesomeMysteryBox" })
                Make(box, typeof(LootDrop), typeof(Rigidbody), "Cube");
            Make("ChestRays", null);
            Make("FXPrefabs/Firework2", null);
            // Menus, shop, VIP, challenges and quests, news, settings (issue 16).
            Make("ScreenPrefabs/VerticalList", typeof(VerticalListScript), typeof(GridLayoutGroup));
            Make("ScreenPrefabs/MiscMenu", typeof(MiscMenuScript));
            Make("ScreenPrefabs/MiscMenuItem", null, "BGImage:Image", "Text:Text", typeof(Button));
            Make("ScreenPrefabs/CreditsMenu", typeof(CreditsMenu));
            Make("PopUpPrefabs/QuestionPopUp", typeof(QuestionPopUp));
            Make("ScreenPrefabs/ShopMenu", typeof(ShopMenuScript), "ShopSlot/BackButton:Button",
                "ButtonZone/DiamondsButton:Button", "ButtonZone/ItemsButton:Button", "ButtonZone/CoinsButton:Button");
            Make("ScreenPrefabs/ShopMenuSubHeader", null, "Coin/Text:Text", "Gem/Text:Text");
            Make("BackgroundPrefabs/ShopBG", null);
            Make("ScreenPrefabs/ShopWidget", typeof(ShopWidget), "content", "itemTemplate:Button,OfferDisplay", "itemTemplate/Price:Text",
                "itemTemplate/Tag/Text:Text", "itemTemplate/Annotation:Text");
            Make("PopUpPrefabs/MiniShopPopUp", typeof(MiniShopPopUp));
            Make("PopUpPrefabs/RetryPurchaseValidationPopup", typeof(RetryPurchaseValidationPopup));
            // PvP (issue 14): the home screen with its leaderboard rows, ...
            Make("ScreenPrefabs/PvPMenu", typeof(PvPHomeMenu), "RankedPlayerItem:RankedPlayerMenuItem", "RankedPlayerEmptyItem");
        }

        /// <summary>
        /// Registers a prefab: a root with the component of the given type (wired), after its parts: named children
        /// (strings: "path" or "path:TypeA,TypeB", see Builder.Children) and extra components of the root (Types).
        /// </summary>
        public static GameObject Make(string path, Type type, params object[] children)
        {
            GameObject root = Engine.CreatePrefab(path);
            root.AddComponent<RectTransform>();
            foreach (object child in children)
            {
                if (child is string spec && spec.Length > 0) Builder.Children(root, spec);
                else if (child is Type extra) Builder.Add(root, extra, 0);
            }
            if (type != null) Builder.Add(root, type, 0);
            return root;
        }
    }
}

/*
 * Runs the sell screen, where the player moves monsters from a paged inventory box into a
 * five-slot sell grid, watches the running sell total and gold, and sells them for coins. Clicks
 * on either grid go to the two click handlers, which add or remove sell-grid cards and then call
 * UpdateDisplay to recompute the total and re-tick inventory cards. Once the tutorial is complete,
 * a sale first passes confirmation popups for rare and evolution-material monsters. It then
 * credits coins, removes the monsters from the player's inventory and plays one explosion per sold
 * card. Input stays disabled until the last explosion's callback rebuilds both grids.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using DG.Tweening;

/// <summary>
/// The serialized zones are laid out vertically in Start, while the sell grid and inventory box are
/// created at runtime.
/// </summary>
public class SellMenuScript : MenuMonoBehaviour {
    [SerializeField] private RectTransform _TitleZone;
    [SerializeField] private RectTransform _SellTotalZone;
    [SerializeField] private RectTransform _SellingPanelZone;
    [SerializeField] private RectTransform _MonsterBoxZone;
    [SerializeField] private RectTransform _FooterZone;

    [SerializeField] private Button _sellButton;
    [SerializeField] private Button _backButton;

    [SerializeField] private Text _sellAmount;
    [SerializeField] private Text _goldAmount;

    /// <summary>
    /// Both are created together by ResolveComponents, so a null _sellGrid means neither exists
    /// yet.
    /// </summary>
    private MonsterGrid _sellGrid;
    private MonsterBox _inventoryBox;

    /// <summary>
    /// Set when the player confirms a rare or evolution-material warning, so the next
    /// CheckBeforeSell pass skips that check; both are cleared on cancel and at the start of every
    /// sale.
    /// </summary>
    private bool _forceRareSell;
    private bool _forceEvoMaterialSell;

    /// <summary>
    /// Displayed gold and sell total, which trail the real values while a DOTween counter runs
    /// through GoldValue and SellValue.
    /// </summary>
    private long _gold;
    private int _sellValue;

    /// <summary>
    /// Effects created for the current sale; the list's count gives each effect its rank, which
    /// sets its delay and decides which one gets the final callback.
    /// </summary>
    private List<ExplodingCardEffect> explosionList = new List<ExplodingCardEffect>();

    // Use this for initialization
    void Start() {
        // Components must exist before the event wiring below; Initialize calls ResolveComponents
        // again, which the null check makes harmless.
        ResolveComponents();

        _backButton.onClick.AddListener(GoBackAction);
        _sellButton.onClick.AddListener(SellMonsters);
        _sellGrid.CardClickedOnGrid += HandleCardClickedOnSellGrid;
        _inventoryBox.Grid.CardClickedOnGrid += HandleCardClickedOnInventory;
        _inventoryBox.PageChanged += HandlePageChanged;

        _forceRareSell = false;
        _forceEvoMaterialSell = false;

        //##### Height
        float sellTotalHeight = _SellTotalZone.rect.height;
        float sellingPanelHeight = _SellingPanelZone.rect.height;
        float titleHeight = _TitleZone.rect.height;
        float sellHeight = ((RectTransform)_sellButton.transform).rect.height;
        // Space left for the inventory box is the content height in unscaled units minus the other
        // zones and the sell button; e.g. 1000 with a title of 100, total 80, button 60 and panel
        // 200 leaves 560, passed as 590 after the +30.
        float monsterBoxSpace = ContentHeight / MenuManager.ReScaleFactor - titleHeight - sellTotalHeight
                                        -sellHeight - sellingPanelHeight;
        _inventoryBox.InitializeAndFitIn(monsterBoxSpace + 30, 5, true);
        // The zone takes the box's fitted size so the vertical layout below spaces the three zones
        // by their real heights.
        _MonsterBoxZone.sizeDelta = ((RectTransform)_inventoryBox.transform).sizeDelta;
        Utils.AutoVerticalLayout(ContentHeight / MenuManager.ReScaleFactor, titleHeight, _FooterZone.rect.height, new[] { _SellTotalZone, _SellingPanelZone, _MonsterBoxZone }, 5f);

        Initialize();
        updateReadystate(true);
        TutorialManager.Instance.ShowFirstTimeTutorial("SellMenu");
    }

    /// <summary>
    /// A new page shows different inventory cards, so their ticks and glows must be recomputed.
    /// </summary>
    void HandlePageChanged(object sender, EventArgs e) {
        UpdateTicks();
    }

    /// <summary>
    /// Loads the player's inventory into the box, empties the sell grid and refreshes totals;
    /// passing false keeps the current page, as after a sale.
    /// </summary>
    void Initialize(bool setMonsterBoxFirstPage = true) {
        ResolveComponents();
        _inventoryBox.UpdateCardList(ProgressionManager.Instance.PlayerData.MonstersInventory, ProgressionManager.Instance.PlayerData.FavoriteSorting, false, true, false, false, true, setMonsterBoxFirstPage);
        _sellGrid.SetFromList(null);
        UpdateDisplay();
    }

    public override void GoBackAction() {
        base.GoBackAction();
    }

    void ResolveComponents() {
        if (_sellGrid == null) {
            Transform gridSlot = _SellingPanelZone.FindChild("GridSlot");
            _sellGrid = Utils.InstantiatePrefab("MonsterGrid", gridSlot, new Vector3(0.0f, 0.0f, 0.0f)).GetComponent<MonsterGrid>();
            _sellGrid.InitializeGrid(1, 5);
            _sellGrid.transform.localScale = new Vector3(0.9f, 0.9f, 1.0f);

            _inventoryBox = Utils.InstantiatePrefab("MonsterBox", _MonsterBoxZone, new Vector3(0.0f, 0.0f, 0.0f)).GetComponent<MonsterBox>();
        }
    }

    //----------------
    void HandleCardClickedOnSellGrid(MenuMonsterCardScript senderCard, MonsterGrid gridSource ) {
        // Removes a card from the sell grid: a ghost card flies back to the matching inventory
        // card, the slot is cleared, and UpdateDisplay lowers the total and unticks that inventory
        // card.
        int index = _sellGrid.IndexOf(senderCard.PlayerMonster);

        GhostMonsterCard.ShowGhostMonsterCard(senderCard, _inventoryBox.Grid.GetCard(senderCard.PlayerMonster), false);
        _sellGrid.SetCard(index, null);
        UpdateDisplay();
    }

    //----------------
    void HandleCardClickedOnInventory(MenuMonsterCardScript senderCard, MonsterGrid gridSource) {
        // A ticked inventory card is already in the sell grid, so clicking it again removes it
        // through the sell-grid handler.
        if (senderCard.Ticked) {
            HandleCardClickedOnSellGrid(_sellGrid.GetCard(senderCard.PlayerMonster), _sellGrid);
            return;
        }
        // Uses the first empty slot. The team and PvP checks only run when a slot is free; with
        // all five slots filled the loop falls through to the full popup.
        for (int i = 0; i < _sellGrid.Length; ++i) {
            if (_sellGrid.GetCard(i) == null) {
                switch (senderCard.InTeam) {
                case MonsterFusability.InTeam:
                    PopUpManager.Instance.ShowMessage("evomenu_inteampopup_title", "evomenu_inteampopup_body", "ok_button");
                    return;
                case MonsterFusability.InPvp:
                    PopUpManager.Instance.ShowMessage("evomenu_inpvppopup_title", "evomenu_inpvppopup_body", "ok_button");
                    return;
                }
                MenuMonsterCardScript card = MenuMonsterCardScript.Instantiate(senderCard.PlayerMonster, false, null, true, false);
                _sellGrid.SetCard(i, card);
                // The ghost card animates from the inventory card to the new sell-grid card.
                GhostMonsterCard.ShowGhostMonsterCard(senderCard, card, true);
                UpdateDisplay();
                return;
            }
        }

        PopUpManager.Instance.ShowMessage("fusionmenu_fuel_full_title", "fusionmenu_fuel_full_body", "ok_button");
    }

    //----------------
    void UpdateDisplay(bool anim = false) {
        // With anim, both totals count toward their targets over one second through the
        // properties; otherwise the fields and texts are set at once. Ticks are updated either
        // way.
        if (anim) {
            DOTween.To(() => SellValue, val => SellValue = val, GetTotalSellAmount(), 1.0f).SetEase(Ease.Linear);
            DOTween.To(() => GoldValue, val => GoldValue = val, (long)ProgressionManager.Instance.PlayerProgression.Coins, 1.0f).SetEase(Ease.Linear);
        }else {
            _sellValue = GetTotalSellAmount();
            _sellAmount.text = _sellValue.ToString();
            BestFitStaticFont.UpdateFontSize(_sellAmount);

            _gold = (long)ProgressionManager.Instance.PlayerProgression.Coins;
            _goldAmount.text =  _gold.ToString();
            BestFitStaticFont.UpdateFontSize(_goldAmount);
        }

        UpdateTicks();
    }

    //----------------
    public long GoldValue {
        get {
            return _gold;
        }
        set {
            if (_gold != value) {
                _gold = value;
                _goldAmount.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_goldAmount);
            }
        }
    }

    //----------------
    public int SellValue {
        get {
            return _sellValue;
        }
        set {
            // Same change check as GoldValue, used as the tween target for the sell total.
            if (_sellValue != value) {
                _sellValue = value;
                _sellAmount.text = value.ToString();
                BestFitStaticFont.UpdateFontSize(_sellAmount);
            }
        }
    }

    //----------------
    int GetTotalSellAmount() {
        // Sums SellPrice over the filled sell-grid slots; e.g. cards worth 100 and 250 give 350,
        // and an empty grid gives 0.
        int value = 0;
        MenuMonsterCardScript card;

        for (int i = 0; i < _sellGrid.Length; ++i) {
            card = _sellGrid.GetCard(i);
            if (card != null) {
                value += card.PlayerMonster.SellPrice;
            }
        }

        return value;
    }


    //----------------
    void UpdateTicks() {
        // For each inventory slot, ticks the card according to whether its monster is in the sell
        // grid, then glows the slot when it holds an unticked SellMaterial monster; empty slots
        // lose their glow. The flag is reset per slot so one glow cannot carry into the next.
        bool hasSellMaterialNotSelected = false;
        for (int i = 0; i < _inventoryBox.Grid.Length; ++i)
        {
            hasSellMaterialNotSelected = false;
            MenuMonsterCardScript card = _inventoryBox.Grid.GetCard(i);
            DropSlot slot = _inventoryBox.Grid.GetSlot(i);
            if (card != null)
            {
                card.SetTicked(false, _sellGrid.Contains(card.PlayerMonster));
                if (slot.Card != null)
                {
                    if (slot.Card.Monsterdef.Type == MonsterType.SellMaterial && !slot.Card.Ticked)
                    {
                        hasSellMaterialNotSelected = true;
                    }
                }
            }
            if (hasSellMaterialNotSelected)
            {
                slot.EnableGlow();
            }
            else
            {
                slot.DisableGlow();
            }
        }
    }

 
    /// <summary>
    /// Handler for the sell button. An empty grid only shows a popup; before the tutorial is
    /// complete the warnings are skipped and the sale runs at once.
    /// </summary>
    void SellMonsters() {
        if (_sellGrid.NbCard == 0) {
            PopUpManager.Instance.ShowMessage("sellmenu_nomonster_title", "sellmenu_nomonster_body", "ok_button");
            return;
        }

        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete)) {
            // NOW PLAYING FOR REAL
            CheckBeforeSell();
        }else {
            // NOOB AT THE GAME
            DoSellMonsters();
        }
    }

    /// <summary>
    /// Each check either passes or opens a question popup and returns false; OK sets that check's
    /// force flag and calls back here. E.g. a grid with a rare monster and an evolution material
    /// shows the rare popup, then after OK the evolution popup, then after a second OK sells.
    /// </summary>
    void CheckBeforeSell() {
        if (_forceRareSell || CheckForRareSell()) {
            if (_forceEvoMaterialSell || CheckForEvoMaterialSell()) {
                DoSellMonsters();
            }
        }
    }

    /// <summary>
    /// Cancel callback for both popups; the default sender lets DoSellMonsters call it with no
    /// argument.
    /// </summary>
    void ResetForceVariables(object sender = null) {
        _forceRareSell = false;
        _forceEvoMaterialSell = false;
    }

    void ForceRareSell(object sender) {
        _forceRareSell = true;
        CheckBeforeSell();
    }

    /// <summary>
    /// Scans the five slots the grid was built with; a monster of rare rarity or above triggers the
    /// warning unless it is of the SellMaterial type, and the scan stops at the first hit.
    /// </summary>
    bool CheckForRareSell() {
        for (int i = 0; i < 5; i++) {
            MenuMonsterCardScript card = _sellGrid.GetCard(i);
            if (card != null) {
                if (card.Monsterdef.Rarity >= MonsterRarity.rare) {
                
                    if (card.Monsterdef.Type != MonsterType.SellMaterial) {
                        PopUpManager.Instance.ShowQuestionPopUp("sellmenu_rarewarning_title", "sellmenu_rarewarning_body", "ok_button", "cancel_button", ForceRareSell, ResetForceVariables);
                        return false;
                    }

                }
            }
        }

        return true;
    }

    void ForceEvoMaterialSell(object sender) {
        _forceEvoMaterialSell = true;
        CheckBeforeSell();
    }

    /// <summary>
    /// Warns on the first EvoMaterial monster in the grid, whatever its rarity.
    /// </summary>
    bool CheckForEvoMaterialSell() {
        for (int i = 0; i < 5; i++) {
            MenuMonsterCardScript card = _sellGrid.GetCard(i);
            if (card != null) {

                if (card.Monsterdef.Type == MonsterType.EvoMaterial) {
                    PopUpManager.Instance.ShowQuestionPopUp("sellmenu_evomaterialwarning_title", "sellmenu_evomaterialwarning_body", "ok_button", "cancel_button", ForceEvoMaterialSell, ResetForceVariables);
                    return false;
                }

            }
        }

        return true;
    }

    //----------------
    void DoSellMonsters() {
        // Flags are cleared first so the next sale asks again.
        ResetForceVariables();

        SoundManager.instance.PlaySound("Sound/SoundFX/sell_item");

        // Coins are credited from the grid total before any card leaves the grid; in this method
        // nothing clears the grid, since only the explosion callbacks do, so the total and NbCard
        // still count every sold card.
        ProgressionManager.Instance.AddCoins(GetTotalSellAmount());
        MenuManager.Instance.RefreshHeader();

        // Cleared so CreateExplosion ranks this sale's cards from one.
        explosionList.Clear();

        int sellMaterialCount = 0, nbCardSold = 0;

        // Remove client-side monsters, start animation
        for (int i = 0; i < 5; i++) {
            MenuMonsterCardScript card = _sellGrid.GetCard(i);
            if (card != null) {

                ++nbCardSold;
                if (card.PlayerMonster.Definition.Type == MonsterType.SellMaterial)
                {
                    ++sellMaterialCount;
                }

                // Tracking
                AnalyticsManager.Instance.TrackDesign("SoldMonster", (float)card.PlayerMonster.Power, new string[] { "id", card.PlayerMonster.MonsterId });

                // The monster leaves the player data now, while its sell-grid card stays until its
                // explosion clears the slot.
                ProgressionManager.Instance.PlayerData.MonstersInventory.Remove(card.PlayerMonster);

                CreateExplosion(i);

                if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
                {
                    ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("SellMonster_" + card.PlayerMonster.MonsterId, 1, false, true);
                }
            }
        }

        // SellValue still holds the full total here, because UpdateDisplay set it and the counter
        // tweens start only below.
        AnalyticsManager.Instance.TrackResource(TransactionType.Credit, "Gold", SellValue, "SellMonsters", "MonstersX" + nbCardSold);

        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("SellMonster", nbCardSold, false, false);
            if (sellMaterialCount > 0)
            {
                ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("SellMonsterBee", sellMaterialCount, false, false);
            }
        }

        // Animate counters
        DOTween.To(() => SellValue, val => SellValue = val, 0, _sellGrid.NbCard * 0.2f).SetEase(Ease.Linear);
        // Both counters run for 0.2 s per sold card, e.g. 0.6 s for three, taking the sell total
        // down to 0 and the gold up to the new coin balance.
        DOTween.To(() => GoldValue, val => GoldValue = val, (long)ProgressionManager.Instance.PlayerProgression.Coins, _sellGrid.NbCard * 0.2f).SetEase(Ease.Linear);

        // Save progression to disk
        ProgressionManager.Instance.SaveProgressionToDisk(false);

        // Disable sell button and inventory selection
        Utils.SetInputEventsEnables(gameObject, false);
    }

    /// <summary>
    /// Places a pooled explosion effect over the sell-grid slot at index and starts it after a
    /// delay; its first callback clears that slot.
    /// </summary>
    void CreateExplosion(int index) {
        DropSlot dropSlot = _sellGrid.GetSlot(index).GetComponent<DropSlot>();

        ExplodingCardEffect explodingCardEffect = PoolManager.Instance.Instantiate("ExplodingCardEffect").GetComponent<ExplodingCardEffect>();
        Utils.KeepSizeButChangeParent(explodingCardEffect.transform, _sellGrid.transform, dropSlot.transform.localPosition);

        explosionList.Add(explodingCardEffect);
        // Delay is (cards - rank among the sold cards) / 10, e.g. with three cards the first waits
        // 0.3 s and the third 0.1 s, so later cards burst first. Each burst clears its own slot.
        float delay = (_sellGrid.NbCard - explosionList.Count + 1) / 10.0f;
        // The effect created when the list reaches NbCard, the one for the last sold card, gets
        // the final handler; this needs NbCard to stay unchanged while DoSellMonsters loops.
        if (explosionList.Count == _sellGrid.NbCard) {
            explodingCardEffect.Explode(delay, (sender, e) => MakeCardDisappear(index), OnExplosionCompleteFinal);
        }else {
            explodingCardEffect.Explode(delay, (sender, e) => MakeCardDisappear(index), OnExplosionComplete);
        }

        return;
    }

    /// <summary>
    /// Destroys the effect's object once its animation completes.
    /// </summary>
    void OnExplosionComplete(object sender, EventArgs e) {
        ExplodingCardEffect explodingCardEffect = (ExplodingCardEffect)sender;
        Destroy(explodingCardEffect.gameObject);
    }

    /// <summary>
    /// After the last effect, reloads the inventory on its current page, which also empties the
    /// sell grid and resets the totals, then restores the input disabled at the end of
    /// DoSellMonsters.
    /// </summary>
    void OnExplosionCompleteFinal(object sender, EventArgs e) {
        OnExplosionComplete(sender, e);

        Initialize(setMonsterBoxFirstPage: false);

        // Re-enable sell button and inventory selection
        Utils.SetInputEventsEnables(gameObject, true);
    }

    void MakeCardDisappear(int index) {
        _sellGrid.SetCard(index, null);
    }

    /// <summary>
    /// This menu shows neither the shared header nor the footer.
    /// </summary>
    public override bool NeedHeader { get { return false; } }
    public override bool NeedFooter { get { return false; } }
}//Class

/*
 * Builds and runs the bottom navigation bar. Start wires six buttons to menu switches and attaches
 * numbered badges to five of them, subscribing each badge to its source manager's update event;
 * OnDestroy removes those same subscriptions. Update polls MenuManager's current menu and, only
 * when it changes, hides the badge belonging to the screen being shown. UpdateRaisedButton tweens
 * the button of the named menu up and the rest down, while EnableFooterButton gates input per
 * button. The dungeon button resumes the last dungeon, campaign or campaign list, depending on
 * which is still valid.
 */
#region using

using UnityEngine;
using UnityEngine.UI;

using DG.Tweening;

#endregion

public class FooterPanelScript : MonoBehaviour {

    #region publicMembers
    [SerializeField]
    public Button InnButton;
    [SerializeField]
    public Button DungeonButton;
    [SerializeField]
    public Button MonstersButton;
    [SerializeField]
    public Button ShopButton;
    [SerializeField]
    public Button SummonButton;
    [SerializeField]
    public Button MiscButton;

    #endregion

    #region privateMembers

    private NumberedNotificationWidget _innMenuWidget = null;
    private NumberedNotificationWidget _dungeonMenuWidget = null;
    private NumberedNotificationWidget _monsterMenuWidget = null;
    private NumberedNotificationWidget _shopMenuWidget = null;
    private NumberedNotificationWidget _summonMenuWidget = null;

    [SerializeField]
    private LocalizedTextField _CommunicationText;
    private Sequence _tweenSeq;

    private MenuMonoBehaviour lastMMB;

    #endregion

    /// <summary>
    /// Picks the deepest still-valid destination. It goes to the dungeon if it belongs to the
    /// current campaign, else to the campaign, else to the campaign list. Event mode and chapter
    /// mode check membership differently, and they pass different flags to GotoDungeon.
    /// </summary>
    private void GotoLastVisitedDungeon()
    {
        ChapterDefinition currentChapter = CampaignsDefinitionManager.Instance.CurrentChapter;
        CampaignDefinition currentCampaign = CampaignsDefinitionManager.Instance.CurrentCampaign;
        DungeonDefinition currentDungeon = CampaignsDefinitionManager.Instance.CurrentDungeon;
        if (CampaignsDefinitionManager.Instance.CurrentCampaignMenuModeIsEvent)
        {
            if (currentCampaign != null && currentCampaign is EventDefinition)
            {
                EventProgression progression = ProgressionManager.Instance.PlayerData.GetEventProgression(currentCampaign.Id, false);
                // A missing progression or an event whose time is over leaves this block and
                // reaches the campaign-list fallback at the end.
                if (progression != null && !progression.IsTimeOver(currentCampaign as EventDefinition))
                {
                    // The Contains check keeps a dungeon remembered from another campaign from
                    // being opened under this one.
                    if (currentDungeon != null && currentCampaign.Dungeons.Contains(currentDungeon))
                    {
                        DeepLinkManager.Instance.GotoDungeon(currentDungeon, true);
                        return;
                    }
                    DeepLinkManager.Instance.GotoCampaign(currentCampaign);
                    return;
                }
            }
        }
        else 
        {
            if (currentChapter != null)
            {
                if (currentCampaign != null && currentChapter.Campaigns.Contains(currentCampaign))
                {
                    if (currentDungeon != null && currentCampaign.Dungeons.Contains(currentDungeon))
                    {
                        DeepLinkManager.Instance.GotoDungeon(currentDungeon, false);
                        return;
                    }
                    DeepLinkManager.Instance.GotoCampaign(currentCampaign);
                    return;
                }
                else
                {
                    // The remembered campaign is not part of the current chapter, so only the list
                    // is shown.
                    MenuManager.Instance.GotoMenu("CampaignMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
                    return;
                }
            }
        }
        // Reached in event mode when the campaign is not a live event, and in chapter mode when no
        // chapter is current.
        MenuManager.Instance.GotoMenu("CampaignMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP);
    }

    private void Start()
    {
        //Init Footer
        InnButton.onClick.AddListener(() => { MenuManager.Instance.GotoMenu(MenuManager.HomeMenuName, MenuManager.EMenuAnimation.OLDLEFTNEWUP); } );
        // Each badge gets its count source, a local offset of (42, 58) and the button as parent,
        // so it sits on that button's corner.
        _innMenuWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.PlayerData.InnMenuNotificationNumber, new Vector2(42f, 58f), InnButton.transform);
        // The subscription keeps the badge in step with inbox changes. It must be removed in
        // OnDestroy or the manager would keep calling a destroyed widget.
        InboxManager.Instance.OnInboxUpdated += _innMenuWidget.OnSourceUpdate;
        DungeonButton.onClick.AddListener(() => { GotoLastVisitedDungeon();  });
        _dungeonMenuWidget = NumberedNotificationWidget.Instantiate(CampaignsDefinitionManager.Instance.GetNewCampaignsNumberInfo, new Vector2(42f, 58f), DungeonButton.transform);
        CampaignsDefinitionManager.Instance.OnCampaignsUpdated += _dungeonMenuWidget.OnSourceUpdate;
        MonstersButton.onClick.AddListener(() => { MenuManager.Instance.GotoMenu("MonsterMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP); } );
        _monsterMenuWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.GetIfMonsterInventoryNearlyFull, new Vector2(42f, 58f), MonstersButton.transform);
        ProgressionManager.Instance.OnBoxUpdated += _monsterMenuWidget.OnSourceUpdate;
        ShopButton.onClick.AddListener(() => { MenuManager.Instance.GotoMenu("ShopMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP); } );
        _shopMenuWidget = NumberedNotificationWidget.Instantiate(OfferManager.Instance.GetNewOffersPromotions, new Vector2(42f, 58f), ShopButton.transform);
        OfferManager.Instance.OnOffersUpdate += _shopMenuWidget.OnSourceUpdate;
        // SummonContext is set before navigating so the summon menu reads "Main" when it opens
        // from the footer.
        SummonButton.onClick.AddListener(() => { SummonMenuScript.SummonContext = "Main"; MenuManager.Instance.GotoMenu("SummonMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP); } );
        _summonMenuWidget = NumberedNotificationWidget.Instantiate(GachaManager.Instance.GetNewGachaOffers, new Vector2(42f, 58f), SummonButton.transform);
        GachaManager.Instance.OnGachaOffersUpdate += _summonMenuWidget.OnSourceUpdate;
        // The misc button gets no badge, which is why only five widgets are created and
        // unsubscribed.
        MiscButton.onClick.AddListener(() => { MenuManager.Instance.GotoMenu("MiscMenu", MenuManager.EMenuAnimation.OLDLEFTNEWUP); } );

        // Labels are localized once here, after the listeners are set.
        SetButtonText(InnButton, "navigationbutton_inn");
        SetButtonText(DungeonButton, "navigationbutton_dungeon");
        SetButtonText(MonstersButton, "navigationbutton_team");
        SetButtonText(ShopButton, "navigationbutton_shop");
        SetButtonText(SummonButton, "navigationbutton_summon");
        SetButtonText(MiscButton, "navigationbutton_misc");
    }

    private void SetButtonText(Button innButton, string btnText)
    {
        // Uses the first Text found under the button, so a label must exist among its children.
        Text buttonTextComponent = innButton.GetComponentInChildren<Text>();
        buttonTextComponent.text = LocalizationManager.Instance.Localize(btnText);
    }


    /// <summary>
    /// Rebuilds one DOTween sequence that moves all six buttons at once. For example, "ShopMenu"
    /// sends Shop to local y 99 and the other five to 87 over 0.15 s. A name matching none of the
    /// six lowers every button.
    /// </summary>
    public void UpdateRaisedButton(string menuName)
    {
        if (_tweenSeq != null)
        {
            // Killing without completing stops the old moves where they are, so rapid menu changes
            // start the new tweens from the current positions instead of snapping.
            _tweenSeq.Kill(false);
        }
        _tweenSeq = DOTween.Sequence();

        // Animate Footer Buttons

        float raisedPos = 99f;
        float loweredPos = 87f;
        float animationSpeed = 0.15f;

        // Every tween is inserted at time 0, so they play in parallel rather than one after
        // another.
        _tweenSeq.Insert(0f, InnButton.transform.DOLocalMoveY(menuName == "InnMenu" ? raisedPos : loweredPos, animationSpeed));
        _tweenSeq.Insert(0f, DungeonButton.transform.DOLocalMoveY(menuName == "CampaignMenu" ? raisedPos : loweredPos, animationSpeed));
        _tweenSeq.Insert(0f, MonstersButton.transform.DOLocalMoveY(menuName == "MonsterMenu" ? raisedPos : loweredPos, animationSpeed));
        _tweenSeq.Insert(0f, ShopButton.transform.DOLocalMoveY(menuName == "ShopMenu" ? raisedPos : loweredPos, animationSpeed));
        _tweenSeq.Insert(0f, SummonButton.transform.DOLocalMoveY(menuName == "SummonMenu" ? raisedPos : loweredPos, animationSpeed));
        _tweenSeq.Insert(0f, MiscButton.transform.DOLocalMoveY(menuName == "MiscMenu" ? raisedPos : loweredPos, animationSpeed));
        _tweenSeq.Play();
    }


    /// <summary>
    /// Defaults are all true, so a call with no arguments re-enables every button. Named arguments
    /// can disable just one.
    /// </summary>
    public void EnableFooterButton(bool inn = true, bool dungeon = true, bool monsters = true, bool shop = true, bool summon = true, bool misc = true)
    {
        InnButton.interactable = inn;
        DungeonButton.interactable = dungeon;
        MonstersButton.interactable = monsters;
        ShopButton.interactable = shop;
        SummonButton.interactable = summon;
        MiscButton.interactable = misc;

        // Besides interactable, the Button component itself is toggled, so a disabled button
        // neither responds nor shows its normal state transitions.
        InnButton.enabled = inn;
        DungeonButton.enabled = dungeon;
        MonstersButton.enabled = monsters;
        ShopButton.enabled = shop;
        SummonButton.enabled = summon;
        MiscButton.enabled = misc;
    }

    private void OnDestroy()
    {
        // Widgets are still null if Start never ran. The Instance checks skip unsubscribing when a
        // manager singleton is already gone.
        if (_innMenuWidget != null && InboxManager.Instance != null)
        {
            InboxManager.Instance.OnInboxUpdated -= _innMenuWidget.OnSourceUpdate;
        }

        if (_dungeonMenuWidget != null && CampaignsDefinitionManager.Instance != null)
        {
            CampaignsDefinitionManager.Instance.OnCampaignsUpdated -= _dungeonMenuWidget.OnSourceUpdate;
        }

        if (_monsterMenuWidget != null && ProgressionManager.Instance != null)
        {
            ProgressionManager.Instance.OnBoxUpdated -= _monsterMenuWidget.OnSourceUpdate;
        }

        if (_shopMenuWidget != null && OfferManager.Instance != null)
        {
            OfferManager.Instance.OnOffersUpdate -= _shopMenuWidget.OnSourceUpdate;
        }

        if (_summonMenuWidget != null && GachaManager.Instance != null)
        {
            GachaManager.Instance.OnGachaOffersUpdate -= _summonMenuWidget.OnSourceUpdate;
        }
    }

    /** Message publique afficher dans la barre de com du bas */
    public string CommunicationText
    {
        get { return _CommunicationText.text; }
        // Writes go to LocalizedText and are dropped when no field is assigned. Reads return the
        // displayed text.
        set
        {
            if (_CommunicationText != null)
            {
                _CommunicationText.LocalizedText = value;
            }
        }
    }

    void Update()
    {
        MenuMonoBehaviour menu = MenuManager.Instance.CurrentMenu;
        // Unity's overloaded equality treats a destroyed menu as null. While no menu is current,
        // lastMMB stays null and this block reruns every frame.
        if (lastMMB == null || lastMMB != menu)
        {
            lastMMB = menu;
            // Handle Inn widget
            _innMenuWidget.gameObject.SetActive(!(menu is InnMenuScript || menu is InboxMenuScript));
            // Only the inn badge is recounted on a menu change; the other four rely on their
            // subscribed events.
            _innMenuWidget.UpdateWidget();
            // Handle Dungeon widget
            _dungeonMenuWidget.gameObject.SetActive(!(menu is CampaignMenuScript || menu is CampaignDetailMenuScript));
            // Handle Monster widget
            _monsterMenuWidget.gameObject.SetActive(!(menu is MonsterMenuScript));
            // Handle Shop widget
            _shopMenuWidget.gameObject.SetActive(!(menu is ShopMenuScript));
            // Handle Summon widget
            _summonMenuWidget.gameObject.SetActive(!(menu is SummonMenuScript));
        }
    }

    public void RefreshCounters()
    {
        // Recounts only the inn badge, as Update does.
        _innMenuWidget.UpdateWidget();
    }
}

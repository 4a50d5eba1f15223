/*
 * Shows a hub of five buttons that each push a monster submenu, with the fusion, evolution and
 * sell buttons locked until the tutorial is complete. Start wires the buttons and applies the
 * locks, and ReInit and OnDisplayed apply them again whenever the menu returns to the top of the
 * stack. Once the tutorial is complete, notification widgets on the fusion and sell buttons
 * subscribe to the progression box-update event, and OnDestroy removes those subscriptions.
 * OnDisplayed also hands control to the tutorial when its current step expects this menu.
 */
using UnityEngine;

/// <summary>
/// Controls the behaviour of the Monster Submenu in the Main Menu
/// It will control all events occuring under this submenu.
/// </summary>
public class MonsterMenuScript : MenuMonoBehaviour
{
    [SerializeField]
    private UnityEngine.UI.Button _TeamButton;
    [SerializeField]
    private UnityEngine.UI.Button _FusionButton;
    [SerializeField]
    private UnityEngine.UI.Button _EvolutionButton;
    [SerializeField]
    private UnityEngine.UI.Button _SellButton;
    [SerializeField]
    private UnityEngine.UI.Button _BestiaryButton;

    /// <summary>
    /// Both stay null until ConfigureNotifWidget runs, and ReInit treats a null fusion widget as
    /// meaning the widgets have not been made yet.
    /// </summary>
    NumberedNotificationWidget _fusionMenuWidget;
    NumberedNotificationWidget _sellMenuWidget;


    // Use this for initialization
    void Start()
    {
        FriendManager.Instance.SelectedAlly = null;
        _TeamButton.onClick.AddListener(() => { OnMenuButtonClick("TeamMenu"); });
        _FusionButton.onClick.AddListener(() => { OnMenuButtonClick("XpFuseMenu"); });
        _EvolutionButton.onClick.AddListener(() => { OnMenuButtonClick("EvoMenu"); });
        _SellButton.onClick.AddListener(() => { OnMenuButtonClick("SellMenu"); });
        _BestiaryButton.onClick.AddListener(() => { OnMenuButtonClick("BestiaryMenu"); });

        // check tuto lock for new players
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            LockMenus(false);
            ConfigureNotifWidget();
        }
        else
        {
            LockMenus(true);
        }
        updateReadystate(true);
    }

    void OnMenuButtonClick(string menuName)
    {
        // Every button is disabled before the push so a further click cannot push another menu
        // while this one is leaving; OnDisplayed enables them again.
        _TeamButton.interactable = false;
        _FusionButton.interactable = false;
        _EvolutionButton.interactable = false;
        _SellButton.interactable = false;
        _BestiaryButton.interactable = false;

        MenuManager.Instance.PushMenu(menuName, MenuManager.EMenuAnimation.ALLSWIPELEFT);
    }

    /// <summary>
    /// The team and bestiary buttons are never locked here. While the evolution or fusion tutorial
    /// rail is active, that button stays usable and hides its lock even when p is true; for
    /// example, p true with InEvoTutorialRail true gives a hidden lock and an interactable button.
    /// The sell button has no such exception.
    /// </summary>
    void LockMenus(bool p)
    {
        // EVO LOCK
        _EvolutionButton.transform.FindChild("Lock").gameObject.SetActive(p && !TutorialManager.Instance.InEvoTutorialRail);
        _EvolutionButton.interactable = (!p || TutorialManager.Instance.InEvoTutorialRail);

        // FUSION LOCK
        _FusionButton.transform.FindChild("Lock").gameObject.SetActive(p && !TutorialManager.Instance.InFusionTutorialRail);
        _FusionButton.interactable = (!p || TutorialManager.Instance.InFusionTutorialRail);

        // SELL LOCK
        _SellButton.transform.FindChild("Lock").gameObject.SetActive(p);
        _SellButton.interactable = !p;
    }

    void ConfigureNotifWidget()
    {
        // Both widgets use the same source, GetIfMonsterInventoryNearlyFull, and the same offset,
        // each placed on its own button.
        _fusionMenuWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.GetIfMonsterInventoryNearlyFull, new Vector2(165, 56), _FusionButton.transform, false);
        ProgressionManager.Instance.OnBoxUpdated += _fusionMenuWidget.OnSourceUpdate;

        _sellMenuWidget = NumberedNotificationWidget.Instantiate(ProgressionManager.Instance.GetIfMonsterInventoryNearlyFull, new Vector2(165, 56), _SellButton.transform, false);
        ProgressionManager.Instance.OnBoxUpdated += _sellMenuWidget.OnSourceUpdate;

    
    }

    public void OnDestroy()
    {
        // Only widgets that exist are unsubscribed, since they are made only after the tutorial is
        // complete; otherwise the progression event would keep handlers pointing at destroyed
        // widgets.
        if (_fusionMenuWidget != null)
        {
            ProgressionManager.Instance.OnBoxUpdated -= _fusionMenuWidget.OnSourceUpdate;
        }
        if (_sellMenuWidget != null)
        {
            ProgressionManager.Instance.OnBoxUpdated -= _sellMenuWidget.OnSourceUpdate;
        }
    }

    /// <summary>
    /// Called every time the menu reappear on top of the menu stack
    /// </summary>
    public override void ReInit()
    {
        base.ReInit();

        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            LockMenus(false);
            // The widgets are made once, on the first return after the tutorial ends.
            if (_fusionMenuWidget == null)
                ConfigureNotifWidget();
        }
        else
        {
            LockMenus(true);
        }
    }

    public override void OnDisplayed()
    {
        base.OnDisplayed();

        // Undoes the disabling done in OnMenuButtonClick, then applies the tutorial locks again.
        _TeamButton.interactable = true;
        _FusionButton.interactable = true;
        _EvolutionButton.interactable = true;
        _SellButton.interactable = true;
        _BestiaryButton.interactable = true;
        // Passes false when the tutorial is complete, so all buttons stay usable after the
        // re-enabling above.
        LockMenus(!TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete));

        // The branches are tested in order and at most one tutorial hook runs, so the box-full
        // case takes precedence over the evolution case.
        if (TutorialManager.Instance.StateIs(TutorialStep.TeamBuildingRail))
        {
            TutorialManager.Instance.OnArrivedInMonsterMenu(_TeamButton);
        }
        else if (TutorialManager.Instance.StateIs(TutorialStep.NextDungeonRail))
        {
            TutorialManager.Instance.StartNextDungeonTutorial();
        }
        else if ( TutorialManager.Instance.StateIs( TutorialStep.FusionTutoRail ) )
        {
            TutorialManager.Instance.OnArrivedInMonsterMenuForFusion( _FusionButton );
        }
        else if ( TutorialManager.Instance.StateIs( TutorialStep.WaitingEndDungeon2 ) )
        {
            TutorialManager.Instance.StartSecondDungeonTutorial();
        }
        else if (TutorialManager.Instance.IsMonsterBoxFullStarted) // YES MONSTER BOX FULL BEFORE EVO.
        {
            TutorialManager.Instance.OnArrivedInMonsterMenuWithBoxFull();
        }
        else if ( TutorialManager.Instance.StateIs( TutorialStep.EvoTutoRail ) && TutorialManager.Instance.IsEvoFusionStarted || TutorialManager.Instance.IsStarEvoStarted )
        {
            TutorialManager.Instance.OnArrivedOnMonsterMenuForEvo( _EvolutionButton );
        }
    }

    /// <summary>
    /// Flag that checks if @a MenuMonoBehaviour has a top bar.
    /// </summary>
    public override bool NeedHeader
    {
        get { return true; }
    }

    /// <summary>
    /// Flag that checks if @a MenuMonoBehaviour has a bottom bar.
    /// </summary>
    public override bool NeedFooter
    {
        get { return true; }
    }
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Interface for all the menus. All Menus _should_ derive from this class and implement its various methods.
/// </summary>
public abstract class MenuMonoBehaviour : MonoBehaviour
{
    /// <summary>
    /// Receives the menu whose readiness is being reported.
    /// </summary>
    public delegate void OnIsReadyDelegate( MenuMonoBehaviour LoadedMenus );
    protected CallbackInvoker.EventCallback _backButtonCallBack = null;

    //if set to true, this deep link will be use as the back button deepLink if called by a deep link
    public bool AllowMonsterLinker = false;
    public string BackButtonDeepLink = null;
    //Menustack state
    protected bool _isReady = false;
    protected GameObject _subHeader = null;
    protected string[] _params;

    protected bool _isCalledByDeepLink = false;

    public string[] Params
    {
        set
        {
            _params = value;
            // Setting parameters marks the menu as opened by a deep link, so GoBackAction will
            // travel to BackButtonDeepLink instead of popping the stack.
            _isCalledByDeepLink = true;
        }
    }
    public GameObject SubHeader
    {
        get
        {
            return _subHeader;
        }
        protected set { _subHeader = value; }
    }
    /// <summary>
    /// MenuManager is told only on the change from not ready to ready; repeated calls with true
    /// report once, and passing false rearms the report.
    /// </summary>
    protected virtual void updateReadystate( bool ready = true )
    {
        if ( _isReady == false && ready )
        {
            MenuManager.Instance.OnIsReady( this );
        }
        _isReady = ready;
    }
    public bool IsReady
    {
        get { return _isReady; }
    }
    public virtual MenuManager.EMenuAnimation SpecialAnim
    {
        get { return MenuManager.EMenuAnimation.NONE; }
    }
    public virtual bool NeedHeader
    {
        get { return true; }
    }
    public virtual bool NeedFooter
    {
        get { return true; }
    }
    public virtual void ManageFooterInteraction( bool _footerVisible, FooterPanelScript panel )
    {
        if ( _footerVisible == true )
        {
            panel.EnableFooterButton( true, true, true, true, true, true );
        }
        else
        {
            panel.EnableFooterButton( false, false, false, false, false, false );
        }
    }
    public virtual GameObject AlternativeBackground
    {
        get { return null; }
    }

    /// <summary>
    /// Minus one marks the height as not yet computed; the first read caches it, so later changes
    /// to NeedHeader, NeedFooter or the sub header are not reflected.
    /// </summary>
    float _contentHeight = -1;
    public virtual float ContentHeight
    {
        get
        {
            if ( _contentHeight == -1 )
            {
                _contentHeight = MenuManager.Instance.GetContentMaxSizeScaleIndependent( NeedHeader, NeedFooter, _subHeader ).y;
            }
            return _contentHeight;
        }
    }

    // Use this for initialization
    void Start()
    {

    }
    /// <summary>
    /// Go to the previous menu
    /// </summary>
    public virtual void GoBackAction()
    {
        // A deep-link arrival has no earlier menu of its own on the stack, so going back follows
        // BackButtonDeepLink instead.
        if ( _isCalledByDeepLink == true )
        {
            DeepLinkManager.Instance.TravelTo( BackButtonDeepLink, MenuManager.EMenuAnimation.ALLSWIPERIGHT );
        }
        else
        {
            MenuManager.Instance.PopMenu();
        }
        // Cleared so a later back press on the same instance pops the stack normally.
        _isCalledByDeepLink = false;
    }

    public virtual void GoBackAction( CallbackInvoker.EventCallback callBAck)
    {
        // Stored here and invoked from StateIsToDestroy, so it only fires if the leaving menu
        // reaches that method.
        _backButtonCallBack = callBAck;
        GoBackAction();
    }

    /// <summary>
    /// Go to the in game context, if is possible
    /// </summary>
    public virtual void GoToContext()
    {

    }
    /// <summary>
    /// Called when the menu is leaving.
    /// </summary>
    public virtual void OnMenuLeaving()
    {

    }
    /// <summary>
    /// Called when the menu re-appear on top of the menu stack
    /// </summary>
    public virtual void ReInit()
    {

    }
    /// <summary>
    /// Called before a menu is getting displayed.
    /// </summary>
    public virtual void OnMenuPreDisplayed()
    {

    }

    /// <summary>
    /// Called when the menu is displayed
    /// </summary>
    public virtual void OnDisplayed()
    {
        // Fades the overlay to fully transparent black over 0.3 seconds to reveal the menu.
        UIComponentManager.Instance.AlphaFading.FadeTo(new Color(0, 0, 0, 0), 0.3f, true, null);
    }
    /// <summary>
    /// Called before the menu will get destroyed, so you can clean up the requests
    /// BEWARE: DONT FORGET TO CALL BASE.StateIsToDestroy TO CALL BACK BUTTONS PROPERLY
    /// </summary>
    public virtual void StateIsToDestroy()
    {
        if (_backButtonCallBack != null)
        {
            // Cleared after the call so the callback runs at most once.
            _backButtonCallBack(null);
            _backButtonCallBack = null;
        }
    }
}

/*
 * Gives scene code one place to reach shared UI pieces on the object named "Canvas". Instance
 * finds the component on first use and caches it. Read-only properties expose references assigned
 * in the inspector, while the public fields are set directly. Start also begins analytics setup.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIComponentManager : MonoBehaviour
{
    private static UIComponentManager _instance;
    [SerializeField] private FadingScript _addFading;
    [SerializeField] private FadingScript _alphaFading;
    [SerializeField] private LoadingAnimScript _loadingAnim;
    [SerializeField] private TutorialMask _tutorialMask;
    [SerializeField] private Font _internationalFont;
    [SerializeField] private GameObject _dungeonView;
    [SerializeField] private GameObject _menuView;
    [SerializeField] private GameObject _canvas;

    public FadingScript TutorialFadePanel;
    public GameObject AriannaMapDot;
    public MazeScript MazeScript;
    public GameObject AttractFlash;
    public GameObject CardsZone;
    public Text TipsText;
    public GameObject OwnedCurrency;
    public GameObject AttractModeRoot;
    public GameObject AttractModeCamera;
    public GameObject ArenaRoot;
    public ArenaHudScript ArenaView;

    public void Start()
    {
        AnalyticsManager.Instance.InitAnalytics();
    }

    public void OnDestroy()
    {
        // Clearing the cache lets the next Instance call search the scene again rather than return
        // a destroyed component.
        _instance = null;
    }

    public static UIComponentManager Instance
    {
        get
        {
            if (_instance == null)
            {
                var canvas = GameObject.Find("Canvas");
                // With no Canvas in the scene, this returns null without caching it, so callers
                // must check for null, and a later call tries again.
                if (canvas == null)
                    return null;

                // If Canvas lacks this component, _instance stays null and the next call repeats
                // the search.
                var component = GameObject.Find("Canvas").GetComponent<UIComponentManager>();
                _instance = component;
            }

            return _instance;
        }
    }

    public FadingScript AddFading
    {
        get { return _addFading; }
    }

    public FadingScript AlphaFading
    {
        get { return _alphaFading; }
    }

    public LoadingAnimScript LoadingAnim
    {
        get { return _loadingAnim; }
    }

    public TutorialMask TutorialMask
    {
        get { return _tutorialMask; }
    }

    public Font InternationalFont
    {
        get { return _internationalFont; }
    }

    public GameObject DungeonView
    {
        get { return _dungeonView; }
    }

    public GameObject MenuView
    {
        get { return _menuView; }
    }

    public GameObject Canvas
    {
        get { return _canvas; }
    }
}

/*
 * Runs one shared menu controller that loads menu screen prefabs from Resources, keeps them on a
 * stack, and tweens between them with DOTween. It also lays out the header, sub-header and footer,
 * fades the backgrounds, and switches the scene between the menu, maze and arena object sets.
 * GotoMenu and PushMenu call LoadMenu, whose coroutine places the new screen off-screen. OnIsReady
 * waits on LoadingManager, and the follow-up coroutine pushes the screen, applies its layout and
 * animates it in. The old screen's tween completion runs OnMenuChangeComplete, which cleans up and
 * starts any queued request. BindToScene must run first, because LoadMenu does nothing until it
 * has.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Amazing;
using DG.Tweening;

// This class goal is to load/unload menu screens based on demande coming from the player
// It loads the new menu in the PushMenu and unload it at PopMenu (because most of it are stateless)
// It is also responsible for the animation that occurs between menu swap
public class MenuManager
{
	/// <summary>
	/// Only a non-null value lets LaunchGame switch to the maze context; ReturnToMenuScene and
	/// ResetTransitionalVariable set it back to null.
	/// </summary>
	public Amazing.Maze_Generator.CompactMazeRepresentation MazeToLaunch;
	public MissionRecord CurrentMissionRecord;
	public Ally SelectedFriend = null;
	
	/// <summary>
	/// Set by BindToScene; while false, LoadMenu returns without starting any load.
	/// </summary>
	private bool _binded = false;
	public string CurMazeId = string.Empty;
	
	private string _screenPrefabPrefix = "ScreenPrefabs/";
	
	public bool ContextViewIsDungeons = false;
	
	private MenuManager()
	{
		_menuStack = new Stack<MenuMonoBehaviour>();
		_toDestroy = new Stack<GameObject>();
		// Wider screens are shrunk toward a 0.6 width-to-height ratio. For example, 1536x2048
		// gives 0.75, so the factor is 0.6/0.75 = 0.8, while 1080x1920 gives 0.5625, so the factor
		// stays 1.
		if(Screen.width / (float) Screen.height >= 0.6f)
		{
			ReScaleFactor = 0.6f / (Screen.width / (float) Screen.height);
		}
		else
		{
			ReScaleFactor = 1;
		}
	}
	/// <summary>
	/// Static initializers run in text order, so this line runs before _instance constructs the
	/// singleton just below, and the constructor's computed value is not overwritten back to 1.
	/// </summary>
	public static float ReScaleFactor = 1f;
	
	private static MenuManager _instance = new MenuManager();
	
	public static MenuManager Instance
	{
		get { return _instance; }
	}
	
	// This enum define which animation to use when changing menus
	public enum EMenuAnimation
	{	
		NONE,
		ALLSWIPELEFT,
		ALLSWIPERIGHT,
		OLDLEFTNEWUP, 
		OLDDOWNNEWUP
	};
	
	#region Properties
	public static string HomeMenuName = "InnMenu";
	public float AnimDuration = 0.25f;
	
	public int MenuSize
	{
		// Counts only menus already pushed; a screen that is still loading is not included.
		get { return _menuStack != null ? _menuStack.Count : 0; }
	}

	// Variables to manage Player interraction
	private bool _animateHeaderAndFooter = true;
	
	public HeaderScript HeaderPanel
	{
		get
		{
			// Stays null until ResolveComponents has cached the header panel.
			if(_headerPanel != null)
			{
				return _headerPanel.GetComponent<HeaderScript>();
			}
			return null;
		}
	}
	
	public GameObject ContentPanel
	{
		get { return _contentPanel; }
	}
	
	public FooterPanelScript FooterPanel
	{
		get
		{
			if(_footerPanel != null)
			{
				return _footerPanel.GetComponent<FooterPanelScript>();
			}
			return null;
		}
	}
	
	private MonoBehaviour LoadingAsyncMonoBehaviour
	{
		get
		{
			// Created lazily on first use. Any leftover object with the same name is destroyed
			// first, so only one host remains, and DontDestroyOnLoad keeps the coroutines it runs
			// alive across scene loads.
			if(_loadingAsyncGameObject == null)
			{
				var previousGO = GameObject.Find("_MenuLauncher(Non-Destroyable)");
				if (previousGO != null)
				{
					GameObject.Destroy(previousGO);
				}
				_loadingAsyncGameObject = new GameObject("_MenuLauncher(Non-Destroyable)");
				_loadingAsyncMonoBehaviour = _loadingAsyncGameObject.AddComponent<MonoBehaviour>();
				GameObject.DontDestroyOnLoad(_loadingAsyncGameObject);
			}
			// HandleLoadingComplete reads the backing field directly, so this getter must have
			// been called (LoadMenu does so) before a load can complete.
			return _loadingAsyncMonoBehaviour;
		}
	}
	
	~MenuManager()
	{
		if (_loadingAsyncGameObject != null)
		{
			GameObject.Destroy(_loadingAsyncGameObject);
			_loadingAsyncGameObject = null;
		}
	}
	#endregion
	#region InitFunction
	/// <summary>
	/// Sets _binded before anything else, so the GotoMenu inside ResetMenu below can actually load.
	/// </summary>
	public void BindToScene(GameObject contentPanel)
	{
		_binded = true;
	
		ResolveComponents(contentPanel);
		if(_menuStack != null)
		{
			_menuStack = new Stack<MenuMonoBehaviour>();
		}
		
		// Determining how long ago the news last appeared
		TimeSpan diff = System.DateTime.Now - ProgressionManager.Instance.PlayerData.LastNewsAppeared;
		// Fractional hours since the news was last shown, e.g. 30.5 for a day and a half.
		float hours = (float)diff.TotalHours;
		
		// Load Deep Linking links and news if needed;
		// otherwise load the default immersion screen
		if (TutorialManager.Instance.StateIsHigherThan(TutorialStep.FirstDungeon))
		{
		    // EmptyContextMenu is chosen if a deep link is pending, if the elapsed hours exceed
		    // HourBetweenNewsDisplay (30 hours against a 24-hour setting qualifies), or if the
		    // unseen-news count is any string other than "0".
		    if (DeepLinkManager.Instance.ThereIsADeepLinkToProcess() ||
		        hours > GlobalGameConfigManager.Instance.GameConfig.HourBetweenNewsDisplay ||
		        ProgressionManager.Instance.PlayerData.UnseenNewsNumber() != "0")
		    {
		        _menuToLoad = "EmptyContextMenu"; // This menu will load the correct menu based on Deep Linking and news info
		    }
		    {
		        // ResetMenu opens _menuToLoad if one is set, otherwise HomeMenuName. It then turns
		        // header and footer animation off for that first layout and clears the
		        // transitional selections.
		        ResetMenu(false);
		        ResetTransitionalVariable();
		    }
		}

		// Multiplies the existing scales by ReScaleFactor, so repeated calls compound the scaling.
		ScaleMenu();
		PlayMenuMusic(false);
	}

	void ScaleMenu()
	{
		// Assumes ResolveComponents has already cached the panels and that the footer has a child
		// named "Bg".
		RectTransform footer = _footerPanel.transform as RectTransform;
		RectTransform footerBg = (_footerPanel.transform.FindChild("Bg")).transform as RectTransform;
		RectTransform header = _headerPanel.transform as RectTransform;
		RectTransform subHeader = _subHeaderSlot.transform as RectTransform;
		
		subHeader.sizeDelta = new Vector2(0, subHeader.rect.height * ReScaleFactor);
		subHeader.localScale *= ReScaleFactor;
		footer.localScale *= ReScaleFactor;
		// The footer width is fixed at 960 and its height is reduced by its scale, then the footer
		// is shifted down by its own height.
		footer.sizeDelta = new Vector2(960, footer.rect.height * footer.localScale.y);
		footer.anchoredPosition = new Vector2(0, -footer.rect.height);
		footerBg.sizeDelta = new Vector2(0, 0);
		// Dividing undoes the footer's scale on its background, so the Bg keeps its unscaled size
		// while the footer contents shrink.
		footerBg.localScale /= ReScaleFactor;
		
		header.localScale *= ReScaleFactor;
		// The header is shifted up by its scaled height; the SubHeader setter later tweens it to
		// its final position.
		header.anchoredPosition = new Vector2(0, header.rect.height) * ReScaleFactor;
	}
	#endregion
	
	#region Internal state manipulation
	private void ResolveComponents(GameObject contentPanel)
	{
		// A null argument falls back to the MenuContentPanel under UIComponentManager's MenuView.
		if(contentPanel == null)
		{
			contentPanel = UIComponentManager.Instance.MenuView.transform.FindChild("MenuContentPanel").gameObject;
		}
		
		_contentPanel = contentPanel;
		// Transform.FindChild returns null for a missing child, so each named child must exist or
		// the .gameObject access throws.
		_contentPanelMask = _contentPanel.transform.FindChild("MenuContentMask").gameObject;
		_subHeaderSlot = _contentPanel.transform.FindChild("SubHeaderSlot").gameObject;
		_headerPanel = _contentPanel.transform.FindChild("HeaderPanel").gameObject;
		_footerPanel = _contentPanel.transform.FindChild("FooterPanel").gameObject;
		_mainBG = UIComponentManager.Instance.MenuView.transform.FindChild("BG/MainBG").gameObject;
		_shadowMask = UIComponentManager.Instance.MenuView.transform.FindChild("BG/Vignette").gameObject;
		_BGSlot = UIComponentManager.Instance.MenuView.transform.FindChild("BG/BGSlot").gameObject;
	}

	// Reset all menu
	private void ResetMenu(bool playAnimation = true)
	{
		// The NONE animation makes AnimateMenu return early if an old menu exists. The flag is set
		// after GotoMenu because GotoMenu itself forces it to true.
		GotoMenu(_menuToLoad != null ? _menuToLoad : HomeMenuName, EMenuAnimation.NONE);
		_animateHeaderAndFooter = playAnimation;
		_menuToLoad = null;
	}
	#endregion
	
	// This getter returns the current top menu
	public MenuMonoBehaviour CurrentMenu
	{
		get
		{
			// The top of the stack wins; the screen still loading is returned only while the stack
			// is empty.
			if(_menuStack != null  && _menuStack.Count > 0)
			{
				return _menuStack.Peek();
			}
			else if (_menuCurrentLoading != null)
			{
				return _menuCurrentLoading;
			}
			else
			{
				return null;
			}
		}
	}
	
	#region Menu manipulation
	// This function is called when the player wants to go to an other part of the menu
	public void GotoMenu(string menuName, EMenuAnimation anim = EMenuAnimation.OLDLEFTNEWUP)
	{
		// The current menu is already the menu we wants to show
		if(CurrentMenu != null && CurrentMenu.gameObject.name == menuName)
		{
			// Names are compared with the GameObject name, which LoadAsync sets to the requested
			// menu name.
			return;
		}

		// A menu is already loading; if the tutdorial is completed, it is possible to
		// queue new requests
		if (_menuCurrentLoading != null)
		{
			// Before the tutorial is complete, requests made during a load are dropped; after it,
			// only the latest one is kept, since each call overwrites _nextMenuToLoad.
			if (!TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
			{
				return;
			}
			_nextMenuToLoad = menuName;
			return;
		}
		
		// Clear the whole menu stack and pushes new menu to destroy
		if (_menuStack.Count > 0)
		{
			// The top menu stays alive to animate out and is destroyed after the transition via
			// _toDestroy. Every menu beneath it is destroyed at once.
			_OldMenu = _menuStack.Pop();
			_toDestroy.Push(_OldMenu.gameObject);
			foreach(var menu in _menuStack)
			{
				GameObject.Destroy(menu.gameObject);
			}
			_menuStack.Clear();
		}
		
		// Update the raised button on the get tab
		FooterPanel.UpdateRaisedButton(menuName);
		_nextAnim = anim;
		LoadMenu(menuName);
		// Set after LoadMenu, but the header and footer layout is applied only later in
		// HandleLoadingCompleteCoroutine, so that later layout is animated.
		_animateHeaderAndFooter = true;
	}
	
	// This function is used specifically from the DeepLinkManager when links
	// go through the EmptyMenu context
	public void GoToMenuByDeepLink(string[] parameters, EMenuAnimation anim = EMenuAnimation.OLDLEFTNEWUP)
	{
		// We need to pass some parameters to the loaded menu
		_nextMenutoLoadParams = parameters;

		// We need to make sure that the summon will show up at the correct place
		SummonMenuScript.SummonContext = "Main";
		// parameters[0] is the menu name, so the array must contain at least one element.
		GotoMenu(parameters[0], anim);
	}
	
	// This function is called when the player wants to go deeper in a menu
	public void PushMenu(string MenuName, EMenuAnimation animation = EMenuAnimation.ALLSWIPELEFT)
	{
		// The current menu is already the menu we wants to show
		if(CurrentMenu != null && CurrentMenu.gameObject.name == MenuName)
		{
			return;
		}
		
		// Unlike GotoMenu, the current menu stays on the stack beneath the new one and is only
		// deactivated after the transition.
		_nextAnim = animation;
		LoadMenu(MenuName);
		_animateHeaderAndFooter = true;
		if(_menuStack.Count > 0)
		{
			// LoadMenu only starts a coroutine that suspends on the resource request, so _OldMenu
			// is set before the new screen is pushed and animated.
			_OldMenu = _menuStack.Peek();
		}
	}
	
	// This function is called when the player wants to go back
	public void PopMenu()
	{
		if(_menuStack.Count == 0)
		{
			return;
		}
		// Popping the last menu sends the player home. That popped screen is not queued in
		// _toDestroy; OnMenuChangeComplete destroys it as a mask child that is no longer on the
		// stack.
		_OldMenu = _menuStack.Pop();
		if(_menuStack.Count == 0)
		{
			Debug.Log("going to home");
			GotoMenu(HomeMenuName, EMenuAnimation.ALLSWIPERIGHT);
		}
		else
		{
			// The revealed menu was only deactivated, not destroyed, so ReInit and the SetActive
			// in AnimateMenu bring it back.
			_menuStack.Peek().ReInit();
			_toDestroy.Push(_OldMenu.gameObject);
			UpdateScreenLayout(_menuStack.Peek());
			// AnimateMenu disables input on the outgoing menu of each transition, so this flag
			// makes it re-enable input on the menu being revealed.
			_reEnableOldMenu = true;
			
			EMenuAnimation likelyAnim = GetCorrectAnim(_menuStack.Peek(), _OldMenu, EMenuAnimation.ALLSWIPERIGHT);
			_animateHeaderAndFooter = true;
			AnimateMenu(_OldMenu.gameObject, _menuStack.Peek().gameObject, likelyAnim);
		}
	}

	// This function reacts to the SpecialAnim user property on a screen and ensures the proper type of animation
	// is played
	EMenuAnimation GetCorrectAnim(MenuMonoBehaviour menu1, MenuMonoBehaviour menu2, EMenuAnimation defaultAnim)
	{
		// The first menu's SpecialAnim takes precedence, then the second's. For example, a popped
		// menu with OLDDOWNNEWUP over a plain menu yields OLDDOWNNEWUP instead of ALLSWIPERIGHT.
		if (menu1 != null && menu1.SpecialAnim != EMenuAnimation.NONE)
		{
			return menu1.SpecialAnim;
		}

		if (menu2 != null && menu2.SpecialAnim != EMenuAnimation.NONE)
		{
			return menu2.SpecialAnim;
		}

		return defaultAnim;
	}
	
	// Called to clear the complete menu stack
	public void ClearMenus()
	{
		AnalyticsManager.Instance.EndTimedEvent("MenuDisplay");
		
		// A failure while destroying one menu is logged and does not stop the loop, and the stack
		// is emptied afterwards regardless.
		foreach(MenuMonoBehaviour mmb in _menuStack)
		{
			try
			{
				if(mmb != null && mmb.gameObject != null)
				{
					// Each menu is detached before Destroy, which only takes effect at the end of
					// the frame, so later child iterations no longer see it.
					mmb.gameObject.transform.SetParent(null, false);
					GameObject.Destroy(mmb.gameObject);
				}
			}
			catch(Exception e)
			{
				Debug.Log(e.Message);
			}
		}
		_menuStack.Clear();
	}
	
	// This function starts the process of loading a new menu:
	// - Set the background color for the new menu
	// - Start the asynchronous loading of the menu prefab
	void LoadMenu(string menuName)
	{
		if(_binded == false)
		{
			return;
		}
		// CampaignMenu keeps whatever background colour is current. The five listed menus take the
		// applicable difficulty colour, and every other menu uses gray.
		if (menuName != "CampaignMenu")
		{
			if (menuName == "CampaignDetailMenu" ||
			    menuName == "MonsterUnboxingMenu" ||
			    menuName == "AllySelectionMenu" ||
			    menuName == "TeamSelectionMenu" ||
				menuName == "ScoreCardMenu")
			{
				var dif = GlobalGameConfigManager.Instance.ApplicableDifficulty;
				SetBGColor(Utils.ParseColor(dif.bgColor));
			}
			else
			{
				SetBGColor(Color.gray);
			}
		}
		
		// Going through the property ensures the persistent coroutine host exists.
		LoadingAsyncMonoBehaviour.StartCoroutine(LoadAsync(menuName));
		// The ticker key is built from the lower-cased name, e.g. "InnMenu" becomes
		// "ticker_innmenu".
		Utils.FindComponent<TickerText>(_footerPanel, "Bg/CommunicationTickerText").Text = "ticker_" + menuName.ToLower();
	}
	
	IEnumerator LoadAsync(string menuName)
	{

		// Loads from the Resources path "ScreenPrefabs/<menuName>". A missing prefab, or one
		// without a MenuMonoBehaviour, leaves no screen in _menuCurrentLoading.
		ResourceRequest r = Resources.LoadAsync<GameObject>(_screenPrefabPrefix + menuName);
		yield return r;
		GameObject menuPrefab = r.asset as GameObject;
		
		if(menuPrefab != null)
		{
			var go = GameObject.Instantiate(menuPrefab);
			MenuMonoBehaviour mmb = go.GetComponent<MenuMonoBehaviour>();
			if(mmb)
			{
				if (_nextMenutoLoadParams != null)
				{
					mmb.Params = _nextMenutoLoadParams;
				}
				_nextMenutoLoadParams = null;
				mmb.gameObject.name = menuName;
				
				Utils.KeepSizeButChangeParent(mmb.transform, _contentPanelMask.transform);
				// The screen is parked far off-screen until the transition places it, e.g. -12000
				// on both axes when ReScaleFactor is 0.8.
				mmb.transform.localPosition = new Vector3(-9600 / ReScaleFactor, -9600 / ReScaleFactor);
				_menuCurrentLoading = mmb;
			}
		}
	}

	// Delay the unloading of the previous menu
	void WaitAndUnloadMenu(GameObject menu, float delay = 0f)
	{
		
		if(menu != null)
		{
			// The menu is detached first so it leaves the content mask straight away, even though
			// Destroy is deferred.
			menu.transform.SetParent(null);
			GameObject.Destroy(menu, delay);
		}
		
	}
	
	// This function contains the logic to play the correct animation for a menu transition
	void AnimateMenu(GameObject oldMenu, GameObject newMenu, EMenuAnimation anim)
	{
		
		Vector2 newStart, newEnd, oldEnd, s = Vector2.zero;
		RectTransform oldTrans = oldMenu.transform as RectTransform;
		RectTransform newTrans = newMenu.transform as RectTransform;
		
		
		newMenu.gameObject.SetActive(true);
		
		// Set only by PopMenu, and consumed here once.
		if(_reEnableOldMenu)
		{
			_reEnableOldMenu = false;
			Utils.SetInputEventsEnables(newMenu, true);
		}
		
		Utils.SetInputEventsEnables(oldMenu, false);
		oldEnd = Vector2.zero;
		float screenSizeX, screenSizeY;
		// The canvas size is divided by ReScaleFactor because menus are scaled by it. For example,
		// a 960-wide canvas at a factor of 0.8 gives a 1200-unit swipe distance.
		screenSizeX = (UIComponentManager.Instance.Canvas.transform as RectTransform).rect.width / ReScaleFactor;
		screenSizeY = (UIComponentManager.Instance.Canvas.transform as RectTransform).rect.height / ReScaleFactor;
		switch(anim)
		{
		// Slide left: the new menu starts one screen to the right, e.g. at (1200, 0), and the old
		// menu slides to (-1200, 0).
		case EMenuAnimation.ALLSWIPELEFT:
			newStart = new Vector2(screenSizeX, oldEnd.y);
			newEnd = new Vector2(oldEnd.x - screenSizeX, 0);
			break;
		case EMenuAnimation.ALLSWIPERIGHT:
			newStart = new Vector2(-1.0f * screenSizeX, oldEnd.y);
			newEnd = new Vector2(oldEnd.x + screenSizeX, 0); 
			// Slide right: the new menu ends at its current anchored height, read before
			// anchoredPosition is overwritten below, instead of at y = 0.
			s = new Vector2(0, newTrans.anchoredPosition.y);
			break;
		case EMenuAnimation.OLDLEFTNEWUP:
			// The old menu slides left while the new one rises from one screen height below.
			newStart = new Vector2(0, -1.0f * screenSizeY - oldEnd.y);
			newEnd = new Vector2(oldEnd.x - screenSizeX, 0);
			break;
		case EMenuAnimation.OLDDOWNNEWUP:
			newStart = new Vector2(0, -1.0f * screenSizeY);
			// The new menu rises from below while the old one moves down to that same starting
			// point.
			newEnd = new Vector2(newStart.x, newStart.y);
			break;
		default:
			// NONE and unlisted values return before any tween starts, so no completion callback
			// is scheduled from here.
			return;
		}
		
		if(_OldMenu != null)
		{
			Utils.KillAllTweens(oldMenu.transform, false);
			// Only the outgoing tween calls OnMenuChangeComplete. When there is no old menu,
			// HandleLoadingCompleteCoroutine calls it directly instead.
			oldTrans.DOAnchorPos(newEnd, AnimDuration).SetEase(Ease.OutQuad).SetDelay(0.0f).OnComplete(OnMenuChangeComplete).OnStart(
				delegate() {
					_OldMenu.OnMenuLeaving ();
				});
		}
		
		Utils.KillAllTweens(newMenu.transform, false);
		newTrans.anchoredPosition = newStart;
		// The new menu always tweens to s, which is the origin except for ALLSWIPERIGHT, after a
		// 0.05 s delay behind the old menu.
		newTrans.DOAnchorPos(s, AnimDuration).SetEase(Ease.OutQuad).SetDelay(0.05f);
		
		if(CurrentMenu != null)
		{
			Utils.FindComponent<TickerText>(_footerPanel, "Bg/CommunicationTickerText").Text = "ticker_" + CurrentMenu.name.ToLower();
			CurrentMenu.OnMenuPreDisplayed();
		}

		
		
	}

	// At end of animation:
	// - Call the menu on display event, or clean up old menu
	// - Unload any unused menu
	// - Load any menu request queued during the transition
	public void OnMenuChangeComplete()
	{
		AnalyticsManager.Instance.EndTimedEvent("MenuDisplay");

		// This is cleared first, so CurrentMenu resolves to the stack top and a queued GotoMenu
		// below loads instead of queueing again.
		_menuCurrentLoading = null;
		if(CurrentMenu != null)
		{
			(CurrentMenu.transform as RectTransform).anchoredPosition = Vector3.zero;
			CurrentMenu.OnDisplayed();
		}
		if(_OldMenu != null)
		{
			_OldMenu.StateIsToDestroy();
			// The old menu is only deactivated here. Menus still on the stack survive, and menus
			// off the stack are destroyed by the sweep below.
			_OldMenu.gameObject.SetActive(false);
			_OldMenu = null;
		}
		while(_toDestroy != null && _toDestroy.Count > 0)
		{
			WaitAndUnloadMenu(_toDestroy.Pop(), 0);
		}
		_toDestroy.Clear();
		// The step below is required to effectuate the FULL destruction of all menus. Without it, the
		// the old menus simply get deactivated and may cause a bug in the case of going "HOME", "ZOOM",
		// "UNDO"
		foreach (Transform child in _contentPanelMask.transform)
		{
			var mmb = child.GetComponent<MenuMonoBehaviour>();
			if (!_menuStack.Contains(mmb))
			{
				child.SetParent(null, false);
				GameObject.Destroy(child.gameObject);
			}
			else if (mmb != CurrentMenu)
			{
				mmb.gameObject.SetActive(false);
			}
		}

		if (CurrentMenu != null)
		{
			AnalyticsManager.Instance.BeginTimedEvent("MenuDisplay", "MenuId", CurrentMenu.gameObject.name);
		} else if (!string.IsNullOrEmpty(_nextMenuToLoad))
		{
			AnalyticsManager.Instance.BeginTimedEvent("MenuDisplay", "MenuId", _nextMenuToLoad);
		}
		if(_nextMenuToLoad != null)
		{
			GotoMenu(_nextMenuToLoad, EMenuAnimation.OLDLEFTNEWUP);
			// Cleared after the call, so GotoMenu sees _menuCurrentLoading as null and starts the
			// load directly.
			_nextMenuToLoad = null;
		}
	}
	
	// Called when the menu has been loaded
	public void OnIsReady(MenuMonoBehaviour newMenu)
	{
		if(newMenu != null)
		{
			_menuCurrentLoading = newMenu;
			// The screen stays hidden until LoadingManager reports that all pending loads are
			// finished.
			_menuCurrentLoading.gameObject.SetActive(false);
			LoadingManager.Instance.WaitEverythingLoaded(HandleLoadingComplete);
		}
	}
	
	// Callback when the loading manager finish his job, and asset have been downloaded for example
	void HandleLoadingComplete()
	{
		// The callback unsubscribes itself so it fires only once per load; the coroutine removes
		// it from LoadingComplete once more.
		LoadingManager.Instance.Unsubscribe(HandleLoadingComplete);
		_loadingAsyncMonoBehaviour.StartCoroutine(HandleLoadingCompleteCoroutine());
	}

	// Wait a short delay to avoid starting the animation in the load callback
	IEnumerator HandleLoadingCompleteCoroutine()
	{
		// The short wait keeps the layout and animation work out of the loading callback itself.
		yield return new WaitForSeconds(0.02f);
		LoadingManager.Instance.LoadingComplete -= HandleLoadingComplete;
		if(_menuCurrentLoading != null && _menuCurrentLoading.gameObject != null)
		{
			_menuCurrentLoading.gameObject.SetActive(true);
			// The screen joins the stack before the layout and animation, so CurrentMenu refers to
			// it from here on.
			_menuStack.Push(_menuCurrentLoading);
			// Runs before the animation, so the header, footer, sub-header and background start
			// moving together with the menu swap.
			UpdateScreenLayout(_menuCurrentLoading, _animateHeaderAndFooter);

			BestFitStaticFont.UpdateFontSizes(_menuCurrentLoading.gameObject);
			// The new menu's SpecialAnim overrides the old menu's, and both override the animation
			// requested by GotoMenu or PushMenu.
			var likelyAnim = GetCorrectAnim(_menuCurrentLoading, _OldMenu, _nextAnim);
			FrameRateController.Instance.DeclareActivity(0.3f);
			if(_OldMenu != null)
			{
				AnimateMenu(_OldMenu.gameObject, _menuCurrentLoading.gameObject, likelyAnim);
			}
			else
			{
				// With nothing to animate out, the screen is placed at the origin with input
				// enabled, and the transition finishes at once.
				_menuCurrentLoading.gameObject.SetActive(true);
				
				Utils.SetInputEventsEnables(_menuCurrentLoading.gameObject, true);
				_menuCurrentLoading.transform.localPosition = Vector2.zero;
				_menuCurrentLoading = null;
				OnMenuChangeComplete();
			}
		}
		else
		{
			yield return false;
		}
	}
	#endregion

	public void LaunchGame()
	{
		// Progress is saved before the maze context is entered.
		ProgressionManager.Instance.SaveProgressionToDisk(false);
		if(MazeToLaunch != null)
		{
			SwitchToContext("Maze");
		}
		else
		{
			Debug.LogError("The maze is not loaded");
		}
	}
	
	public void ReturnToMenuScene(string scenetoLoad = null)
	{
		// Each overlay is faded to transparent over 0.2 s only if it is active and not already
		// fading out.
		if(UIComponentManager.Instance.AddFading.gameObject.activeInHierarchy && !UIComponentManager.Instance.AddFading.FadingOut)
		{
			Debug.Log("returning fade");
			
			UIComponentManager.Instance.AddFading.FadeTo(new Color(0,0,0,0), 0.2f, true);
		}
		
		if(UIComponentManager.Instance.AlphaFading.gameObject.activeInHierarchy && !UIComponentManager.Instance.AlphaFading.FadingOut)
		{
			Debug.Log("return scene fade");
			UIComponentManager.Instance.AlphaFading.FadeTo(new Color(0,0,0,0), 0.2f, true);
		}
		
		
		
		MazeToLaunch = null;
		// ResetMenu, reached through SwitchToContext, opens this menu instead of HomeMenuName; a
		// null value means home.
		_menuToLoad = scenetoLoad;
		SwitchToContext("Menu");
	}
	
	#region Context manipulation
	// Switch between the menu, maze and arena contexts
	public void SwitchToContext(string context)
	{
		ContextSwitcherScript css = Utils.FindComponent<ContextSwitcherScript>("ContextSwitcher");
		// The maze and arena contexts clear every menu and activate only their own object set. Any
		// other string selects the menu context.
		if(context == "Maze")
		{
			ContextViewIsDungeons = true;
			ClearMenus();

			foreach(var go in css.MazeGameObjects)
			{
				go.SetActive(true);
			}
			foreach(var go in css.MenuGameObjects)
			{
				go.SetActive(false);
			}
			foreach(var go in css.ArenaGameObjects)
			{
				go.SetActive(false);
			}

			MazeScript ms = GameObject.Find("MazeRoot").GetComponent<MazeScript>();
			ms.LoadDungeon();
		}
		else if(context == "Arena")
		{
			ContextViewIsDungeons = true;
			ClearMenus();

			foreach(var go in css.MazeGameObjects)
			{
				go.SetActive(false);
			}
			foreach(var go in css.MenuGameObjects)
			{
				go.SetActive(false);
			}
			foreach(var go in css.ArenaGameObjects)
			{
				go.SetActive(true);
			}

			ArenaScript.Instance.InitArena();
		}
		else
		{
			ContextViewIsDungeons = false;
			foreach(var go in css.MazeGameObjects)
			{
				go.SetActive(false);
			}
			foreach(var go in css.MenuGameObjects)
			{
				go.SetActive(true);
			}
			foreach(var go in css.ArenaGameObjects)
			{
				go.SetActive(false);
			}
			// Rebuilds the menu from _menuToLoad or the home screen, with header and footer
			// animation enabled.
			ResetMenu();
		}	
	}

	void UpdateScreenLayout(MenuMonoBehaviour newMenu, bool playAnimation = true)
	{
		_animateHeaderAndFooter = playAnimation;
		// HeaderVisible is assigned before SubHeader, because the SubHeader setter reads it to
		// position the header and content.
		HeaderVisible = newMenu.NeedHeader;
		FooterVisible = newMenu.NeedFooter;
		
		SubHeader = newMenu.SubHeader;
		
		MenuBackground = newMenu.AlternativeBackground;
		
		RectTransform contentTrans = newMenu.gameObject.transform as RectTransform;
		
		// The content is scaled by ReScaleFactor and sized so its height is ContentHeight*(1 -
		// factor)/factor. For example, 1000 at 0.8 gives 200/0.8 = 250 units tall.
		float offsetToSubtract =  newMenu.ContentHeight - newMenu.ContentHeight * ReScaleFactor;
		contentTrans.sizeDelta = new Vector2(960, offsetToSubtract / ReScaleFactor);
		// The screen is placed one content width (960) to the side; the transition tweens it back
		// to the origin.
		contentTrans.anchoredPosition = new Vector2(contentTrans.sizeDelta.x, 0);
		contentTrans.localScale = new Vector3(ReScaleFactor, ReScaleFactor, ReScaleFactor);

	}
	#endregion
	
	#region Menu layout manipulation
	private bool _headerVisible = true;
	
	public bool HeaderVisible
	{
		get { return _headerVisible; }
		set
		{
			_headerVisible = value;
		}
	}
	
	
	private bool _footerVisible = true;
	
	public bool FooterVisible
	{
		get { return _footerVisible; }
		set
		{
			_footerVisible = value;
			
			RectTransform trans = _contentPanel.transform as RectTransform;
			
			// A screen that is still loading gets the footer interaction update in preference to
			// the current top menu.
			if(_menuCurrentLoading != null)
			{
				_menuCurrentLoading.ManageFooterInteraction(_footerVisible, FooterPanel);
			}
			else if(CurrentMenu != null)
			{
				CurrentMenu.ManageFooterInteraction(_footerVisible, FooterPanel);
			}
			
			{
				if(_contentOffsetMinTween != null)
				{
					// Any running bottom-offset tween is killed so rapid toggles don't fight each
					// other.
					_contentOffsetMinTween.Kill();
				}
				if(_footerVisible)
				{
					FooterPanel.RefreshCounters();

					_footerPanel.SetActive(true);
					float offsetToSubstract =  _footerPanel.transform.GetComponent<RectTransform>().rect.height;
					// The footer height is divided and later multiplied by ReScaleFactor, so the
					// content's bottom inset equals the footer's rect height. For example, 120
					// becomes 150 and then 120 again at a factor of 0.8.
					offsetToSubstract *= 1 / ReScaleFactor;
					if(_animateHeaderAndFooter)
					{
						_contentOffsetMinTween = DOTween.To(() =>trans.offsetMin, val => trans.offsetMin = val, new Vector2(trans.offsetMin.x, offsetToSubstract * ReScaleFactor), AnimDuration).SetEase(Ease.OutQuad);
					}
					else
					{
						trans.offsetMin = new Vector2(trans.offsetMin.x, offsetToSubstract * ReScaleFactor);
					}
				}
				else
				{
					if(_animateHeaderAndFooter)
					{
						// The footer is deactivated only once the content has expanded back over
						// it.
						_contentOffsetMinTween = DOTween.To(() =>trans.offsetMin, val => trans.offsetMin = val, new Vector2(trans.offsetMin.x, 0), AnimDuration).SetEase(Ease.OutQuad).OnComplete(HideFooter);
					}
					else
					{
						trans.offsetMin = new Vector2(trans.offsetMin.x, 0);
						HideFooter();
					}
				}
			}
		}
	}

	private GameObject _subHeader;
	public GameObject SubHeader
	{
		get
		{
			return _subHeader;
		}
		set
		{
			RectTransform contentTrans = _contentPanel.transform as RectTransform;
			RectTransform headerTrans = _headerPanel.transform as RectTransform;
			// A zero duration makes the tweens below jump straight to their targets.
			float animTime = _animateHeaderAndFooter ? AnimDuration : 0;
			// Worked example at a factor of 0.8: a 100-unit header and a 50-unit sub-header give
			// 80 + 40, so the header moves to y = 120 and the content top inset becomes -120.
			float headerHeight = _headerPanel.transform.GetComponent<RectTransform>().rect.height * ReScaleFactor;
			
			if(ContentOffsetMaxTween != null)
			{
				ContentOffsetMaxTween.Kill();
			}
			if(HeaderTween != null)
			{
				HeaderTween.Kill();
			}
			
			if(value != null)
			{
				// A different previous sub-header is detached and hidden before the new one takes
				// the slot.
				if(_subHeader != null && _subHeader != value)
				{
					Utils.SetInputEventsEnables(_subHeader, false);
					_subHeader.transform.SetParent(null);
					_subHeader.SetActive(false);
				}
				_subHeader = value;
				_subHeader.SetActive(true);
				Utils.SetInputEventsEnables(_subHeader, true);
				RectTransform subHeaderTrans = _subHeader.transform as RectTransform;
				float subHeaderHeight = subHeaderTrans.rect.height * ReScaleFactor;
				
				Utils.KeepSizeButChangeParent(subHeaderTrans, _subHeaderSlot.transform);
				
				if(HeaderVisible) // Do not need to show the header?
				{
					_headerPanel.SetActive(true);
					
					Vector2 value1, anchorDestination;
					value1 = headerTrans.anchoredPosition;
					anchorDestination = new Vector2(value1.x, headerHeight + subHeaderHeight);

					Vector2 maxOffset = contentTrans.offsetMax;
					Vector2 offsetToSetToDestination = new Vector2(maxOffset.x, -1 * (headerHeight + subHeaderHeight));


					HeaderTween = headerTrans.DOAnchorPos(anchorDestination, animTime).SetEase(Ease.OutQuad);
					ContentOffsetMaxTween = DOTween.To(() => contentTrans.offsetMax, (Vector2 val) => contentTrans.offsetMax = val, offsetToSetToDestination, animTime).SetEase(Ease.OutQuad);
					Utils.SetInputEventsEnables(_headerPanel, true);
				}
				else
				{
					Vector2 headerVal, anchorDestination;
					headerVal = headerTrans.anchoredPosition;
					anchorDestination = new Vector2(headerVal.x, headerHeight + subHeaderHeight);

					Vector2 maxOffset = contentTrans.offsetMax;
					Vector2 offsetToSetToDestination = new Vector2(maxOffset.x, -1 * subHeaderHeight);
					
					// With the header hidden, it still moves up, then deactivates when the tween
					// completes, and the content only makes room for the sub-header (-40 in the
					// example above).
					HeaderTween = headerTrans.DOAnchorPos(anchorDestination, animTime).SetEase(Ease.OutQuad).OnComplete(HideHeader);
					ContentOffsetMaxTween = DOTween.To(() => contentTrans.offsetMax, (Vector2 val) => contentTrans.offsetMax = val, offsetToSetToDestination, animTime).SetEase(Ease.OutQuad);
				}
				BestFitStaticFont.UpdateFontSizes(_subHeader);
			}
			else
			{
				Utils.SetInputEventsEnables(_subHeader, false);

				if(HeaderVisible)
				{
					_headerPanel.SetActive(true);
					
					Vector2 value1, anchorDestination;
					value1 = headerTrans.anchoredPosition;
					// Without a sub-header the header returns to its own height and the content
					// inset is -headerHeight, or 0 when the header is hidden.
					anchorDestination = new Vector2(value1.x, headerHeight);
					HeaderTween = headerTrans.DOAnchorPos(anchorDestination, animTime).SetEase(Ease.OutQuad);
					
					
					Vector2 maxOffset = contentTrans.offsetMax;
					Vector2 offsetToSetToDestination = new Vector2(maxOffset.x, -1 * headerHeight);
					ContentOffsetMaxTween = DOTween.To(() => contentTrans.offsetMax, (Vector2 val) => contentTrans.offsetMax = val, offsetToSetToDestination, animTime).SetEase(Ease.OutQuad);
				}
				else
				{
					Vector2 value1, anchorDestination;
					value1 = headerTrans.anchoredPosition;
					anchorDestination = new Vector2(value1.x, headerHeight);
					HeaderTween = headerTrans.DOAnchorPos(anchorDestination, animTime).SetEase(Ease.OutQuad).OnComplete(HideHeader);
					
					Vector2 offsetToSetToDestination = new Vector2(contentTrans.offsetMax.x, 0);
					ContentOffsetMaxTween = DOTween.To(() => contentTrans.offsetMax, (Vector2 val) => contentTrans.offsetMax = val, offsetToSetToDestination, animTime).SetEase(Ease.OutQuad);
				}
			}
		}
	}
	
	public HeaderScript HeaderMonoBeh
	{
		get
		{
			return HeaderPanel;
		}
	}
	
	#endregion
	
	#region Layout Functions
	public void HideHeader()
	{
		_headerPanel.SetActive(false);
	}
	
	public void HideFooter()
	{
		_footerPanel.SetActive(false);
	}
	
	public void HideSubHeader()
	{
		// Does nothing when no sub-header is attached.
		if(_subHeader == null)
		{
			return;
		}
		_subHeader.transform.SetParent(null);
		_subHeader.SetActive(false);
		_subHeader = null;
	}
		
	#endregion
	
	#region Music Manipulation
	public void PlayMenuMusic(bool forceRestart = false)
	{
		// forceRestart is passed through to SoundManager, and the theme track is not restarted by
		// default.
		SoundManager.instance.PlayMusic("Theme", true, 1.0f, 1.5f, 0, forceRestart);
	}
	#endregion
	
	GameObject _loadingScreen;
	string[] _nextMenutoLoadParams = null;
	
	string _menuToLoad;
	
	MenuMonoBehaviour _OldMenu;
	
	bool _reEnableOldMenu;
	
	Stack<MenuMonoBehaviour> _menuStack;
	
	GameObject _loadingAsyncGameObject;
	MonoBehaviour _loadingAsyncMonoBehaviour;
	
	/// <summary>
	/// Non-null only between LoadAsync or OnIsReady and the end of a transition; GotoMenu uses it
	/// to detect a load in progress.
	/// </summary>
	public MenuMonoBehaviour _menuCurrentLoading;
	
	/// <summary>
	/// Old screens whose destruction waits until OnMenuChangeComplete, after their outgoing tween.
	/// </summary>
	Stack<GameObject> _toDestroy;
	
	EMenuAnimation _nextAnim = EMenuAnimation.NONE;
	
	GameObject _contentPanel;
	GameObject _contentPanelMask;
	GameObject _headerPanel;
	GameObject _BGSlot;
	GameObject _mainBG;
	GameObject _shadowMask;
	string _nextMenuToLoad;
	GameObject _footerPanel;
	
	public DG.Tweening.Tweener _contentOffsetMinTween;
	public DG.Tweening.Tweener HeaderTween, ContentOffsetMaxTween;
	GameObject _subHeaderSlot;


	public void RefreshHeader()
	{
		if(HeaderPanel != null)
		{
			HeaderPanel.UpdateHeader(0.3f);
		}
	}
	#region Reset transitional vars
	public void ResetTransitionalVariable()
	{
		MazeToLaunch = null;
		FriendManager.Instance.SelectedAlly = null;
		if (ProgressionManager.Instance.IsLoaded)
		{
			foreach (TeamDefinition team in ProgressionManager.Instance.PlayerData.MonstersTeams)
			{
				// Clears the friend slot in every saved team, but only once progression data is
				// loaded.
				team.Monsters[TeamDefinition.FriendIdx] = -1;
			}
		}
	}
	#endregion
	
	#region BG
	/// <summary>
	/// This starts equal to Color.gray, so the first SetBGColor(Color.gray) from LoadMenu changes
	/// nothing.
	/// </summary>
	Color _bgColor = new Color(0.5f, 0.5f, 0.5f);
	
	public void SetBGColor(Color color)
	{
		if(color != _bgColor)
		{
			//procedural BG changes
			_bgColor = color;
			// While a custom background is shown, the colour is only stored; the background setter
			// applies it when falling back to the main one.
			if(_currentBG == null)
			{
				_mainBG.GetComponent<Image>().DOColor(_bgColor, AnimDuration);
			}
		}
	}
	
	GameObject _currentBG = null;
	
	GameObject MenuBackground
	{
		get{ return _currentBG;}
		set
		{
			// Cached scene references are refreshed from UIComponentManager's MenuView before
			// _mainBG, _BGSlot and _shadowMask are used.
			ResolveComponents(null);
			if(MenuBackground != value)
			{
				
				Image oldBG;
				
				if(MenuBackground != null)
				{
					oldBG = MenuBackground.GetComponent<Image>();
				}
				else
				{
					oldBG = _mainBG.GetComponent<Image>();
				}
				
				if(value != null)
				{
					
					// A fresh clone is added to the BG slot each time, so it never equals _mainBG
					// and always fades in to opaque white.
					GameObject bg = GameObject.Instantiate(value) as GameObject;
					
					bg.SetActive(false);
					Utils.KeepSizeButChangeParent(bg.transform, _BGSlot.transform);
					bg.SetActive(true);
					
					_currentBG = bg;
					
					Color c;
					
					if(bg != _mainBG)
					{
						c = new Color(1,1,1,1);
					}
					else
					{
						c = _bgColor;
					}
					
					Image newBG = bg.GetComponent<Image>();
					if(newBG != null)
					{
						newBG.color = new Color(0, 0, 0, 0);
						Utils.KillAllTweens(newBG, false);
						newBG.DOColor(c, AnimDuration);
					}
					
					if(oldBG != null)
					{
						Utils.KillAllTweens(oldBG, false);
						if(newBG!= null)
						{
							// The old background fades toward the same colour, then
							// OnFadeOutComplete hides it and destroys it unless it is the main
							// background.
							oldBG.DOColor(c, AnimDuration).OnComplete( 
								delegate()
								{
									OnFadeOutComplete(oldBG.gameObject, bg);
								}
							);
						}
						else
						{
							oldBG.DOColor(new Color(0, 0, 0, 0), AnimDuration).OnComplete(
									delegate()
								{
									OnFadeOutComplete(oldBG.gameObject, bg);
								}
							);
						}
					}
					// The vignette fades out while a custom background is shown and fades back in
					// to opaque white when it is removed.
					_shadowMask.GetComponent<Image>().DOColor(new Color(0, 0, 0, 0), AnimDuration);
				}
				else
				{
					if(_currentBG != null)
					{
						Image toDisable = _currentBG.GetComponent<Image>();

						if(toDisable != null)
						{
							Utils.KillAllTweens(toDisable, false);
							toDisable.DOColor(new Color(0, 0, 0, -0.1f), 0.3f).OnComplete(
								delegate()
								{
									OnFadeOutComplete(toDisable.gameObject, null);
								}
							);
						}
					}
					Image img = _mainBG.GetComponent<Image>();
					Utils.KillAllTweens(img, false);
					// The main background is reactivated, since an earlier fade-out may have
					// deactivated it, and it fades back to the stored colour.
					img.gameObject.SetActive(true);
					
					
					Color c;
					c = _bgColor;
					img.DOColor(c, AnimDuration).SetEase(Ease.Linear);
					_shadowMask.GetComponent<Image>().DOColor(new Color(1, 1, 1, 1), AnimDuration);
					_currentBG = null;
				}
			}
		}
	}
	
	void OnFadeOutComplete(GameObject obj, GameObject newBGValue)
	{
		// Only the main background is kept for reuse; any other faded-out object is destroyed.
		obj.SetActive(false);
		
		if(_mainBG != obj)
		{
			GameObject.Destroy(obj);
		}
		
		// _currentBG is set again when the fade completes, so it ends at the new background, or
		// null after a removal.
		_currentBG = newBGValue;
		
	}
	#endregion
	
	public Vector2 GetContentMaxSizeScaleIndependent(bool needHeader, bool needFooter, GameObject subHeader = null)
	{
	
		float offsetToSubtract;
		
		Rect rect = (UIComponentManager.Instance.Canvas.transform as RectTransform).rect;
		// Starts from the canvas height and subtracts the chosen bars. For example, 1600 minus 80
		// (a 100 header at 0.8) minus 120 (a 120 footer Bg at local scale 1.25 and 0.8) leaves
		// 1400.
		offsetToSubtract = rect.height;
		if(needHeader)
		{
			offsetToSubtract -= (Instance.HeaderPanel.transform as RectTransform).rect.height * ReScaleFactor;
		}
		if(needFooter)
		{
			RectTransform bg = (Instance.FooterPanel.transform.FindChild("Bg")).transform as RectTransform;
			offsetToSubtract -=  bg.rect.height * bg.localScale.y * ReScaleFactor;
		}
		if(subHeader != null)
		{
			offsetToSubtract -=  (subHeader.transform as RectTransform).rect.height * ReScaleFactor;
		}
		// The width is the full canvas width; only the height depends on the header, footer and
		// sub-header.
		return new Vector2((UIComponentManager.Instance.Canvas.transform as RectTransform).rect.width, offsetToSubtract);
	}
}

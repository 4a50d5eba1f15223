/*
 * Runs the summon screen: it shows the gacha models for the current SummonContext as tabs, fills
 * the panel and up to three price-point buttons for the selected model, and turns a button press
 * into a paid summon. Changing tabs preloads the model's images into a sprite cache and waits on
 * the LoadingManager before NewGachaLoaded fills the UI from that cache. A paid offer snapshots
 * progression, debits currency, draws loot into the inventory and then either plays the chest view
 * directly or first fades to black and syncs with the server, rolling back on failure. Crystal
 * gachas add a step in which the player toggles one red, green or blue crystal each until the
 * price is met. ReturnToSummon brings the menu back once the chest view is done.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using DG.Tweening;

public class SummonMenuScript : MenuMonoBehaviour
{
	/// <summary>
	/// Root of the menu body: it slides up off screen while the chest view plays, slides back to
	/// zero afterwards, and ContentHeight reports its rect height.
	/// </summary>
	[SerializeField]
	private GameObject _content;
	/// <summary>
	/// Black overlay that FadeAlphaPanel tweens; while fully opaque it is parented under the popup
	/// slot, and it moves back under this menu after any fade to a lower alpha.
	/// </summary>
	[SerializeField]
	private Image _alphaPanel;
	[SerializeField]
	private Text _subSummonExplanation;
	[SerializeField]
	private GameObject _tabPrefab;
	[SerializeField]
	private Transform _tabPanel;
	[SerializeField]
	private Transform _foregroundTabPanel;
	[SerializeField]
	private Image _summonBG;
 	[SerializeField]
	private GameObject _backButton;

	//Panel
	[SerializeField]
	private GameObject _panel;
	[SerializeField]
	private LocalizedTextField _panelTitle;
	[SerializeField]
	private ContentImage _panelChest;
	[SerializeField]
	private LocalizedTextField _panelDescription;
	[SerializeField]
	private ContentImage _banner;
	[SerializeField]
	private Button _seeAllButton;

	// Bottom Buttons
	[SerializeField]
	private GameObject _selectionZone;
	[SerializeField]
	private GameObject _useCristalZone;
	/// <summary>
	/// Left, middle and right are gathered in that order into _summonOfferButtons, so each one's
	/// position is also the index of the price point it shows and buys.
	/// </summary>
	[SerializeField]
	public OfferDisplay SummonOfferButtonsLeft;
	[SerializeField]
	public OfferDisplay SummonOfferButtonsMiddle;
	[SerializeField]
	public OfferDisplay SummonOfferButtonsRight;
	/// <summary>
	/// The left and right currency labels appear only for crystal gachas; other gacha types use the
	/// middle label alone.
	/// </summary>
	[SerializeField]
	public OfferDisplay _currencyLabelLeft;
	[SerializeField]
	public OfferDisplay _currencyLabelMiddle;
	[SerializeField]
	public OfferDisplay _currencyLabelRight;

	/// <summary>
	/// Built once by ResolveComponent; later loops take this array's length to mean the number of
	/// offer buttons.
	/// </summary>
	private OfferDisplay[] _summonOfferButtons;

	[SerializeField]
	private ContentImage _redCrystalImage;
	[SerializeField]
	private ContentImage _greenCrystalImage;
	[SerializeField]
	private ContentImage _blueCrystalImage;
	[SerializeField]
	private Button _redCrystalButton;
	[SerializeField]
	private Button _greenCrystalButton;
	[SerializeField]
	private Button _blueCrystalButton;
	[SerializeField]
	private Button _crystalBackButton;
	/// <summary>
	/// A tick marks each crystal colour currently picked toward the price.
	/// </summary>
	[SerializeField]
	private Image _tickRed;
	[SerializeField]
	private Image _tickGreen;
	[SerializeField]
	private Image _tickBlue;
	/// <summary>
	/// Each stock label shows the owned count minus one while that colour is picked.
	/// </summary>
	[SerializeField]
	private LocalizedTextField _redStockText;
	[SerializeField]
	private LocalizedTextField _greenStockText;
	[SerializeField]
	private LocalizedTextField _blueStockText;
	[SerializeField]
	private LocalizedTextField _numberCrystalText;
	[SerializeField]
	private LocalizedTextField _remainingCrystal;

	// div theme updates
	public Image OfferImage;
	public Text OfferText;
	/// <summary>
	/// Indexed in parallel with the offer buttons, so both annotation arrays need an entry for
	/// every price point that can be shown.
	/// </summary>
	public Text[] AnnotationText;
	public GameObject[] AnnotationStrikethrough;
	/// <summary>
	/// Sprite put on OfferImage when a promotion's tagImage is "red".
	/// </summary>
	public Sprite RedTab;

	/// <summary>
	/// Raised by OnTabChangeDone once a tab switch has finished loading and configuring the panel.
	/// </summary>
	public event Utils.CallbackHandler OnGachaLoaded;

	/// <summary>
	/// Set in ConfigureAllTabs only when tabs are built and a model id is "friends_gacha" or
	/// "cristal_gacha"; otherwise null.
	/// </summary>
	public Button FriendGachaTab { get; private set;}
	public Button CristalGachaTab { get; private set;}

	private SummonChestViewScript _summonChest = null;
	private Tweener _chestTween;
	/// <summary>
	/// While true, Update stops counting down, so only one chest bounce runs at a time.
	/// </summary>
	private bool _chestInAnim = false;
	/// <summary>
	/// Seconds left before the next idle chest bounce; Update counts it down.
	/// </summary>
	private float _nextChestAnimation = 0f;

	/// <summary>
	/// Gachas shown as tabs; reloaded in Start and again after a one-time promotion has been used
	/// up.
	/// </summary>
	List<GachaModel> _models;
	/// <summary>
	/// Index into _models of the selected tab; SetActiveGacha changes it, and CurrentModel and the
	/// _tabList reparenting both read it.
	/// </summary>
	int modelIndex;
	public GachaModel CurrentModel { get { return _models[modelIndex]; } }

	/// <summary>
	/// Reused descriptors for the three crystal colours; their Amount is refreshed from
	/// OfferManager whenever the currency panel is filled or updated.
	/// </summary>
	Valuable _redCristal;
	Valuable _greenCristal;
	Valuable _blueCristal;

	/// <summary>
	/// Result of RegisterPromotionConsumption for the last summon; when true, ReturnToSummon
	/// reloads the model list.
	/// </summary>
	private bool _consumeOneTimePromotion;

	/// <summary>
	/// Static, so it is set before the menu starts; "Main" shows the footer and hides the back
	/// button, any other value does the reverse.
	/// </summary>
	static public string SummonContext = "Main";

	/// <summary>
	/// One tab object per model, in model order, so a model index also picks its tab; empty when
	/// only one model is shown.
	/// </summary>
	List<GameObject> _tabList = new List<GameObject>();

	/// <summary>
	/// Callback SetActiveGacha passes on to NewGachaLoaded, which calls it at most once and then
	/// clears it.
	/// </summary>
	private Utils.CallbackHandler _ChangeTabDoneCallBack;

	public SummonChestViewScript SummonChest {
		get {
			return _summonChest;
		}
	}

	/// <summary>
	/// Creates the crystal descriptors with amount 0; real counts are read later, when a crystal
	/// gacha's currency panel is filled.
	/// </summary>
	void Awake()
	{
		ResolveComponent();

		//Cristals Set Up
		_redCristal = new Valuable(ValuableType.SpecialItem, 0, "RedCristal");
		_greenCristal = new Valuable(ValuableType.SpecialItem, 0, "GreenCristal");
		_blueCristal = new Valuable(ValuableType.SpecialItem, 0, "BlueCristal");
	}

	/// <summary>
	/// Idempotent: the array is only built on the first call.
	/// </summary>
	private void ResolveComponent()
	{
		if (this._summonOfferButtons == null) {
			_summonOfferButtons = new OfferDisplay[]{SummonOfferButtonsLeft, SummonOfferButtonsMiddle, SummonOfferButtonsRight};
		}
	}

	/// <summary>
	/// Removes every click listener from the offer and crystal buttons, so presses do nothing until
	/// EnableSummonMenuButtons runs; used to block repeat taps while a purchase is under way.
	/// </summary>
	private void DisableSummonMenuButtons()
	{
		// disable butons from the menu (numerical invokation + cristal ability)
		if (_summonOfferButtons != null) 
		{
			for (int i=0; i<_summonOfferButtons.Length; i++)
			{
				var button = _summonOfferButtons[i].GetComponent<Button>();
				if (null != button)
				{
					button.onClick.RemoveAllListeners();
				}
			}
		}
		
		_redCrystalButton.onClick.RemoveAllListeners();
		_greenCrystalButton.onClick.RemoveAllListeners();
		_blueCrystalButton.onClick.RemoveAllListeners();
		_crystalBackButton.onClick.RemoveAllListeners();
	}

	/// <summary>
	/// Clears and then re-adds the same listeners, so calling it more than once never stacks
	/// duplicate handlers; each lambda captures its own copy of the loop index.
	/// </summary>
	private void EnableSummonMenuButtons()
	{
		// erase listener to prevent double call
		DisableSummonMenuButtons();
		// Add again listeners
		for(int ii = 0; ii < 3; ii++)
		{
			var button = _summonOfferButtons[ii].GetComponent<Button>();
			int index = ii;
			if (null != button)
			{
				button.onClick.AddListener(() => { this.OnClickOnOfferButton(index); });
			}
		}
		
		_redCrystalButton.onClick.AddListener(() => { this.OnClickOnUseCrystal("RedCristal"); });
		_greenCrystalButton.onClick.AddListener(() => { this.OnClickOnUseCrystal("GreenCristal"); });
		_blueCrystalButton.onClick.AddListener(() => { this.OnClickOnUseCrystal("BlueCristal"); });
		
		_crystalBackButton.onClick.AddListener(OnCristalBackClicked);
	}

	/// <summary>
	/// Sprites built from textures loaded by PreloadGachaImages, keyed by texture path;
	/// NewGachaLoaded clears it once they are assigned.
	/// </summary>
	private Dictionary<string, Sprite> _preloadedSprite = new Dictionary<string, Sprite>();

	/// <summary>
	/// Loads the models, wires the listeners, builds the tabs and opens the first tab, or the one a
	/// deep link asks for, with force so the panel fills even though modelIndex is already 0.
	/// </summary>
	void Start()
	{
		//Do molt of Configuration
		_models = null;
		// During the GachaRail tutorial step, the first entry is replaced by the result of Copy()
		// before its promotion is cleared and its first price point and loots are overwritten with
		// the tutorial gacha's, so the edits go to that returned object and a new list.
		if (TutorialManager.Instance. StateIs(TutorialStep.GachaRail))
		{
			_models = new List<GachaModel>(GachaManager.Instance.GetDisplayedGachas(SummonContext));
			_models[0] = _models[0].Copy();
			_models[0].Promotion = null;
			_models[0].pricePoints[0] = GachaManager.Instance.GachasModel.tutoGacha.pricePoints[0];
			_models[0].loots =GachaManager.Instance.GachasModel.tutoGacha.loots ;
		}
		else 
		{
			_models = GachaManager.Instance.GetDisplayedGachas(SummonContext);
		}

		// Every promotion on a displayed gacha is marked as seen as soon as the menu starts.
		modelIndex = 0;

		// Set the promotion as seen
		foreach (GachaModel gacha in _models)
			if (gacha.Promotion != null)
				ProgressionManager.Instance.PlayerData.MarkPromotionAsSeen(gacha.ContentId);
		//
		_seeAllButton.onClick.AddListener(OpenSeeAllPopUp);

		// Header update on CachierCurrency update
		MenuManager.Instance.HeaderPanel.HeaderUpdated += HandleHeaderUpdated;

		// Index i on each button maps to pricePoints[i] in OnClickOnOfferButton.
		for(int ii = 0; ii < 3; ii++)
		{
			//set listeners
			var button = _summonOfferButtons[ii].GetComponent<Button>();
			button.onClick.RemoveAllListeners();
			int index = ii;
			button.onClick.AddListener(()=>{this.OnClickOnOfferButton(index);});
		}
		
		_redCrystalButton.onClick.AddListener(()=>{this.OnClickOnUseCrystal("RedCristal");});
		_greenCrystalButton.onClick.AddListener(()=>{this.OnClickOnUseCrystal("GreenCristal");});
		_blueCrystalButton.onClick.AddListener(()=>{this.OnClickOnUseCrystal("BlueCristal");});
		
		_crystalBackButton.onClick.AddListener(OnCristalBackClicked);

		//Init Tabs for Models
		ConfigureAllTabs();
		// Set the current for the firt only!
		if (_isCalledByDeepLink){
			// A deep link can name a gacha id in _params[1]; a missing id, or one not in the
			// displayed list, falls back to tab 0.
			if (_params.Length > 1){
				GachaModel model = GachaManager.Instance.GetGachaById(_params[1]);
				if (model != null && _models.IndexOf(model) >= 0){
					SetActiveGacha(_models.IndexOf(model), true, OnTabChangeDone);
				}else{
					SetActiveGacha(0, true, OnTabChangeDone);
				}
			}else{
				SetActiveGacha(0, true, OnTabChangeDone);
			}
			_isCalledByDeepLink = false;
		}
		else
			SetActiveGacha(0, true, OnTabChangeDone);

		// Anim timer Set up
		_nextChestAnimation = 2f;
		// With the timer set to 2 seconds, Update starts the first idle chest bounce about two
		// seconds after the menu starts.
		_chestInAnim = false;

		// The back button appears only outside the "Main" context, matching NeedFooter hiding the
		// footer there.
		_backButton.SetActive(SummonContext != "Main");
	}

	public void GoBack()
	{
		MenuManager.Instance.PopMenu();
	}

	/// <summary>
	/// Completion handler for SetActiveGacha: flags the menu ready for a deep link and then
	/// notifies OnGachaLoaded listeners.
	/// </summary>
	private void OnTabChangeDone(object sender)
	{
		updateReadystate(true); //flag for deeplink update

		if (OnGachaLoaded != null)
			OnGachaLoaded(this);
	}

	/// <summary>
	/// Idle chest loop: the countdown runs only between bounces, and On2DChestAnimComplete rearms
	/// it with a random delay.
	/// </summary>
	void Update()
	{
		// Moving chest animation
		if (_chestInAnim == false)
		{
			if (_nextChestAnimation <= 0f)
				Launch2DChestAnim();
			else
				_nextChestAnimation -= Time.deltaTime;
		}
	}

	/// <summary>
	/// Raises the displayed event.
	/// </summary>
	public override void OnDisplayed()
	{
		// Tutorial states take priority; the pending purchase check runs only when no gacha
		// tutorial is active.
		if (TutorialManager.Instance.StateIs(TutorialStep.GachaRail))
		{ 
			TutorialManager.Instance.OnArrivedInGachaTuto();
		}
		else if (TutorialManager.Instance.IsFriendGachaTutoStarted ||
		         TutorialManager.Instance.IsCristalGachaTutoStarted)
		{
			TutorialManager.Instance.OnArrivedInGachaMenuForOtherGacha(this);
		}
		else
		{
			InAppManager.Instance.CheckPendingPurchaseValidations(); 
		}
	}

	/// <summary>
	/// Raises the menu leaving event.
	/// </summary>
	public override void OnMenuLeaving()
	{
		// Pairs with the subscription made in Start, so header updates stop refreshing this panel
		// once the menu is left.
		MenuManager.Instance.HeaderPanel.HeaderUpdated -= HandleHeaderUpdated;
	}

	void OnDestroy()
	{
	}

	#region Panel Content Configuration

	/// <summary>
	/// Determine the number of Gacha Tabs available and instantiate them
	/// </summary>
	private void ConfigureAllTabs()
	{
		// Tabs share the tab panel's width equally; for example, a 900-wide panel with 3 models
		// gives 300-wide tabs centred at x = 150, 450 and 750.
		RectTransform tabPanelRect = _tabPanel.transform as RectTransform;
		float screenWidth = tabPanelRect.rect.width;
		RectTransform modelRect = _tabPrefab.transform as RectTransform;
		Vector2 newWidth = new Vector2(screenWidth / _models.Count, modelRect.sizeDelta.y);
		// Tabs are built only for two or more models; a single model shows an explanation text and
		// a fixed background colour instead.
		if (_models.Count > 1)
		{
			_subSummonExplanation.gameObject.SetActive (false);
			for (int i=0; i < _models.Count; i++)
			{
				GameObject newTab = Utils.InstantiatePrefab("ScreenPrefabs/GachaTab", _tabPanel, Vector3.zero);  
				(newTab.transform as RectTransform).sizeDelta = newWidth;
				
				newTab.transform.localPosition = new Vector3(i * (screenWidth / _models.Count) + newWidth.x/2, 0, 0);
				
				newTab.FindComponent<ContentImage>("Icon").LoadImage (_models [i].IconTexturePath, null, true);
				var text = newTab.FindComponent<LocalizedTextField> ("Text");
				text.text = _models [i].TitleShort;
				
				// Tab clicks pass force = false, so clicking the tab already selected just calls
				// OnTabChangeDone at once.
				var button = newTab.GetComponent<Button>();
				int index = i;
				// The crystal and friend gacha tutorials wait for OnGachaLoaded after a tab click.
				button.onClick.AddListener(() => { this.SetActiveGacha(index, false, OnTabChangeDone); });

				switch (_models [i].id) 
				{
					case "cristal_gacha":   CristalGachaTab = button;
					break;
					case "friends_gacha":	FriendGachaTab = button;
					break;
				}
				_tabList.Add(newTab);
			}
		}
		else
		{
			// The explanation text is looked up under the key "<model id>_sub_explanation".
			_subSummonExplanation.gameObject.SetActive (true);
			_summonBG.color = Utils.ParseColor ("4D4E5BFF");
			_subSummonExplanation.text = LocalizationManager.Instance.Localize(_models [0].id + "_sub_explanation");
			BestFitStaticFont.UpdateFontSize(_subSummonExplanation);
		}
	}

	/// <summary>
	/// Change the active gacha tab - reload panel content
	/// </summary>
	/// <param name="index">Index.</param>
	/// 
	public void SetActiveGacha(int index, bool force = false, Utils.CallbackHandler OnChangeTabDone = null)
	{
		// A tab switch proceeds when forced, or when the index differs from the current one and is
		// below the model count; otherwise the callback, if any, runs at once without reloading.
		if (force || (modelIndex != index && index < _models.Count))
		{
			// Moving the new tab onto the foreground panel draws it above the others; the old tab
			// goes back to the normal tab panel.
			if (_tabList.Count > 0)
			{
				// move tabs on top of order
				_tabList[modelIndex].transform.SetParent(_tabPanel);
				_tabList[index].transform.SetParent(_foregroundTabPanel);
			}

			modelIndex = index;
			// Stored before preloading because NewGachaLoaded, which consumes it, only runs after
			// the LoadingManager reports that everything is loaded.
			_ChangeTabDoneCallBack = OnChangeTabDone;
			PreloadGachaImages();
			LoadingManager.Instance.WaitEverythingLoaded(NewGachaLoaded);
		}
		else if (OnChangeTabDone != null)
		{
			OnChangeTabDone (this);
		}
	}


	/// <summary>
	/// Second half of a tab switch: runs once the loads started by PreloadGachaImages have
	/// finished, so each sprite lookup can find its texture in the cache.
	/// </summary>
	private void NewGachaLoaded()
	{
		// Unsubscribe
		LoadingManager.Instance.Unsubscribe(NewGachaLoaded);
		
		// Order matters: the panel, buttons and currency labels all take sprites from the cache
		// that is cleared right after them.
		ConfigurePanel();
		ConfigureBottomButtons();

		// Actualize the crystal counter if the current gacha is a cristal one
		ConfigureCurrencyPanel();
		_preloadedSprite.Clear();

		// The callback is cleared after it is called, so a later reload without a callback cannot
		// call it a second time.
		if (_ChangeTabDoneCallBack != null)
		{
			_ChangeTabDoneCallBack(this);
			_ChangeTabDoneCallBack = null;
		}
	}

	/// <summary>
	/// Starts an asynchronous load for every image the selected gacha needs, each feeding
	/// HandleAddInPreloadSpriteList, so the cache is full before NewGachaLoaded runs.
	/// </summary>
	private void PreloadGachaImages()
	{
		_preloadedSprite.Clear();

		// Preload panel image - 1
		_banner.LoadImage(CurrentModel.BannerTexturePath, HandleAddInPreloadSpriteList, false);
		// Preload pane image - 2
		_panelChest.LoadImage(CurrentModel.ChestTexturePath, HandleAddInPreloadSpriteList, false);
		
		// Preload bottom button images
		for(int ii = 0; ii < _summonOfferButtons.Length && ii < CurrentModel.pricePoints.Count; ii++)
		{
			// Only as many buttons as there are price points are preloaded, up to the array
			// length; for 2 price points, the third button is skipped.
			_summonOfferButtons[ii].PreloadSprite(CurrentModel.GetPriceInValuable(CurrentModel.pricePoints[ii]), HandleAddInPreloadSpriteList);
		}
		// Preload cristal gacha images
		if (CurrentModel.type == GachaType.Cristal)
		{
			// Crystal gachas need all three crystal icons for the big images and the three
			// currency labels.
			_redCrystalImage.LoadImage(_redCristal.ImageTexturePath, HandleAddInPreloadSpriteList, false);
			_currencyLabelLeft.PreloadSprite(_redCristal, HandleAddInPreloadSpriteList);
			_greenCrystalImage.LoadImage(_greenCristal.ImageTexturePath, HandleAddInPreloadSpriteList, false);
			_currencyLabelMiddle.PreloadSprite(_greenCristal, HandleAddInPreloadSpriteList);
			_blueCrystalImage.LoadImage(_blueCristal.ImageTexturePath, HandleAddInPreloadSpriteList, false);
			_currencyLabelRight.PreloadSprite(_blueCristal, HandleAddInPreloadSpriteList);
		}
		// preload current gacha
		else 
		{
			// Other gacha types need only the icon of their own currency, for the middle label.
			var v = CurrentModel.GetCurrencyValuable();
			_currencyLabelMiddle.PreloadSprite(v, HandleAddInPreloadSpriteList);
		}
	}

	/// <summary>
	/// Wraps each loaded texture in a full-size sprite with a centred pivot; when several loads
	/// share a path, such as buttons with the same currency, the first sprite is kept.
	/// </summary>
	private void HandleAddInPreloadSpriteList(string texName, Texture2D tex)
	{
		if (_preloadedSprite.ContainsKey(texName) == false)
		{
			var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
			_preloadedSprite.Add(texName, sprite);
		}
	}

	/// <summary>
	/// Returns null when the path was never loaded, so the image it is assigned to is left without
	/// a sprite.
	/// </summary>
	private Sprite GetPreloadedSprite(string texturePath)
	{
		Sprite res = null;
		_preloadedSprite.TryGetValue(texturePath, out res);
		return res;
	}

	/// <summary>
	/// Fills the title, description, title colour effects, banner, chest and promotion tag from
	/// CurrentModel; the title needs Gradient, Outline and Shadow components, each given a colour
	/// parsed from the model.
	/// </summary>
	private void ConfigurePanel()
	{
		_panelTitle.text = CurrentModel.Title;
		_panelDescription.text = CurrentModel.Description;

		// gradient on title
		Gradient g = _panelTitle.GetComponent<Gradient>();
		g.vertex1 = Utils.ParseColor(CurrentModel.topColor);
		g.vertex2 = Utils.ParseColor(CurrentModel.bottomColor);

		// outline on title
		Outline o = _panelTitle.GetComponent<Outline>();
		o.effectColor = Utils.ParseColor(CurrentModel.outlineColor);

		// shadow on title
		Shadow s = _panelTitle.GetComponent<Shadow>();
		s.effectColor = Utils.ParseColor(CurrentModel.shadowColor);


		_banner.image.sprite = GetPreloadedSprite(CurrentModel.BannerTexturePath);
		_panelChest.image.sprite = GetPreloadedSprite(CurrentModel.ChestTexturePath);

		BestFitStaticFont.UpdateFontSizes(gameObject);

		// The tag is hidden by default and shown only for a promotion with a tag image or tag
		// text.
		OfferImage.gameObject.SetActive(false);
		if (CurrentModel.Promotion != null)
		{
			// With a tag image but no tag text, the key localized for the tag label is the empty
			// string.
			if ((!string.IsNullOrEmpty(CurrentModel.Promotion.tagImage)) || (!string.IsNullOrEmpty(CurrentModel.Promotion.tagText)))
			{
				string loc = string.Empty;

				OfferImage.gameObject.SetActive(true);
				if (!string.IsNullOrEmpty(CurrentModel.Promotion.tagText))
				{
					loc = CurrentModel.Promotion.tagText;
				}
				OfferText.text = LocalizationManager.Instance.Localize(loc);
				BestFitStaticFont.UpdateFontSize(OfferText);
				// "gold" or no image keeps the sprite OfferImage already has; "red" swaps in
				// RedTab; any other value is loaded as an image path through a ContentImage
				// component added here.
				if (CurrentModel.Promotion.tagImage == "gold" || string.IsNullOrEmpty(CurrentModel.Promotion.tagImage))
				{
					// do nothing this is the gold tag
				} 
				else if (CurrentModel.Promotion.tagImage == "red")
				{
					OfferImage.sprite = RedTab;
				} 
				else 
				{
					ContentImage tag = OfferImage.gameObject.AddComponent<ContentImage>();
					tag.LoadImage (CurrentModel.Promotion.tagImage, null, true);
				}
			}
		}
	}

	/// <summary>
	/// Configure the bottom 3 buttons on the summon menu
	/// </summary>
	private void ConfigureBottomButtons()
	{
		// by default no annotation
		string[] priceAnnotations = new string[0];
		// get the list of annotations from the url via the Gacha Price Point
		if (CurrentModel.Promotion != null && CurrentModel.Promotion.annotation != null && CurrentModel.Promotion.annotation != "")
		{
			// The annotation string is split on '/', one part per button in order; for example
			// "a/_b" gives button 0 the plain text "a" and button 1 the struck-through text "b".
			priceAnnotations = CurrentModel.Promotion.annotation.Split("/".ToCharArray());
		}

		// Each refill returns to the offer buttons without animation, hiding any open crystal
		// zone.
		ShowCrystalZone(false, false);

		for (int i = 0; i < _summonOfferButtons.Length; i++)
		{
			// Buttons beyond the model's price point count are hidden; a gacha with 2 price points
			// shows only the left and middle ones.
			if (i < CurrentModel.pricePoints.Count)
			{
				_summonOfferButtons[i].gameObject.SetActive(true);
				var labelSummon = _summonOfferButtons[i].gameObject.FindComponent<LocalizedTextField>("Panel/Text");
				// label of the button
				labelSummon.text = string.Format(LocalizationManager.Instance.Localize("summonmenu_summonbutton_label", CurrentModel.pricePoints[i].lootAmount),
				                                 CurrentModel.pricePoints[i].lootAmount);
				// cost of the given offer 
				Valuable theValuable = CurrentModel.GetPriceInValuable(CurrentModel.pricePoints[i]);
				_summonOfferButtons[i].SetValAndSprite(theValuable, GetPreloadedSprite(theValuable.ImageTexturePath));

				// force recomputation of preferred width and ajust rect.
				Vector2 tmp = _summonOfferButtons[i].Label.rectTransform.sizeDelta; 
				// The price label is as wide as its text needs, but never more than 265.
				tmp.x = Mathf.Min (265, _summonOfferButtons[i].Label.preferredWidth);
				_summonOfferButtons[i].Label.rectTransform.sizeDelta = tmp;

				// actuelle annotations
				if (i < priceAnnotations.Length && !string.IsNullOrEmpty(priceAnnotations[i]))
				{
					AnnotationText[i].gameObject.SetActive(true);

					// A leading underscore marks an annotation to draw with the strike bar; it is
					// stripped before localizing.
					string annOrThrough; annOrThrough = priceAnnotations[i];

					// if the critical is at folowing the firt charachter then it means we have a DashedOutLined 
					if (annOrThrough.StartsWith ("_"))
					{
						annOrThrough = annOrThrough.Substring(1);
						AnnotationStrikethrough[i].SetActive(true);
						AnnotationText[i].text = LocalizationManager.Instance.Localize(annOrThrough);
						BestFitStaticFont.UpdateFontSize(AnnotationText[i]);

						float textWidth = AnnotationText[i].preferredWidth;
						// The bar scales with the text width over 93, clamped to 1 through 2: a
						// width of 140 gives 1.505, 50 gives 1, and 300 gives 2.
						AnnotationStrikethrough[i].transform.localScale = new Vector3(Mathf.Min(2.0f, Mathf.Max(1.0f, (textWidth/93.0f))), 1.0f, 1.0f);
					}
					else
					{
						AnnotationStrikethrough[i].SetActive(false);
						AnnotationText[i].text = LocalizationManager.Instance.Localize(annOrThrough);
						BestFitStaticFont.UpdateFontSize(AnnotationText[i]);
					}
				}
				else
				{
					AnnotationText[i].gameObject.SetActive(false);
				}
			}
			else
			{
				_summonOfferButtons[i].gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Full refill, with sprites, of the owned currency display; crystal gachas use all three
	/// labels, other types only the middle one.
	/// </summary>
	private void ConfigureCurrencyPanel()
	{
		_currencyLabelMiddle.gameObject.SetActive(true);
		if (CurrentModel.type == GachaType.Cristal)
		{
			_redCristal.Amount = OfferManager.Instance.CountValuable(_redCristal);
			_redCrystalImage.image.sprite = GetPreloadedSprite(_redCristal.ImageTexturePath);
			_currencyLabelLeft.SetValAndSprite(_redCristal, GetPreloadedSprite(_redCristal.ImageTexturePath));
			_greenCristal.Amount = OfferManager.Instance.CountValuable(_greenCristal);
			_greenCrystalImage.image.sprite = GetPreloadedSprite(_greenCristal.ImageTexturePath);
			_currencyLabelMiddle.SetValAndSprite(_greenCristal, GetPreloadedSprite(_greenCristal.ImageTexturePath));
			_blueCristal.Amount = OfferManager.Instance.CountValuable(_blueCristal);
			_blueCrystalImage.image.sprite = GetPreloadedSprite(_blueCristal.ImageTexturePath);
			_currencyLabelRight.SetValAndSprite(_blueCristal, GetPreloadedSprite(_blueCristal.ImageTexturePath));

			_currencyLabelLeft.gameObject.SetActive(true);
			_currencyLabelRight.gameObject.SetActive(true);
		}
		else
		{
			// The amount comes from the player's progression rather than from OfferManager as it
			// does for crystals.
			var theValuable = CurrentModel.GetCurrencyValuable();
			theValuable.Amount = ProgressionManager.Instance.PlayerProgression.GetValuableCount(theValuable);
			_currencyLabelMiddle.SetValAndSprite(theValuable, GetPreloadedSprite(theValuable.ImageTexturePath));
			_currencyLabelLeft.gameObject.SetActive(false);
			_currencyLabelRight.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Update only the amounts of offers
	/// </summary>
	private void UpdateCurrencyPanel()
	{
		// Actualize the crystal counter if the current gacha is a cristal one
		if (CurrentModel.type == GachaType.Cristal)
		{
			// Refreshes only the label texts, without touching sprites, since the cache may
			// already be empty when the header changes.
			_redCristal.Amount = OfferManager.Instance.CountValuable(_redCristal);
			_currencyLabelLeft.Label.text = _redCristal.Amount.ToString();
			_greenCristal.Amount = OfferManager.Instance.CountValuable(_greenCristal);
			_currencyLabelMiddle.Label.text = _greenCristal.Amount.ToString();
			_blueCristal.Amount = OfferManager.Instance.CountValuable(_blueCristal);
			_currencyLabelRight.Label.text = _blueCristal.Amount.ToString();
		}
		else if (_currencyLabelMiddle != null)
		{
			var theValuable = CurrentModel.GetCurrencyValuable();
			theValuable.Amount = ProgressionManager.Instance.PlayerProgression.GetValuableCount(theValuable);
			_currencyLabelMiddle.Label.text = theValuable.Amount.ToString();
		}
	}

	#endregion

	/// <summary>
	/// Raised by the header whenever its currency changes, so the amounts shown here stay in step.
	/// </summary>
	void HandleHeaderUpdated (object sender, System.EventArgs e)
	{
		UpdateCurrencyPanel ();
	}

	/// <summary>
	/// Price point of the last offer pressed; kept so a retry with index -1, after a mini-shop
	/// purchase, buys the same offer.
	/// </summary>
	private GachaPricePoint _chosenPricept;
	/// <summary>
	/// Index of that price point, used to build challenge ids in ReturnToSummon.
	/// </summary>
	private int _priceptIndex = -1;

	/// <summary>
	/// Raises the click on offer button event.
	/// </summary>
	/// <param name="priceptIndex">Price point</param>
	private void OnClickOnOfferButton(int priceptIndex = -1)
	{
		//Disable touch input to avoid spam
		DisableSummonMenuButtons();
		
		// Buttons were disabled just above; every path re-enables them except a paid summon, which
		// re-enables them only when the menu comes back from the chest view or after a failed
		// sync.
		if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
		{
			var playerProgression = ProgressionManager.Instance.PlayerProgression;
			// If Parameter is -1 so we keep _chosenOffer if it's >= 0 => _chosenOffer = priceptIndex
			if (priceptIndex != -1) 
			{
				// An index of -1 leaves the previous choice in place, which is how
				// HandleShoppingDone retries the purchase.
				_chosenPricept = CurrentModel.pricePoints[priceptIndex];
				_priceptIndex = priceptIndex;
			}
			var valuable = CurrentModel.GetPriceInValuable(_chosenPricept);

			// if enough space to recieve all monsters
			if (playerProgression.CompressedData.MonstersInventory.Count + _chosenPricept.lootAmount > playerProgression.CompressedData.TotalMonsterSlot)
			{
				// The inventory must hold the whole draw: with 48 monsters, 50 slots and a 10-loot
				// offer, 58 > 50 opens the slot mini-shop.
				MiniShopPopUp popup = PopUpManager.Instance.ShowMiniShop("scorecard_not_enough_room_title", "scorecard_not_enough_room_body", "BoxSlotMiniShop", "NotEnoughSlotSummon", PopUpManager.EPopUpAnimation.ScaleUp);
				popup.PopUpClosed += CancelledShopping;
				popup.PopUpValidated += HandleShoppingDone;
			}
			else if (CurrentModel.type == GachaType.Cristal) 
			{
				// Cristals
				ConfigureCrystalZone(_chosenPricept);
			}
			// if player can pay the right currency amount (standard and promotion case)
			else if (OfferManager.Instance.HasValuable(valuable)) 
			{
				// recuperate Progression status
				_tempProgression = null;
				// Snapshot taken before the debit so FailSync can roll the purchase back.
				_tempProgression = new PlayerProgessBeforeGacha(ProgressionManager.Instance.PlayerProgression);

				// debit currency as offers
				OfferManager.Instance.DebitValuable(valuable, CurrentModel.id, true);
				
				// Generate loot and receive it - save
				SummonAction(_chosenPricept);
			}
			// if player can't pay launch correct MiniShop
			else 
			{
				// The player cannot pay, so a purchase prompt or message fitting the gacha's
				// currency opens.
				LaunchCorrectMiniShop();
			}
		}
		else
		{
			// With no network nothing is bought; the buttons are re-enabled and a connection
			// message is shown.
			EnableSummonMenuButtons();
			PopUpManager.Instance.ShowMessage("need_connection_title", "need_connection_body", "need_connection_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);
		}
	}

	/// <summary>
	/// Closing a mini-shop without buying just lets the buttons work again.
	/// </summary>
	private void CancelledShopping(object sender)
	{
		EnableSummonMenuButtons();
	}

	private void HandleShoppingDone(object sender)
	{
		// Called with no argument, so the index is -1 and the stored price point is bought again.
		OnClickOnOfferButton();
	}

	/// <summary>
	/// Chooses the "not enough" response for the gacha's currency type; every path that does not
	/// open a mini-shop re-enables the buttons.
	/// </summary>
	private void LaunchCorrectMiniShop()
	{
		//private gachaType = currency
		switch(CurrentModel.type)
		{
		case GachaType.HardCurrency:
			// The diamond mini-shop opens only when the in-app store is ready; otherwise a
			// store-unreachable message is shown.
			if (InAppManager.Instance.IAPReady)
			{
				var popup =PopUpManager.Instance.ShowMiniShop("summonmenu_notenoughdiamond_title", "summonmenu_notenoughdiamond_body", "DiamondMiniShop", "NotEnoughHCSummon", PopUpManager.EPopUpAnimation.ScaleUp);
				popup.PopUpClosed += CancelledShopping;
				popup.PopUpValidated += HandleShoppingDone;
			}
			else
			{
				PopUpManager.Instance.ShowMessage("inapp_storenotreached_title", "inapp_storenotreached_body", "ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);
				EnableSummonMenuButtons();
			}
			break;
		case GachaType.SpecialItem:
		{
			// The message keys are built from the lowercased item name, e.g.
			// "summonmenu_notenough" + name + "_title".
			string name = CurrentModel.specialItem.ToLower();
			PopUpManager.Instance.ShowImageMessage("summonmenu_notenough" + name + "_title", "summonmenu_notenough" + name + "_body",
			                                       CurrentModel.GetCurrencyValuable().ImageTexturePath, 300f, false, "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp);
			EnableSummonMenuButtons();

			AnalyticsManager.Instance.TrackDesign("NotEnoughGachaCurrency", new string[] {"Type", CurrentModel.type.ToString()} );
		}
			break;
		case GachaType.Cristal:
			// Crystal gachas branch off earlier in OnClickOnOfferButton, so this case only logs.
			Debug.Log("CANNOT Happen.");
			break;
		default: 
			break;
		}
	}

	/// <summary>
	/// Opens the list of the current gacha's possible loots, under its title and description.
	/// </summary>
	private void OpenSeeAllPopUp()
	{
		// Send Analytics
		AnalyticsManager.Instance.TrackDesign("SeeAllGachaMonsters", new string[] { "GachaType", CurrentModel.id });

		// Configure PopUp Menu
		MonsterListPopUp popup = PopUpManager.Instance.PushPopup("MonsterListPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as MonsterListPopUp;
		popup.Configure(CurrentModel.loots, CurrentModel.Title, CurrentModel.Description);
	}

	#region Summon management

	/// <summary>
	/// Progression snapshot from before the debit; FailSync and the sync result handling restore it
	/// when the server rejects the purchase.
	/// </summary>
	private PlayerProgessBeforeGacha _tempProgression = null;

	/// <summary>
	/// Static count of monsters in the last summon; ReturnToSummon feeds it to the challenges.
	/// </summary>
	static private int SummonedMonsters = 0;

	/// <summary>
	/// Loading popup shown during the server sync; closed on both success and failure.
	/// </summary>
	private LoadingPopUp _waitPopUp;
	/// <summary>
	/// Loots of the last summon, passed to the chest view to display.
	/// </summary>
	private List<GachaLoot> _lootList;
	
	/// <summary>
	/// Draws pricept.lootAmount loots from CurrentModel, adds each as a monster to the inventory,
	/// and then starts the reveal directly or through a server sync.
	/// </summary>
	private void SummonAction(GachaPricePoint pricept)
	{
		if (_lootList != null)
		{
			_lootList.Clear();
			_lootList = null;
		}
		// Records whether this summon used up a one-time promotion, which ReturnToSummon acts on.
		_consumeOneTimePromotion = PromotionDefinition.RegisterPromotionConsumption(CurrentModel);

		_lootList = new List<GachaLoot>();
		var playerProgression = ProgressionManager.Instance.PlayerProgression;
		
		AnalyticsManager.Instance.TrackDesign("Summon", new string[] {"gachaModel", CurrentModel.id,
			"pricePoint", CurrentModel.id + "X" + pricept.lootAmount.ToString()}); 

		// Add the included garanteernumber of garanteed monster => same as loot draw, separated for the tuto
		int gauranteedCount = pricept.includedGaranteeNumber; // to change if we change something - see ItemPriceDefinition
		
		bool alreadyGotOne = false;
		for (int i = 0 ; i < pricept.lootAmount ; i++)
		{
			// The first includedGaranteeNumber draws ask DrawRandomLoot for a guaranteed loot;
			// with 10 loots and a guarantee of 1, only draw 0 does.
			bool guaranteed = i < gauranteedCount;
			GachaLoot theLoot;
			MonsterDefinition monsterDefinition;
			do 
			{
				// At most one legendary per summon: once one is drawn, any later legendary draw is
				// thrown away and drawn again.
				theLoot= CurrentModel.DrawRandomLoot(guaranteed);	
				monsterDefinition = MonsterDefinitionManager.Instance.GetMonster(theLoot.monsterId);
			}while (alreadyGotOne == true && monsterDefinition.Rarity == MonsterRarity.legendary);
			
			if (monsterDefinition.Rarity == MonsterRarity.legendary)
				alreadyGotOne = true;
			
			// The monster starts at level 1; the stars come from the loot, the star growth is
			// randomized, and the Xp is set to what the loot's level requires.
			var monster = new PlayerMonster(theLoot.monsterId, 0, 1, 0, MonsterStarGrowthModel.HPAndDP);
			
			// set up stars of monsters
			monster.Stars = theLoot.stars;
			
			// Randomize
			monster.RandomizeStarGrowth();
			
			// set up xp - only level starts by 1
			monster.Xp = monster.Definition.XPForLevel(theLoot.level);

			// Loots go in here in draw order, guaranteed ones first; the list is shuffled after
			// the loop so the reveal order does not show which were guaranteed.
			_lootList.Add(theLoot);
			playerProgression.CompressedData.AddMonster(monster);
		}
		// randomize the list for verry 5 legendary for displaing purpose
		Utils.ShuffleList<GachaLoot>(_lootList);

		SummonedMonsters = pricept.lootAmount;

		PopUpManager.Instance.CloseAllPopUps();
		
		// Currency spent
		AnalyticsManager.Instance.TrackResource(TransactionType.Debit, CurrentModel.CurrencyString, pricept.price,
		                                        CurrentModel.id, "SummonX" + pricept.lootAmount);
		// From the WaitForEnoughMonsters tutorial step on, the result is synced with the server
		// before the reveal; earlier steps skip the sync and play the animation at once.
		if (TutorialManager.Instance.StateIsHigherOrEqualThan(TutorialStep.WaitForEnoughMonsters))
		{
			FadeToBlack ();
		}
		else
		{
			LaunchSummonAnimation();
		}
	}

	/// <summary>
	/// Sync failure path: closes the loading popup, restores the pre-purchase progression, resets
	/// any crystal picks, refreshes the currency displays and tells the player.
	/// </summary>
	private void FailSync(object param)
	{
		// close wait screen
		_waitPopUp.ValidateAndClose();
		
		if (_tempProgression != null)
			ProgressionManager.Instance.RollBackGacha(_tempProgression);
		else
			Debug.LogWarning("Can't rollback Gacha purchase");
		
		_tempProgression = null;

		// Reset cristals
		if (CurrentModel.type == GachaType.Cristal)
		{
			ResetCristalCounters();
		}

		MenuManager.Instance.RefreshHeader();
		UpdateCurrencyPanel();
		
		// Send information message
		MessagePopUp popup = PopUpManager.Instance.ShowMessage("gacha_fail_sync_title", "gacha_fail_sync_body", 
		                                                       "ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);
		// Closing the message fades the overlays away and gives the buttons back.
		popup.PopUpClosed += ReturnToNormalFlow;
	}

	/// <summary>
	/// Clears the black overlay and restores the menu after a failed sync.
	/// </summary>
	private void ReturnToNormalFlow(object sender)
	{
		FadeAlphaPanel(0.0f, 0.0f, 0.4f);
		FadeFromBlack();
	}

	/// <summary>
	/// Handles a SyncResult in three cases: a server "departure" with a new backend URL, an invalid
	/// client time, or a normal result that may carry a server progression.
	/// </summary>
	private void SuccesSync(object param)
	{
		SyncResult result = param as SyncResult;
		Debug.Log("got a result");
		UpdateManager.serverTime = result.serverTime;
		
		// A move to a new backend rolls the purchase back and reboots the game once the popup
		// closes.
		if (result.serverStatus == "departure" && !string.IsNullOrEmpty(result.newBackendURL))
		{
			_waitPopUp.ValidateAndClose();
			
			// Rollback progression
			if (_tempProgression != null)
				ProgressionManager.Instance.RollBackGacha(_tempProgression);
			
			MessagePopUp popup = PopUpManager.Instance.ShowMessage("update_found_popup_title", "update_found_popup_body", 
			                                                       "update_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);
			popup.PopUpClosed += RebootGameForMigration;
		}
		else if (result.invalidTime)
		{
			// An invalid client time also rolls the purchase back before the time-cheat popup
			// opens.
			if (_tempProgression != null)
				ProgressionManager.Instance.RollBackGacha(_tempProgression);
			
			_tempProgression = null;

			UpdateManager.Instance.IdentifyTimeCheat(false);
			TimeCheatPopUp popup = PopUpManager.Instance.PushPopup("TimeCheatErrorPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as TimeCheatPopUp;
			popup.SetRefTime(result.serverTime);
			popup.PopUpClosed += UpdateManager.Instance.CallUpdateAfterTimeCheat;
		}
		else
		{
			// A progression sent back by the server replaces the local one, summon included, and
			// only an error message follows, with no reveal.
			if (result.progress != null)
			{
				string title = "error_nonvalid_vref_title";
				string body = "error_nonvalid_vref_body";
				
				PlayerProgressionModel newProgression = new PlayerProgressionModel();
				newProgression = result.progress.ToClientData();
				newProgression.Channel = result.Channel;

				if (newProgression.Isolated) {
					AnalyticsManager.Instance.TrackDesign("BannedPlayerSync");
				}						
											
				GameAnalyticsSDK.GameAnalytics.SetCustomDimension02(newProgression.Isolated ? "Banned" : "Not_Banned");
				AnalyticsManager.AllowAnalytics = newProgression.Isolated;

				//Override if valid and popup 
				ProgressionManager.Instance.OverrideProgression(newProgression);
				MessagePopUp popup = PopUpManager.Instance.ShowMessage(title, body, "ok_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);
				popup.PopUpClosed += UpdateManager.Instance.CallUpdateAfterTimeCheat;

				//Save user channel
				ProgressionManager.Instance.PlayerProgression.Channel = result.Channel;
			}
			else
			{
				Debug.Log("All Okey");

				//Save user channel
				ProgressionManager.Instance.PlayerProgression.Channel = result.Channel;

				// Normal case: the screen is set to black at once, the overlay cleared, and the
				// reveal started.
				UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 1.0f), 0.0f);
				FadeAlphaPanel(0.0f, 0.0f, 0.0f);
				
				_waitPopUp.ValidateAndClose();
				
				LaunchSummonAnimation();
			}
		}
	}

	

	private void RebootGameForMigration(object sender)
	{
		Utils.ProceedToGameReboot(true);
	}
	
	#endregion
	
	#region 2D Chest Anims management

	/// <summary>
	/// One bounce lasting 0.65 seconds: a squash to (1.35, 0.75) over 0.15 s, then an elastic
	/// return to full scale over 0.5 s starting after that 0.15 s delay.
	/// </summary>
	void Launch2DChestAnim()
	{
		float tDelay = 1f;
		float t1Dur = 0.15f * tDelay;
		float t2Dur = 0.5f * tDelay;

		_chestInAnim = true;
		_panelChest.transform.localScale = Vector3.one;
		_panelChest.transform.DOScale(new Vector3(1.35f, 0.75f, 1f), t1Dur);
		_panelChest.transform.DOScale(Vector3.one, t2Dur).SetDelay(t1Dur).SetEase(Ease.OutElastic).OnComplete(On2DChestAnimComplete);
	}
	
	/// <summary>
	/// Ends the bounce and waits a random 0 to 5 seconds before the next one.
	/// </summary>
	void On2DChestAnimComplete ()
	{
		_chestInAnim = false;
		_nextChestAnimation = UnityEngine.Random.Range(0f, 5f);
	}

	#endregion

	#region Menu Panel Zone Time

	/// <summary>
	/// Background images found in the scene on first use and cached by the methods that fade or
	/// hide them.
	/// </summary>
	private Image _bg;
	private Image _bgShadow;

	/// <summary>
	/// Plays the summon sound and hands over from the menu to the chest view.
	/// </summary>
	void LaunchSummonAnimation()
	{
		// Launch summon animation (menu from 2D to 3D)
		SoundManager.instance.PlaySound("Sound/SoundFX/summon_start");

		EnableMenuZone(false);
	}

	/// <summary>
	/// true brings the menu back after a summon and false hides it for one; the background lookups
	/// run first because both branches use them.
	/// </summary>
	public void EnableMenuZone(bool enabled)
	{
		if(_bg == null)
			_bg = Utils.FindComponent<Image>("Canvas/MenuView/BG/MainBG");
		if(_bgShadow == null)
			_bgShadow  = Utils.FindComponent<Image>("Canvas/MenuView/BG/Vignette");

		if (enabled == true)
		{
			EnableSummonMenuButtons();
			// Forced, so the current gacha is reloaded even though its index is unchanged.
			SetActiveGacha(modelIndex, true);
			// Fade Back menu Element and allow touch
			MenuManager.Instance.ContentPanel.SetActive(true);
			Utils.SetInputEventsEnables(gameObject, true);
			
			// Show footer again
			if (NeedFooter)
			{
				MenuManager.Instance.FooterPanel.EnableFooterButton(true, true, true, true, true, true);
				MenuManager.Instance.FooterVisible = true;
			}
			
			// Move Back Panel to its original position
			_content.transform.DOLocalMove(Vector3.zero, 0.25f).SetEase(Ease.OutQuad);

			// Shadow
			_bg.gameObject.SetActive(true);
			_bgShadow.gameObject.SetActive(true);
			_bg.DOColor(new Color(0.5f,0.5f,0.5f), 0.3f);
			_bgShadow.DOColor(Color.white, 0.3f);
			
			// Fades the full-screen overlay from opaque black to transparent over half a second.
			UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0f, 0f, 0f, 1.0f), new Color(0f, 0f, 0f, -0.1f), 
				0.5f, fadeFinishedCallback: null, ignoreTimescale: true);

			// Sound back to normal
			SoundManager.instance.FadeMusicVolumeControl(1.0f, 1.0f);
			
			// reset frame
			FrameRateController.Instance.Mode = FrameRateMode.Automatic;
			// Frame rate goes back to automatic, with four seconds of declared activity.
			FrameRateController.Instance.DeclareActivity(4f);
		}
		else
		{
			// While hidden, both button listeners and input are off, and the footer is gone.
			DisableSummonMenuButtons();
			Utils.SetInputEventsEnables(gameObject, false);
			MenuManager.Instance.FooterPanel.EnableFooterButton(false, false, false, false, false, false);
			MenuManager.Instance.FooterVisible = false;
			
			float height = (transform as RectTransform).rect.height;
			// Slides the content up by the menu's height divided by MenuManager.ReScaleFactor.
			_content.transform.DOLocalMove(new Vector3(0.0f, height / MenuManager.ReScaleFactor,0), 0.4f).SetEase(Ease.OutQuad);
			// Called immediately, so the chest view is created while the content is still sliding
			// away.
			FadeToSummonComplete();

			//increase frame
			FrameRateController.Instance.Mode = FrameRateMode.Fixed;
			FrameRateController.Instance.SetHighTarget();
		}
	}
	
	/// <summary>
	/// An alpha of 1 closes all popups and lifts the panel under the popup slot so nothing covers
	/// it or takes clicks during the transition; any other alpha returns the panel here when the
	/// fade ends.
	/// </summary>
	void FadeAlphaPanel(float delay = 0f, float alphaVal = 0f, float duration = 0f)
	{
		// set front alpha panel per dessus pour empêcher les clics intempestifs pendant transition + empêche popup de couvrir la vue
		if(alphaVal == 1)
		{
			PopUpManager.Instance.CloseAllPopUps();
			PopUpManager.Instance.PopUpSlot.SetActive(true);
			_alphaPanel.gameObject.transform.SetParent(PopUpManager.Instance.PopUpSlot.transform);
		}
		// Fade With to dark panel to black
		Color color = new Color(0.0f,0.0f,0.0f, alphaVal);
		// Tweens still running on the panel are killed first so an earlier fade cannot overwrite
		// this one.
		Utils.KillAllTweens(_alphaPanel);
		if (alphaVal == 1f)
		{
			_alphaPanel.DOColor(color, duration).SetEase(Ease.InQuad).SetDelay(delay);
		}
		else
		{
			_alphaPanel.DOColor(color, duration).SetEase(Ease.InQuad).SetDelay(delay).OnComplete(RepositionAlphaPanel);
		}
	}

	void RepositionAlphaPanel()
	{
		_alphaPanel.gameObject.transform.SetParent(gameObject.transform);
	}
	
	/// <summary>
	/// Darkens over 0.4 s, lowers the music, and starts the sync once the fade is done.
	/// </summary>
	void FadeToBlack()
	{
		FadeAlphaPanel(0.0f, 1, 0.4f);
		DOVirtual.DelayedCall(0.4f, FadeToBlackComplete);
		SoundManager.instance.FadeMusicVolumeControl(0.3f, 0.3f);
	}
	
	/// <summary>
	/// Hides the popup slot again, shows the loading popup, saves progression locally, then asks
	/// the server to sync with SyncResultCallback_NewBackend as callback.
	/// </summary>
	void FadeToBlackComplete()
	{
		//Wait before advancing
		PopUpManager.Instance.PopUpSlot.SetActive(false);
		_waitPopUp = PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp;
		_waitPopUp.Configure("loading_screen");
		ProgressionManager.Instance.SaveProgressionToDisk(false);
		GameServerManager.Instance.SyncProgression(false, false, false, SyncResultCallback_NewBackend, false);
	}
	
	/// <summary>
	/// Success closes the wait popup and starts the reveal; any other status goes through FailSync.
	/// </summary>
	private void SyncResultCallback_NewBackend(object response, RequestResultType status, string error)
	{
		if (status == RequestResultType.Success) 
		{
			Debug.Log("All Okey");
			UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 1.0f), 0.0f);
			FadeAlphaPanel(0.0f, 0.0f, 0.0f);
			
			_waitPopUp.ValidateAndClose();
			
			LaunchSummonAnimation();
		}
		else 
		{
			FailSync(null);
		}
	}
	
	/// <summary>
	/// Undoes the darkening after a failed sync without reloading the gacha, and turns the buttons
	/// back on.
	/// </summary>
	void FadeFromBlack()
	{
		if(_bg == null)
			_bg = Utils.FindComponent<Image>("Canvas/MenuView/BG/MainBG");
		if(_bgShadow == null)
			_bgShadow  = Utils.FindComponent<Image>("Canvas/MenuView/BG/Vignette");
		
		_bg.DOColor(new Color(0.5f,0.5f,0.5f), 0.3f);
		_bgShadow.DOColor(Color.white, 0.3f);
		
		UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0f, 0f, 0f, 1.0f), new Color(0f, 0f, 0f, -0.1f), 
			0.5f, fadeFinishedCallback: null, ignoreTimescale: true);
		
		// Sound back to normal
		SoundManager.instance.FadeMusicVolumeControl(1.0f, 1.0f);

		EnableSummonMenuButtons();
	}
	
	/// <summary>
	/// Hides the menu content and background, clears the overlay over 0.8 s, then creates the chest
	/// view and gives it the loot list, the model and this menu.
	/// </summary>
	void FadeToSummonComplete()
	{
		if(_bg == null)
			_bg = Utils.FindComponent<Image>("Canvas/MenuView/BG/MainBG");
		if(_bgShadow == null)
			_bgShadow  = Utils.FindComponent<Image>("Canvas/MenuView/BG/Vignette");
		
		MenuManager.Instance.ContentPanel.SetActive(false);
		_bg.gameObject.SetActive(false);
		_bgShadow.gameObject.SetActive(false);
		UIComponentManager.Instance.AlphaFading.FadeTo(new Color(0f, 0f, 0f, 0f),
                                                         0.8f, ignoreTimescale: true, fadeFinishedCallback: null);
	
		_summonChest = Utils.InstantiatePrefab("SummonChestView", null, Vector3.zero).GetComponent<SummonChestViewScript>();
		_summonChest.LaunchAnimation(_lootList, CurrentModel, this);
	}
	
	// Crystals

	private long _totalToHave;
	/// <summary>
	/// Crystals still needed; _totalToHave is the price and each picked colour takes one off.
	/// </summary>
	private long _totalRemainingToHave;
	/// <summary>
	/// One flag per colour; a colour counts at most once toward the price.
	/// </summary>
	private bool _redUsed;
	private bool _greenUsed;
	private bool _blueUsed;
	/// <summary>
	/// Owned count of each colour, read when the crystal zone opens.
	/// </summary>
	private long _redCounter;
	private long _greenCounter;
	private long _blueCounter;
	/// <summary>
	/// Price point the crystal zone is working on; debited and summoned once enough crystals are
	/// picked.
	/// </summary>
	private GachaPricePoint _crystalpricept;

	/// <summary>
	/// Show the zone for using cristal.
	/// </summary>
	/// <param name="b">try to open or close the Use cristal zone</param>
	/// <param name="animate">if set to <c>true</c> animate.</param>
	/// 
	private void ShowCrystalZone(bool b, bool animate = true)
	{
		// No Animation Path
		if (animate == false)
		{
			// Without animation both zones swap at once and reset to their resting positions.
			_useCristalZone.SetActive(b);
			_selectionZone.SetActive(!b);
			_useCristalZone.transform.localPosition = Vector3.zero;
			_selectionZone.transform.localPosition = Vector3.zero;
		}
		// Animation
		else
		{
			if (b == true)
			{
				// Incoming zone starts one zone height below; the outgoing one slides 960 left
				// over 0.2 s and is deactivated, then the incoming one rises over 0.2 s after that
				// delay.
				_useCristalZone.gameObject.SetActive(true);
				_useCristalZone.transform.localPosition = new Vector3(0, -(_useCristalZone.transform as RectTransform).rect.height, 0);
				_selectionZone.transform.localPosition = Vector3.zero;

				// The completion lambda uses a local copy of the field.
				var _selectionZone_tmp = _selectionZone;
				_selectionZone.transform.DOLocalMoveX(-960, 0.2f).SetEase(Ease.OutQuad).OnComplete(()=>{_selectionZone_tmp.SetActive(false);});
				_useCristalZone.transform.DOLocalMoveY(0, 0.2f).SetDelay(0.2f).SetEase(Ease.OutQuad);
			}
			else
			{
				_selectionZone.gameObject.SetActive(true);
				_useCristalZone.transform.localPosition = Vector3.zero;
				_selectionZone.transform.localPosition = new Vector3(0, -(_selectionZone.transform as RectTransform).rect.height, 0);

				var _useCristalZone_tmp = _useCristalZone;
				_useCristalZone.transform.DOLocalMoveX(-960, 0.2f).SetEase(Ease.OutQuad).OnComplete(()=>{_useCristalZone_tmp.SetActive(false);});
				_selectionZone.transform.DOLocalMoveY(0, 0.2f).SetDelay(0.2f).SetEase(Ease.OutQuad);
			}
		}

		// Activate Crystal put disable price ?
		Utils.SetInputEventsEnables(_useCristalZone, true);
	}

	/// <summary>
	/// Configured the user interface regarding to the choosen pricept.
	/// </summary>
	/// <param name="pricept">Pricept.</param>
	private void ConfigureCrystalZone(GachaPricePoint pricept)
	{
		// Buttons come back here so the crystal buttons and the back button can take clicks.
		EnableSummonMenuButtons(); // make sure we can cancel

		// The price is the number of crystals to pick; a picked colour counts as one no matter its
		// stock.
		_totalToHave = pricept.price; 
		_totalRemainingToHave = _totalToHave;
		_crystalpricept = pricept;
		_redCounter = OfferManager.Instance.CountValuable(_redCristal);
		_greenCounter = OfferManager.Instance.CountValuable(_greenCristal);
		_blueCounter = OfferManager.Instance.CountValuable(_blueCristal);

		// A price of 3 needs one of each colour, so it is paid at once if all three are owned, or
		// refused with a message, without opening the zone.
		if (_totalToHave == 3)
		{
			if ((_redCounter > 0) && (_greenCounter > 0) && (_blueCounter > 0))
			{
				_redUsed = true; _greenUsed = true; _blueUsed = true;
				CrystalSummonValidated();
			}
			else
			{
				PopUpManager.Instance.ShowImageMessage("summonmenu_notenoughcristal_title", "summonmenu_notenoughcristal_body",
				                                       Utils.ItemTextureFromId("Cristal"), 300f, false, "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp);
			}
		}
		else
		{
			// Any other price opens the zone with nothing picked.
			_redUsed   = false;
			_greenUsed = false;
			_blueUsed  = false;
			_numberCrystalText.text = string.Format(LocalizationManager.Instance.Localize("summonmenu_numbercrystaltosummon", _totalToHave), _totalToHave);
			UpdateCrystalCounters();
			ShowCrystalZone(true);
		}
	}

	/// <summary>
	/// Clears the picks but keeps the price, so the zone is ready for another try after a failed
	/// sync.
	/// </summary>
	private void ResetCristalCounters()
	{
		_totalRemainingToHave = _totalToHave;
		_redUsed   = false;
		_greenUsed = false;
		_blueUsed  = false;
		_numberCrystalText.text = string.Format(LocalizationManager.Instance.Localize("summonmenu_numbercrystaltosummon", _totalToHave), _totalToHave);
		UpdateCrystalCounters();
	}

	/// <summary>
	/// Clears picks and price, then closes the zone.
	/// </summary>
	private void OnCristalBackClicked()
	{
		_redUsed   = false;
		_greenUsed = false;
		_blueUsed  = false;
		_totalToHave = 0;
		_totalRemainingToHave = _totalToHave;
		_crystalpricept = null;
		ShowCrystalZone(false);
		// For Deeplink
		if (_backButtonCallBack != null)
		{
			// A pending back action from GoBackAction runs once the zone is closed and is then
			// dropped.
			_backButtonCallBack(null);
			_backButtonCallBack = null; 
		}
	}
	
	/// <summary>
	/// Update the UI for the user interface regarding to the counter count.
	/// </summary>
	private void UpdateCrystalCounters()
	{
		// Each stock shown leaves out the crystal being picked: 4 red with red picked shows 3.
		_remainingCrystal.text = string.Format(LocalizationManager.Instance.Localize("summonmenu_remainingcrystaltosummon", _totalRemainingToHave), _totalRemainingToHave);
		_redStockText.text = string.Format(LocalizationManager.Instance.Localize("summonmenu_remainingcrystalinstock"), (_redCounter - ((_redUsed == true) ? 1 : 0)));
		_greenStockText.text = string.Format(LocalizationManager.Instance.Localize("summonmenu_remainingcrystalinstock"), (_greenCounter - ((_greenUsed == true) ? 1 : 0)));
		_blueStockText.text = string.Format(LocalizationManager.Instance.Localize("summonmenu_remainingcrystalinstock"), (_blueCounter - ((_blueUsed == true) ? 1 : 0)));
		_tickRed.gameObject.SetActive(_redUsed);
		_tickGreen.gameObject.SetActive(_greenUsed);
		_tickBlue.gameObject.SetActive(_blueUsed);
	}

	/// <summary>
	/// Raises the click on use crystal event.
	/// </summary>
	/// <param name="buttonName">Button name.</param>
	private void OnClickOnUseCrystal(string buttonName)
	{
		// A colour toggles only if at least one is owned; otherwise its "not enough" message
		// opens.
		if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
		{
			bool allOk = true;
			switch (buttonName)
			{
				case "RedCristal": 
				if (_redCounter > 0)
				{
					_redUsed = !_redUsed;
				}
				else
				{
					allOk =false;
				}
				break;
				case "GreenCristal": 
				if (_greenCounter > 0)
				{
					_greenUsed = !_greenUsed;
				}
				else
				{
					allOk =false;
				}
				break;
				case "BlueCristal":  
				if (_blueCounter > 0)
				{
					_blueUsed = !_blueUsed;
				}
				else
				{
					allOk =false;
				}
				break;
			}
			
			if (allOk == false)
			{
				// The key is built from the lowercased button name, for example
				// "summonmenu_notenoughredcristal_title".
				string name = buttonName.ToLower();
				PopUpManager.Instance.ShowImageMessage("summonmenu_notenough" + name + "_title", "summonmenu_notenough" + name + "_body",
				                                       Utils.ItemTextureFromId(buttonName), 300f, false, "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp);
			}
			else
			{
				CrystalSummonValidated();
				UpdateCrystalCounters();
			}
		}
		else
		{
			PopUpManager.Instance.ShowMessage("need_connection_title", "need_connection_body", "need_connection_button", -1.0f, PopUpManager.EPopUpAnimation.ScaleUp);
		}
	}

	/// <summary>
	/// Raises the crystal summon validated event.
	/// </summary>
	private void CrystalSummonValidated()
	{
		// Remaining = price minus picked colours; with price 2, picking red and blue gives 0, and
		// unpicking one brings it back to 1.
		_totalRemainingToHave = _totalToHave - ((_redUsed == true ? 1 : 0) + (_greenUsed == true ? 1 : 0) + (_blueUsed == true ? 1 : 0));
		if (_totalRemainingToHave == 0)
		{
			// At zero, the buttons are locked, progression is snapshotted, and each colour is
			// debited 1 if picked or 0 if not, before the summon.
			DisableSummonMenuButtons();
			// recuperate Progression status
			_tempProgression = null;
			_tempProgression = new PlayerProgessBeforeGacha(ProgressionManager.Instance.PlayerProgression);
			
			//Cout all items - do not TrackResource since it will be done in summon meyhod
			OfferManager.Instance.DebitValuable(new Valuable(ValuableType.SpecialItem, (_redUsed == true ? 1 : 0), "RedCristal"), CurrentModel.id + "-" + _crystalpricept.price, true);
			OfferManager.Instance.DebitValuable(new Valuable(ValuableType.SpecialItem, (_greenUsed == true ? 1 : 0), "GreenCristal"), CurrentModel.id + "-" + _crystalpricept.price, true);
			OfferManager.Instance.DebitValuable(new Valuable(ValuableType.SpecialItem, (_blueUsed == true ? 1 : 0), "BlueCristal"), CurrentModel.id + "-" + _crystalpricept.price, true);
			
			// Generate loot and receive it - save
			SummonAction(_crystalpricept);
		}
	}

	/// <summary>
	/// Return form summon animation to the low poly version
	/// </summary>
	public void ReturnToSummon()
	{
		// Restores the menu before the chest view is destroyed below.
		EnableMenuZone(true);

		// To avoid useless click
		if (TutorialManager.Instance.StateIs(TutorialStep.GachaRail))
		{
			// In the GachaRail tutorial the content stops taking input and the tutorial is told
			// the player is back.
			Utils.SetInputEventsEnables(_content, false);
			TutorialManager.Instance.OnReturnOnSummonMenu();
		}
		Destroy(_summonChest.gameObject);

		// Challenges on return from summon
		if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
		{
			// Challenges advance only once the tutorial is complete; generic counts take the
			// summoned number, while per-type ones take the price point's loot amount and index.
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("SummonMonster", SummonedMonsters);
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("Summon_" + CurrentModel.id, SummonedMonsters, refresh: true);
			switch (CurrentModel.type)
			{
				case GachaType.HardCurrency:
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("PremiumSummonMonster", _chosenPricept.lootAmount);
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("BuyGatcha_Diamond_" + _priceptIndex, 1, refresh: true); 
					break;
				case GachaType.SpecialItem:
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("RingSummonMonster", _chosenPricept.lootAmount);
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("BuyGatcha_FriendCoin_" + _priceptIndex, 1, refresh: true);  
					break;
				case GachaType.Cristal:
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("CrystalSummonMonster", _chosenPricept.lootAmount);
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("BuyGatcha_Crystal_" + _priceptIndex, 1, refresh: true); 
					break; 
			}
		}

		if (_consumeOneTimePromotion)
		{
			// After a one-time promotion is used, the model list is reloaded and the current index
			// redrawn without a tab switch.
			_models = GachaManager.Instance.GetDisplayedGachas(SummonContext);
			PreloadGachaImages();
			LoadingManager.Instance.WaitEverythingLoaded(NewGachaLoaded);
		}
	}
	#endregion

	/// <summary>
	/// Height of the content rect when it is set, else the base value.
	/// </summary>
	public override float ContentHeight
	{
		get 
		{
			if (_content != null)
			{
				return (_content.transform as RectTransform).rect.height;
			}

			return base.ContentHeight;
		}
	}

	public override bool NeedHeader 
	{
		get { return false; }
	}

	public override bool NeedFooter
	{
		// Footer only for the "Main" context.
		get { return SummonContext == "Main"; }
	}

	public override void GoBackAction(CallbackInvoker.EventCallback callBAck)
	{
		// Escape prevent leaving the scene with open crystal selection
		if (_selectionZone.gameObject.activeSelf == true)
		{
			// With the offer buttons showing, back works as usual; with the crystal zone open,
			// back only closes the zone and keeps the callback for OnCristalBackClicked.
			base.GoBackAction(callBAck);
		}
		else
		{
			// close cristal pannel
			_backButtonCallBack = callBAck;
			OnCristalBackClicked();
		}
	}
}

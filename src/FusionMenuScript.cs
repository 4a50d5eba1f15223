/*
 * Runs a fusion screen where one target monster and up to five fuel monsters are picked from a
 * paged inventory box, and the player's coins are shown against the fusion cost. Start resolves
 * the layout once, wires the buttons and grid click events to abstract handlers that subclasses
 * implement, and then calls Initialize to clear the target and the fuel. The shared selection
 * state is _target, the five-slot _monsters array and _fuelGrid; UpdateTicks reads it to mark
 * inventory cards. SwapZones slides between the fusion zone and a result zone. The nested
 * ResultZone stages the 3D result scene, with its tweens tagged by the ids Phase1, Phase2 and
 * Phase3.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public abstract class FusionMenuScript : MenuMonoBehaviour
{
	[SerializeField] protected RectTransform _TitleZone;
	[SerializeField] protected RectTransform _TargetZone;
	[SerializeField] protected RectTransform _FuelZone;
	[SerializeField] protected RectTransform _MonsterBoxZone;
	[SerializeField] protected RectTransform _FooterZone;
	/// <summary>
	/// ResolveComponents sets this field, and its non-null value is what makes later calls to that
	/// method do nothing.
	/// </summary>
	protected RectTransform _fuelGridSlot;

	[SerializeField] protected Text _gold;
	[SerializeField] protected Text _neededGold;

	[SerializeField] protected Transform _fusionZone;
	protected Transform _resultZone;

	[SerializeField] public Button FuseButton;
	[SerializeField] public Button BackButton;

	/// <summary>
	/// While true, GoBackAction(callback) does not navigate and calls the callback at once with
	/// null.
	/// </summary>
	protected bool _isInAnimationZone;

	/// <summary>
	/// Chooses which child ResolveResultZones binds as _resultZone, so it must be set before the
	/// first ResolveComponents call.
	/// </summary>
	protected bool isUsingSecondaryResultZone;

	public MonsterGrid TargetMonsterGrid { get { return _targetMonsterGrid; } }
	protected MonsterGrid _targetMonsterGrid;
	public MonsterGrid TargetFuelGrid { get { return _fuelGrid; } }

	protected MonsterGrid _fuelGrid;
	public MonsterBox InventoryBox { get { return _inventoryBox; } }
	protected MonsterBox _inventoryBox;
	protected PlayerMonster _target;

	protected abstract void InventoryClicked (MenuMonsterCardScript senderCard, MonsterGrid gridSource);
	protected abstract void FuelGridClicked (MenuMonsterCardScript senderCard, MonsterGrid gridSource);
	protected abstract void TargetClickedEvent (MenuMonsterCardScript senderCard, MonsterGrid gridSource);
	protected abstract void Fusion ();
	public abstract int FusionCost ();

	/// <summary>
	/// Fuel slots, where null means an empty slot; FoodCount and AnimCards both assume exactly five
	/// entries.
	/// </summary>
	protected PlayerMonster [] _monsters = new PlayerMonster[5];

	protected PlayerMonster Target{ get { return _target; } }
	protected PlayerMonster [] Monsters{ get { return _monsters; } }

	/// <summary>
	/// Counts the filled slots, so {a, null, b, null, null} gives 2.
	/// </summary>
	protected int FoodCount {
		get{ 
			int nb = 0;
			for (int i = 0; i < 5; i++) {
				if (_monsters [i] != null)
					nb++;
			}
			return nb;
		}
	}
	protected UnityEngine.UI.Image _bg;
	private Camera _cam;

	/// <summary>
	/// ResolveComponents must run before _resultZone is hidden, and UpdateDisplay calls the
	/// subclass's FusionCost. Events are subscribed only here, so Initialize can be called again
	/// without doubling the handlers.
	/// </summary>
	protected virtual void Start ()
	{
		_isInAnimationZone = false;
		ResolveComponents ();
		_resultZone.gameObject.SetActive (false);

		BackButton.onClick.AddListener (GoBackAction);
		FuseButton.onClick.AddListener (Fusion);
		UpdateDisplay ();

		_targetMonsterGrid.CardClickedOnGrid += TargetClickedEvent;
		_fuelGrid.CardClickedOnGrid += FuelGridClicked;
		_inventoryBox.Grid.CardClickedOnGrid += InventoryClicked;
		_inventoryBox.PageChanged += HandlePageChanged;


		Initialize ();
		updateReadystate (true);
	}

	protected virtual void HandlePageChanged (object sender, System.EventArgs e)
	{
		UpdateTicks ();
	}

	/// <summary>
	/// With resetTarget false, the existing _target is bound again to the single target card as
	/// Available instead of being cleared. The ResolveComponents call is a no-op once the layout
	/// exists. EmptyFuel runs last and refreshes the gold display and the ticks as well.
	/// </summary>
	public void Initialize (bool setMonsterBoxFirstPage = true, bool resetTarget = true)
	{
		ResolveComponents ();

		if (resetTarget) {
			_targetMonsterGrid.SetCard (0, null);
			_target = null;
		} else {
			MenuMonsterCardScript card = _targetMonsterGrid.GetCard(0);
			card.SetMonster(_target, false, false, MonsterFusability.Available, true);
		}

		_inventoryBox.UpdateCardList (ProgressionManager.Instance.PlayerData.MonstersInventory, ProgressionManager.Instance.PlayerData.FavoriteSorting, false, true, false, false,true,setMonsterBoxFirstPage);
		EmptyFuel ();
	}

	protected virtual void UpdateFuelGrid(){

	}

	/// <summary>
	/// Marks each visible inventory card with two flags: whether it is the target, and whether it
	/// is in the fuel grid. HandlePageChanged calls this so that a newly shown page reflects the
	/// current selection.
	/// </summary>
	protected virtual void UpdateTicks()
	{
		for (int i = 0; i < _inventoryBox.Grid.Length; i++)
		{

			MenuMonsterCardScript card = _inventoryBox.Grid.GetCard(i);
			if (card != null)
			{
				card.SetTicked(_target == card.PlayerMonster, _fuelGrid.Contains(card.PlayerMonster));
			}
		}
	}

	public override void GoBackAction ()
	{
		base.GoBackAction ();
	}

	/// <summary>
	/// Stores the callback before the base navigation runs. During an animation the callback gets
	/// null, and nothing else happens.
	/// </summary>
	public override void GoBackAction (CallbackInvoker.EventCallback callBAck)
	{
		if(!_isInAnimationZone) {
			_backButtonCallBack = callBAck;

			GoBackAction ();

		} else {
			callBAck(null);
		}

	}

	/// <summary>
	/// Resolves the result zone's. 
	/// </summary>
	public void ResolveResultZones(){
		if (!isUsingSecondaryResultZone) {
			_resultZone = transform.FindChild ("ResultZone");
		} else {
			_resultZone = transform.FindChild("SecondaryResultZone");
		}
	}
	/// <summary>
	/// Resolves the components.
	/// </summary>
	protected virtual void ResolveComponents ()
	{
		// The whole body runs only on the first call, guarded by _fuelGridSlot.
		if(_fuelGridSlot == null) {

			ResolveResultZones();


			RectTransform gridSlot = _TargetZone.FindChild ("GridSlot") as RectTransform;
			// The target grid is a 1x1 grid built in the target zone's GridSlot child, so index 0
			// is the only target card.
			_targetMonsterGrid = Utils.InstantiatePrefab ("MonsterGrid", gridSlot, Vector3.zero).GetComponent<MonsterGrid> ();
			_targetMonsterGrid.SetSlotPrefab ("CardSlotFusionTarget");
			_targetMonsterGrid.InitializeGrid (1, 1);

			_fuelGridSlot = _FuelZone.FindChild ("FoodSlot") as RectTransform;

			_inventoryBox = Utils.InstantiatePrefab ("MonsterBox", _MonsterBoxZone, Vector3.zero).GetComponent<MonsterBox> ();

			InitMonsterBox();
			// Copies the fitted box size onto its zone before the vertical layout, so the layout
			// stacks the real height.
			_MonsterBoxZone.sizeDelta = (_inventoryBox.transform as RectTransform).sizeDelta;

			
			Utils.AutoVerticalLayout (ContentHeight / MenuManager.ReScaleFactor, _TitleZone.rect.height, _FooterZone.rect.height, new RectTransform[]{ _TargetZone, _FuelZone, _MonsterBoxZone });
			
			
			_bg = Utils.FindComponent<UnityEngine.UI.Image> ("Canvas/MenuView/BG/MainBG");
			_cam = Utils.FindComponent<Camera> ("3DOverlayCamera");
		}
	}

	private void InitMonsterBox ()
	{
		float titleHeight = _TitleZone.rect.height;
		float targetHeight = _TargetZone.rect.height;
		float fuelHeight = _FuelZone.rect.height;
		float footerHeight = _FooterZone.rect.height;

		// With a content height of 1600, a scale factor of 1 and zone heights of 100, 300, 200 and
		// 100, the box gets 900, and 980 is passed after adding 80.
		float monsterBoxHeight = ContentHeight / MenuManager.ReScaleFactor - titleHeight - targetHeight - fuelHeight - footerHeight;

		_inventoryBox.InitializeAndFitIn (monsterBoxHeight + 80f, 5);
	}

	public void UpdateDisplay ()
	{

		// The cost turns red only when coins are strictly below it: 400 coins against 500 is red,
		// and 500 against 500 is black.
		int cost = FusionCost();

		SetGold (ProgressionManager.Instance.PlayerProgression.Coins);
		SetNeededGold(cost, ProgressionManager.Instance.PlayerProgression.Coins < cost);

	}
	public void SetGold (long golds) {

		_gold.text = golds.ToString();
		BestFitStaticFont.UpdateFontSize(_gold);
	}

	public void SetNeededGold (long golds, bool red) {

		_neededGold.text = golds.ToString();

		_neededGold.color = red ?   Color.red : Color.black;
		BestFitStaticFont.UpdateFontSize(_neededGold);
	}

	/// <summary>
	/// Slides the fusion zone out and the result zone in, fades the background to black, and then
	/// calls UpdateResult with the fusion zone.
	/// </summary>
	protected void SwapToResult()
	{
		RectTransform oldMenu = _fusionZone.transform as RectTransform;
		RectTransform newMenu = _resultZone.transform as RectTransform;
		
		SwapZones (oldMenu, newMenu, true, true);
	}

	/// <summary>
	/// The reverse of SwapToResult: the result zone is passed as the outgoing menu, so UpdateMenu
	/// receives and hides it.
	/// </summary>
	protected virtual void SwapToMenu()
	{
		FrameRateController.Instance.Mode = FrameRateMode.Automatic;
		FrameRateController.Instance.DeclareActivity(3);

		SoundManager.instance.FadeMusicVolumeControl (1,0.3f);
		RectTransform oldMenu = _fusionZone.transform as RectTransform;
		RectTransform newMenu = _resultZone.transform as RectTransform;
		
		SwapZones (newMenu, oldMenu, false, false);
	}

	/// <summary>
	/// The incoming menu starts one of its own widths to the right and tweens to (0,0). The
	/// outgoing menu moves that same width to the left and keeps its y. For a width of 750, the new
	/// menu goes from (750,0) to (0,0) and the old one to (-750,y), both in 0.2s.
	/// </summary>
	protected void SwapZones(RectTransform oldMenu, RectTransform newMenu, bool hideBg, bool callresult) {

		Vector2 newMenuLimit = new Vector2 (0, 0);
		Vector2 newMenuStart = new Vector2 (newMenu.rect.width, newMenuLimit.y);
		Vector2 oldMenuTargetPos = new Vector2 (newMenuLimit.x - newMenu.rect.width, oldMenu.anchoredPosition.y);

		newMenu.anchoredPosition = newMenuStart;
		newMenu.gameObject.SetActive(true);

		DOTween.To (() => newMenu.anchoredPosition, val => newMenu.anchoredPosition = val, newMenuLimit, 0.2f).SetEase(Ease.OutQuad);
		Tween screenAnim = oldMenu.DOAnchorPos (oldMenuTargetPos, 0.2f).SetEase(Ease.OutQuad);
		// The outgoing zone's object is captured so that the completion callback deactivates that
		// zone.
		GameObject tmpGO = oldMenu.gameObject;
		if (callresult) {
			screenAnim.OnComplete (() => {
				UpdateResult(tmpGO);
			});
		} else {
			screenAnim.OnComplete (() => {
				UpdateMenu(tmpGO);
			});
		}
		// Hiding fades the background to black. Otherwise it is reactivated first, because
		// UpdateResult turned it off, and then faded to grey.
		if (hideBg) {
			_bg.DOColor (new Color (0f, 0f, 0f), 0.3f);
		} else {
			_bg.gameObject.SetActive(true);
			_bg.DOColor (new Color (0.5f, 0.5f, 0.5f), 0.3f);
		}
	}

	/// <summary>
	/// Completes the background colour tween and kills this object's tweens, then turns the overlay
	/// camera off and re-enables input on the fusion zone.
	/// </summary>
	protected virtual void UpdateMenu(GameObject zoneGo)
	{
		KillTweens ();
		_cam.enabled = false;
		zoneGo.SetActive(false);
		Utils.SetInputEventsEnables (_fusionZone.gameObject, true);
	}
	/// <summary>
	/// Runs once the fusion zone has slid off, hiding both that zone and the background that faded
	/// to black.
	/// </summary>
	protected virtual void UpdateResult(GameObject zoneGo)
	{
		zoneGo.SetActive(false);
		_bg.gameObject.SetActive(false);
	}

	protected virtual void KillTweens()
	{
		DOTween.Complete (_bg);
		
		
		this.KillAllTweens ();
	}
	
	
	/// <summary>
	/// Clears the grid and the array together so they stay in step, then refreshes the cost and the
	/// ticks so that inventory cards lose their fuel marks.
	/// </summary>
	protected void EmptyFuel ()
	{
		// Then empty the grid
		_fuelGrid.SetFromList (null);


		// Empty the monsters
		for (int i = 0; i < _monsters.Length; i++)
		{
			_monsters[i] = null;
		}

		UpdateDisplay();
		UpdateTicks();


	}

	/// <summary>
	/// Gets a value indicating whether this instance need header.
	/// </summary>
	/// <value><c>true</c> if this instance need header; otherwise, <c>false</c>.</value>
	public override bool NeedHeader {
		get {
			return false;
		}
	}
	/// <summary>
	/// Gets a value indicating whether this instance need footer.
	/// </summary>
	/// <value><c>true</c> if this instance need footer; otherwise, <c>false</c>.</value>
	public override bool NeedFooter {
		get {
			return false;
		}
	}
	
	protected void AnimateCards(MenuMonsterCardScript senderCard, MenuMonsterCardScript card, bool disableTargetCard = true)
	{
		GhostMonsterCard.ShowGhostMonsterCard(senderCard, card, disableTargetCard);
	}


	/// <summary>
	/// Holds the result scene's objects and animations; subclasses supply the rest of the flow.
	/// </summary>
	public abstract class ResultZone {
		public GameObject _monsterGameObject;
		public Button _bigButton;

		public EnnemyScript _monsterImage;
		public GameObject _monsterCenter;
		protected GameObject _infiniteLevelUp;
		protected Camera _cam;
		private Sequence _cardAnimSeq;
		public GameObject _shine;

		protected PlayerMonster _monster;

		public List<FusionCardScript> _fusionCards = new List<FusionCardScript> ();

		/// <summary>
		/// Kept so that SkipFusion can kill the camera moves that ShowMonster started.
		/// </summary>
		private Tweener _initCameraTweener;
		private Tweener _finalCameraTweener;

		/// <summary>
		/// SkipFusion sets this and InitFusionMenu clears it; AnimCards returns 0 without spawning
		/// cards while it is set.
		/// </summary>
		protected bool _isSkipped;

		public virtual void ResolveGameObjects (GameObject resultGO)
		{
			// Runs only on the first call, because _bigButton is null until then.
			if (_bigButton == null) {
				_bigButton = Utils.FindComponent<Button> (resultGO, "BigButton");
				_bigButton.onClick.AddListener (SkipFusion);

				_cam = Utils.FindComponent<Camera> ("3DOverlayCamera");
				float targetFOV = 35;
				float screenRatio = (float)Screen.width / (float)Screen.height;
				// The field of view is divided by width over height, so a 750x1334 portrait screen
				// (ratio about 0.562) gets about 62.3.
				_cam.fieldOfView = targetFOV / screenRatio;
			}

		}
		
		/// <summary>
		/// Needs ResolveGameObjects first for _bigButton and _cam. Each call instantiates a new
		/// monster, which stays inactive until ShowMonster. The listener is removed and added again
		/// so SkipFusion is attached exactly once, even after a skip removed it.
		/// </summary>
		public virtual void InitFusionMenu ()
		{
				
			_isSkipped = false;
			//Monster Appearance
			
			_monsterGameObject = Utils.InstantiatePrefab ("FusionMonster", null, new Vector3 (0, 0, 0));
			_monsterGameObject.SetActive (false);
			_bigButton.onClick.RemoveAllListeners ();
			_bigButton.onClick.AddListener (SkipFusion);
			_monsterImage = Utils.FindComponent<EnnemyScript> (_monsterGameObject, "Ennemy");
			_monsterImage.CameraGameObject = _cam.gameObject;
			
			SpriteRenderer monsterSR = Utils.FindComponent<SpriteRenderer> (_monsterImage.gameObject,"EnnemyRoot/EnnemySprite");
			// Starts the sprite fully transparent black.
			monsterSR.color = new Color (0f, 0f, 0f, 0f);
			_monsterCenter = _monsterGameObject.transform.FindChild ("EnemyCenter").gameObject;
			
			//Infinite Levelup
			_infiniteLevelUp = _monsterGameObject.transform.FindChild("InfiniteLevelUp").gameObject;         
			_infiniteLevelUp.SetActive(false);
			
			//Shine
			_shine = _monsterGameObject.transform.FindChild("PentacleSlot/Shine").gameObject;
			_shine.SetActive(false);
			_cam.enabled = true;
		}
		
		public void ShowMonster ()
		{
			// The camera starts at (0,40,-28). After 0.3s it moves to (0,0,-28) over 1s, and at
			// 1.3s it moves to (0,centerY,-16) over 3s. Both moves are tagged Phase1.
			float camOffset = -28f;
			float camFinalOffset = -16;
			
			_cam.transform.localPosition = new Vector3 (0, 40, camOffset);
			_monsterGameObject.SetActive (true);
			
			float centerPos = _monsterImage.MonsterCenterY;
			
			// Zoom in on monster
			_initCameraTweener = _cam.transform.DOLocalMove (new Vector3 (0, 0, camOffset), 1f).SetEase (Ease.OutQuad).SetDelay (0.3f).SetId ("Phase1");
			_finalCameraTweener = _cam.transform.DOLocalMove (new Vector3 (0, centerPos, camFinalOffset), 3f).SetEase (Ease.InOutQuad).SetDelay (1.3f).SetId ("Phase1");
			
		}
		
		public void HideMonster ()
		{
			Vector3 camPos = _cam.transform.localPosition;
			// Pans the camera 30 units toward negative x over 1s after a 0.3s delay, tagged
			// Phase3.
			_cam.transform.DOLocalMove (new Vector3 (camPos.x - 30,camPos.y,camPos.z), 1f).SetEase (Ease.Linear).SetDelay (0.3f).SetId ("Phase3");
		}
		
		public void DestroyMonster ()
		{

			UnityEngine.Object.Destroy (_monsterGameObject);
		}
		

		
		/// <summary>
		/// Kills the camera tweens and completes and kills every Phase1 tween. It then snaps the
		/// camera to the end pose of ShowMonster and destroys every fusion card still alive.
		/// </summary>
		public virtual void SkipFusion ()
		{
			_isSkipped = true;
			
			_bigButton.onClick.RemoveListener (SkipFusion);
			DOTween.Kill (_initCameraTweener);
			
			DOTween.Kill (_finalCameraTweener);
			DOTween.Kill ("Phase1", true);

			float centerPos = _monsterImage.MonsterCenterY;
			_cam.transform.localPosition = new Vector3 (0,centerPos,-16);
			// Clear cards
			for (int i = 0; i < _fusionCards.Count; i++) {
				if (_fusionCards[i] != null)
				{
					Utils.KillAllTweens(_fusionCards[i].transform);
					UnityEngine.Object.Destroy(_fusionCards[i].gameObject);
				}
			}
		}
		
		public virtual void SetMonster (PlayerMonster monster)
		{
			_monster = monster;
			// The image receives an NPCMonster built from the player monster.
			_monsterImage.Monster = new NPCMonster(monster);
		}
		
		
		public void ShowLevelUpBackground ()
		{

			
			float aspect = (float)Screen.width / (float)Screen.height;
			float ipadRatio = 0.625f;
			float maxZ = 1.47f;
			float gap = 0.75f - ipadRatio;
			
			
			float targetZ = maxZ;
			if (aspect > ipadRatio) {
				float ratio = (aspect - ipadRatio) / gap;
				targetZ = maxZ + ratio * (-0.12f - maxZ);
			}
			
			// Each level-up renderer starts transparent and fades to white over 0.3s, tagged
			// Phase2.
			_infiniteLevelUp.SetActive(true);
			
			Renderer[] levelUpRenderers = _infiniteLevelUp.transform.GetComponentsInChildren<Renderer>();
			
			foreach (Renderer r in levelUpRenderers)
			{
				r.material.color = new Color(0f, 0f, 0f, 0f);
				r.material.DOColor(Color.white, 0.3f).SetId("Phase2");
			}
		}

		/// <summary>
		/// Fades every renderer to black over the duration after the delay, and deactivates the
		/// object when the fades end. It returns the duration so the caller can schedule what
		/// follows. The null check covers the object being destroyed first.
		/// </summary>
		public float HideLevelUpBackground (float delay = 0f, float duration = 1f)
		{
			float returnValue = duration;
			
			Renderer[] levelUpRenderers = _infiniteLevelUp.transform.GetComponentsInChildren<Renderer>();
			
			foreach (Renderer r in levelUpRenderers)
			{
				GameObject tmpLevelUpGO = _infiniteLevelUp;
				r.material.DOColor(Color.black, duration).SetDelay(delay).OnComplete(() => {
					if (tmpLevelUpGO != null) {
						tmpLevelUpGO.SetActive(false);
					}
				}).SetId("Phase3");
			}
			
			return returnValue;
		}

		/// <summary>
		/// Returns rich text; (10,15,20) gives 15 followed by a green (+5) and a grey / 20. When
		/// the values are equal, the delta is left out.
		/// </summary>
		public string FormatValue(int oldval, int newval, int maxval)
		{
			int stat = (newval - oldval);
			
			if (stat != 0) 
			{
				return string.Format("<color=black>{0}</color> <color=#00AA00>(+{1})</color> <color=#AAAAAA>/ {2}</color>",
				                     newval, stat, maxval);
			} else {
				return string.Format("<color=black>{0}</color> <color=#AAAAAA>/ {1}</color>",
				                     newval, maxval);
			}
		}
		
		public string FormatValue(int val)
		{
			
			return string.Format("<color=black>{0}</color>",
			                     val);
		}
		
		public string FormatValue(int oldval, int newval)
		{
			int stat = (newval - oldval);
			
			if (stat != 0) 
			{
				return string.Format("<color=black>{0}</color> <color=#00AA00>(+{1})</color>",
				                     newval, stat);
			} else {
				return string.Format("<color=black>{0}</color>",
				                     newval);
			}
		}

		/// <summary>
		/// Each non-null entry among the first five spawns a card under the monster center. Its
		/// radius shrinks from 17 to a random 3–4 over 3s, and its speed rises from 4–8 to 10–20
		/// over 4s, starting at that card's timer. The card is absorbed 4s later. With three cards,
		/// they start at 0, 0.4 and 0.8 and are absorbed at 4, 4.4 and 4.8. The monster rotation
		/// starts at 1.2, and the method returns 5.2.
		/// </summary>
		public float AnimCards(PlayerMonster [] food)
		{
			_cardAnimSeq = DOTween.Sequence ();
			float timer = 0;
			
			_cardAnimSeq.SetId("Phase1");
			
			if (_isSkipped) {
				return 0;
			}
			
			for (int i = 0; i < 5; i++)
			{
				if (food[i] != null)
				{
					FusionCardScript card = Utils.InstantiatePrefab("ScreenPrefabs/FusionCard", _monsterCenter.transform, Vector3.zero).GetComponent<FusionCardScript>();
					
					float maxRadius = 17;
					float endRadius = UnityEngine.Random.Range(3f, 4f);
					float speed1 = UnityEngine.Random.Range(4f, 8f);
					float speed2 = UnityEngine.Random.Range(10f, 20f);
					
					_fusionCards.Add (card);
					
					card.SetMonster(food[i], true);
					card.transform.localScale = new Vector3(0.01f, 0.01f, 1.00f);
					// For three cards, t is 2.2, 1.8 and 1.4.
					card.t = 2.2f - timer;
					card.Radius = maxRadius;
					
					
					
					
					_cardAnimSeq.Insert(timer, DOTween.To(() => card.Radius, val => card.Radius = val, endRadius, 3).SetEase(Ease.OutQuad));
					card.Speed = speed1;
					_cardAnimSeq.Insert(timer, DOTween.To(() => card.Speed, val => card.Speed = val, speed2, 4).SetEase(Ease.OutQuad));
					
					// Copies the loop's card into its own variable for the absorb callback.
					FusionCardScript tmpFCS = card;
					_cardAnimSeq.InsertCallback(timer + 4f, () => CardMonsterKill (tmpFCS));
					card.RotY = UnityEngine.Random.Range(-10f, 10f);
					card.RotX = UnityEngine.Random.Range(-10f, 10f);
					
					timer += 0.4f;
				}
				
				
			}
			
			
			Quaternion monsterRot = new Quaternion ();
			monsterRot.eulerAngles = new Vector3(25, 0, 20);
			// The rotation is reset to identity so each run turns from rest to the Euler angles
			// (25,0,20) over 4s.
			_monsterCenter.transform.localRotation = Quaternion.identity;
			
			_cardAnimSeq.Insert(timer, _monsterCenter.transform.DOLocalRotate(monsterRot.eulerAngles, 4f).SetEase(Ease.Linear));
			
			GameObject tmpGo = _shine;
			// Shows the shine at a fixed 5s, whatever the number of cards.
			_cardAnimSeq.InsertCallback(5f, () => {
				if (tmpGo != null) {
					tmpGo.SetActive (true);
				}
			});
			
			_cardAnimSeq.Play();
			
			SoundManager.instance.PlaySound ("Sound/SoundFX/fusion", 1f, 1f, 0f);
			
			return timer + 4f;
		}
		
		/// <summary>
		/// Skips cards already destroyed. Otherwise it destroys the card, bounces the monster if it
		/// still exists, and plays the absorb sound with randomized arguments.
		/// </summary>
		private void CardMonsterKill (FusionCardScript card)
		{
			if (card != null) {
				card.DestroyCard ();
				
				if (_monsterImage != null)
				{
					_monsterImage.Bounce(1.1f, 0.9f, 0.1f, 0.6f,0,1);
				}
				
				SoundManager.instance.PlaySound ("Sound/SoundFX/fusion_card_absorbed", UnityEngine.Random.Range (0.8f, 1f), UnityEngine.Random.Range(0.9f,1.1f), 0f);
			} 
		}
		
		
	}
}

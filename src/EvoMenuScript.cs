/*
 * Runs a monster evolution screen with two modes, chosen by the static isStarSystemMode flag: a
 * regular evolution that turns the target into its evolved monster, and a star evolution that
 * gives the target one more star. The player picks a target from the inventory, then the five-slot
 * fuel grid shows the monsters it needs and auto-fills free copies from the inventory. Fusion
 * checks level, fuel, team cost and gold, then spends coins, commits the change to player data and
 * hands off to the nested result zone for that mode. ResultZone cross-fades the old and evolved
 * sprites and opens a monster popup; ResultZoneStarSystem slides in a panel and flies stars into
 * place. Closing either result runs BackToMenu or BackToMenuFromStarMode, which clear the target,
 * refresh the grids and update challenges.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DG.Tweening;

public class EvoMenuScript : FusionMenuScript
{
	#region fields
	/// <summary>
	/// Result animation for a regular evolution. SetMonster builds a preview of the evolved
	/// monster, EvolveMonster starts a timed chain of steps that swaps the sprites, and RevealCard
	/// opens a popup whose closing ends the result through the quit action.
	/// </summary>
	protected class ResultZone : FusionMenuScript.ResultZone
	{
		/// <summary>
		/// Renderer holder for the evolved monster, found under the "Ennemy" child of the result
		/// object on each SetMonster call; its sprite is faded in while _monsterImage fades out.
		/// </summary>
		public FusionEnnemyScript _fusionScript;
		/// <summary>
		/// Preview built in SetMonster and shown in the popup; the stored player monster is evolved
		/// separately by the menu's SaveFusionResult.
		/// </summary>
		private PlayerMonster _evolvedMonster;

		/// <summary>
		/// Called after the popup closes; EvoMenuScript.Fusion sets it to BackToMenu through Quit.
		/// </summary>
		private UnityEngine.Events.UnityAction _quitAction;
		#endregion

		public ResultZone()
		{
		}

		#region public methods	

		/// <summary>
		/// Relies on the base call having stored _monster. In regular mode the preview takes the
		/// definition's EvolvedMonster id and keeps the ability level, stars and star growth; when
		/// the outer static flag is in star mode it keeps the same MonsterID instead.
		/// </summary>
		public override void SetMonster(PlayerMonster monster)
		{
			base.SetMonster(monster);

			if(!isStarSystemMode)
			_evolvedMonster = new PlayerMonster(_monster.Definition.EvolvedMonster, 0, monster.AbilityLevel, _monster.Stars, _monster.StarGrowth);
			else
			{
				_evolvedMonster = new PlayerMonster(_monster.Definition.MonsterID, 0, 1, 0);
			}
			_fusionScript = Utils.FindComponent<FusionEnnemyScript>(_monsterGameObject, "Ennemy");
			_fusionScript.InitFusion(_evolvedMonster);
		}

		/// <summary>
		/// First step of the chain EvolveMonster, MonsterEvolving after delay, ExchangeMonster 0.5s
		/// later, then tweens ending in RevealCard. Each step returns early when _isSkipped is set,
		/// so a skip stops the delayed calls still waiting from animating anything.
		/// </summary>
		public void EvolveMonster(float delay)
		{
			if(_isSkipped)
				return;

			// Both sprites start as black silhouettes; ExchangeMonster turns them back to white.
			_monsterImage.SpriteRenderer.color = new Color(0, 0, 0, 1);
			_fusionScript.SpriteRenderer.color = new Color(0, 0, 0, 1);

			// The delay comes from AnimCards in UpdateResult, so the evolution starts only after
			// the fuel cards have finished animating.
			DOVirtual.DelayedCall(delay, MonsterEvolving);
		}

		private void MonsterEvolving()
		{
			if(_isSkipped)
				return;

			// The background stays up for 0.5s, until ExchangeMonster hides it.
			ShowLevelUpBackground();

			SoundManager.instance.PlaySound("Sound/SoundFX/evolution_end");
			DOVirtual.DelayedCall(0.5f, ExchangeMonster);
		}

		private void ExchangeMonster()
		{
			if(_isSkipped)
				return;

			HideLevelUpBackground();

			UIComponentManager.Instance.AddFading.FadeFromTo(new Color(1, 1, 0.8f, 0.8f), new Color(1, 1, 0, 0), 1.5f, null);

			// The old sprite returns to full colour, and the new one is made fully transparent and
			// then activated so it can fade in from nothing.
			_monsterImage.SpriteRenderer.color = new Color(1, 1, 1, 1);
			_fusionScript.SpriteRenderer.color = new Color(1, 1, 1, 0);
			_fusionScript.SpriteRenderer.gameObject.SetActive(true);

			// Timeline from this call: the new sprite fades in from 0.1s to 1.6s, the old one
			// fades out from 1.1s to 2.6s, and the new one turns black again from 2.6s to 4.1s
			// before RevealCard. Every tween carries the "Phase2" id so SkipFusion can kill them
			// as a group.
			_fusionScript.SpriteRenderer.DOColor(new Color(1, 1, 1, 1), 1.5f).SetEase(Ease.Linear).SetDelay(0.1f).SetId("Phase2");
			_monsterImage.SpriteRenderer.DOColor(new Color(1, 1, 1, 0), 1.5f).SetEase(Ease.Linear).SetDelay(1.1f).SetId("Phase2");

			_monsterImage.Bounce(1.3f, 0.7f, 0.1f, 0.6f);

			_fusionScript.SpriteRenderer.DOColor(new Color(0, 0, 0, 1), 1.5f).SetEase(Ease.Linear).SetDelay(2.6f).OnComplete(RevealCard).SetId("Phase2");
		}

		/// <summary>
		/// Reached either when the last tween completes or directly from SkipFusion. It hides the
		/// old sprite and opens the popup with the evolved preview; closing the popup runs
		/// HandlePopUpClosed.
		/// </summary>
		protected void RevealCard()
		{
			_monsterImage.SpriteRenderer.gameObject.SetActive(false);

            MonsterPopUp popup = PopUpManager.Instance.PushPopup("MonsterPopUp") as MonsterPopUp;
            popup.Configure(_evolvedMonster, null, null);

            popup.PopUpClosed += HandlePopUpClosed;

			TutorialManager.Instance.ShowFirstTimeTutorial("EvoFusion", null);
		}

        /// <summary>
        /// Hides the result monster first, then calls the quit action when one was set.
        /// </summary>
        void HandlePopUpClosed(object sender)
        {
            HideMonster();

            if (_quitAction != null)
                _quitAction();
        }

		public override void SkipFusion()
		{
			base.SkipFusion();
			// The tweens are killed without completing, so their OnComplete(RevealCard) does not
			// run and the card is revealed once, right after.
			DOTween.Kill("Phase2");
			Utils.KillAllTweens(_fusionScript.SpriteRenderer);
			Utils.KillAllTweens(_monsterImage.SpriteRenderer);
			RevealCard();
		}

		#region setter
		/// <summary>
		/// Write-only; the only reader is HandlePopUpClosed.
		/// </summary>
		public UnityEngine.Events.UnityAction Quit {
			set {
				_quitAction = value;
			}
		}
		#endregion
		#endregion
	}

	/// <summary>
	/// Result animation for a star evolution. InitStarEvolution creates one flying star per owned
	/// star plus one for the new star. SetMonster fills the name, card and before/after HP and DP
	/// values. ShowResultPanel slides the panel in, ResultPanelShown flies the owned stars to their
	/// slots, and StarAnimationEnd refreshes the card and calls DisplaySuccess, which brings in the
	/// new star. The OK button ends the result.
	/// </summary>
	protected class ResultZoneStarSystem : FusionMenuScript.ResultZone
	{
		#region private fields
		/// <summary>
		/// Also acts as the marker that ResolveGameObjects has already done its one-time lookups
		/// for this instance.
		/// </summary>
		private GameObject _panel;
		/// <summary>
		/// Created fresh by InitFusionMenu with Stars + 1 entries. The first Stars entries stand
		/// for stars already owned, and the last one for the star being gained.
		/// </summary>
		private List<GameObject> _starsToAnim;
		protected MenuMonsterCardScript _card;
		private UnityEngine.Events.UnityAction _quitAction;

		UnityEngine.UI.Text _hp_before;
		UnityEngine.UI.Text _hp_after;
		UnityEngine.UI.Text _dp_before;
		UnityEngine.UI.Text _dp_after;
		Transform _starsHolder;

		LocalizedTextField _monsterName;

		LocalizedTextField _success;

		Button _okButton;
		/// <summary>
		/// Star slot transforms under "Stars", in hierarchy order; index i is where flying star i
		/// lands. ShowResultPanel reads indices 0 to 4.
		/// </summary>
		private List<Transform> _listOfStars;
		/// <summary>
		/// Set through SetSprites from the menu's inspector sprites; slots show offStar until a
		/// star lands, then onStar.
		/// </summary>
		Sprite onStar, offStar;

		/// <summary>
		/// Target stored by InitStarEvolution; InitFusionMenu reads its Stars, so it has to be set
		/// first.
		/// </summary>
		private PlayerMonster temporaryMonster;

		#endregion
		/// <summary>
		/// Static flag checked by DisplaySuccess. InitFusionMenu sets it to true and
		/// BackToMenuFromStarMode sets it to false, so a success display that comes after returning
		/// to the menu does nothing.
		/// </summary>
		public static bool AllowDisplaySucces = true;
		public ResultZoneStarSystem()
		{
		}

		/// <summary>
		/// Fusion calls this before ResolveGameObjects and the animation, which read both sprites.
		/// </summary>
		public void SetSprites(Sprite on, Sprite off)
		{
			onStar = on;
			offStar = off;
		}

		/// <summary>
		/// The base lookups run on every call. The block after it runs only while _panel is null,
		/// so a reused instance adds the OK listener once and creates only one card.
		/// </summary>
		public override void ResolveGameObjects(GameObject resultGO)
		{
			base.ResolveGameObjects(resultGO);
			if (_panel == null)
			{
				_okButton = Utils.FindComponent<Button>(resultGO, "ResultPanel/Button");
				_okButton.onClick.AddListener(OnOkClicked);
				_panel = resultGO.transform.FindChild("ResultPanel").gameObject;

				Transform cardSlot = resultGO.transform.FindChild("ResultPanel/CardSlot");
				// One card per instance, moved into CardSlot while keeping its size; SetMonster
				// and StarAnimationEnd update it.
				_card = MenuMonsterCardScript.Instantiate(null, true);
				Utils.KeepSizeButChangeParent(_card.transform, cardSlot, Vector3.zero);

				_hp_before = Utils.FindComponent<UnityEngine.UI.Text>(resultGO, "ResultPanel/HP_Layout/HP_Before");
				_hp_after = Utils.FindComponent<UnityEngine.UI.Text>(resultGO, "ResultPanel/HP_Layout/HP_After");

				_dp_before = Utils.FindComponent<UnityEngine.UI.Text>(resultGO, "ResultPanel/DP_Layout/DP_Before");
				_dp_after = Utils.FindComponent<UnityEngine.UI.Text>(resultGO, "ResultPanel/DP_Layout/DP_After");

				_success = Utils.FindComponent<LocalizedTextField>(resultGO, "Success");

				_monsterName = Utils.FindComponent<LocalizedTextField>(resultGO, "ResultPanel/MonsterName");

				_starsHolder = _panel.transform.FindChild("Stars");

				// _listOfStars is built only when the panel has a "Stars" child and lists its
				// children in order.
				if (_panel.transform.FindChild("Stars") != null)
				{
					_listOfStars = new List<Transform>();
					foreach (Transform star in _starsHolder)
					{
						_listOfStars.Add(star);
					}
				}
			}
		}

		/// <summary>
		/// Killing with complete set to true moves the phase tweens to their end state before they
		/// are removed. Any star objects left over are then destroyed, the list is emptied for the
		/// next run, the monster is hidden and the quit action runs.
		/// </summary>
		private void OnOkClicked()
		{
			DOTween.Kill("Phase1", true);
			DOTween.Kill("Phase2", true);
			DOTween.Kill("Phase3", true);

			if (_starsToAnim != null)
			{
				for (int i = 0; i < _starsToAnim.Count; i++)
				{
					if (_starsToAnim[i].gameObject != null)
					{
						DOTween.Kill(_starsToAnim[i]);
						MonoBehaviour.Destroy(_starsToAnim[i].gameObject);
					}
				}
				_starsToAnim.Clear();
			}
			HideMonster();

			if (_quitAction != null)
				_quitAction();
		}
		#region public methods
		public UnityEngine.Events.UnityAction Quit {
			set {
				_quitAction = value;
			}
		}

		/// <summary>
		/// The order matters: temporaryMonster must be stored before InitFusionMenu reads its star
		/// count.
		/// </summary>
		public void InitStarEvolution(PlayerMonster monster)
		{
			this.temporaryMonster = monster;
			InitFusionMenu();
		}

		/// <summary>
		/// Resets the skip and success flags, runs the base init, and hides the StarShine object.
		/// It then creates one MenuStar per owned star plus one; for example, a target with 2 stars
		/// gets 3 objects, where indices 0 and 1 fly to owned slots and index 2 is the new star.
		/// The panel and success label stay hidden until the animation shows them.
		/// </summary>
		public override void InitFusionMenu()
		{
            AllowDisplaySucces = true;
			_isSkipped = false;

			base.InitFusionMenu();
			_shine = _monsterGameObject.transform.FindChild("PentacleSlot/StarShine").gameObject;
			_shine.SetActive(false);
			_starsToAnim = new List<GameObject>();

			// The GridLayoutGroup is turned off because it would otherwise set the positions of
			// the flying stars that get parented into _starsHolder, overriding the
			// anchoredPosition tweens.
			_starsHolder.gameObject.GetComponent<GridLayoutGroup>().enabled = false;

			for (int i = 0; i < temporaryMonster.Stars + 1; i++)
			{
				GameObject star = Utils.InstantiatePrefab("ScreenPrefabs/MenuStar");
				_starsToAnim.Add(star);
			}

			_panel.SetActive(false);

            _success.gameObject.SetActive(false);
		}

		/// <summary>
		/// Completes the panel tweens, then lands every owned star at once: CleanStar turns its
		/// slot on and destroys the flying copy. The last entry, the new star, is left out of the
		/// loop.
		/// </summary>
		public override void SkipFusion()
		{
			base.SkipFusion();

			_panel.transform.DOComplete();

            for (int i = 0; i < _starsToAnim.Count - 1 ; i++)
            {
                if (_starsToAnim[i].gameObject != null)
                {
                    DOTween.Kill(_starsToAnim[i]);
                    CleanStar(_starsToAnim[i], i);
                }
            }
		}

		/// <summary>
		/// The name field takes the MonsterID as its localization key. The card shows the monster
		/// as available, and UpdateMonster fills in the stat texts.
		/// </summary>
		public override void SetMonster(PlayerMonster monster)
		{
			base.SetMonster(monster);
            _monsterName.LocalizedText = monster.Definition.MonsterID;

            _card.SetMonster(monster, false, false, MonsterFusability.Available);

			UpdateMonster(monster);
		}

		/// <summary>
		/// Builds a copy with one more star only to compute the "after" values. Both columns use
		/// LvlMax and the monster's own StarGrowth. For example, with Stars = 1 the before values
		/// use 1 star and the after values use 2. The sound plays only when isCalledByTween is
		/// true, and SetMonster leaves it false.
		/// </summary>
		public void UpdateMonster(PlayerMonster monster, bool isCalledByTween = false)
		{
			_monsterImage.Bounce(1.3f, 0.7f, 0.1f, 0.6f);
			_card.transform.BumpAnim(0);

			PlayerMonster playerMonterTocreate = new PlayerMonster(monster.Definition.MonsterID, monster.Xp, monster.AbilityLevel, monster.Stars, MonsterStarGrowthModel.HPAndDP);
			playerMonterTocreate.Stars++;

			_hp_before.text = FormatValue(monster.Definition.HP(monster.Definition.LvlMax, monster.Stars, monster.StarGrowth));
			_hp_after.text = FormatValue(monster.Definition.HP(monster.Definition.LvlMax, monster.Stars, monster.StarGrowth), monster.Definition.HP(monster.Definition.LvlMax, playerMonterTocreate.Stars, monster.StarGrowth));
			_dp_before.text = FormatValue(monster.Definition.DP(monster.Definition.LvlMax, monster.Stars, monster.StarGrowth));
			_dp_after.text = FormatValue(monster.Definition.DP(monster.Definition.LvlMax, monster.Stars, monster.StarGrowth), monster.Definition.DP(monster.Definition.LvlMax, playerMonterTocreate.Stars, monster.StarGrowth));
			if(isCalledByTween)
			SoundManager.instance.PlaySound("Sound/SoundFX/fusion_power_up");
		}

		/// <summary>
		/// Silhouettes the monster and moves the panel below the screen by its height divided by
		/// ReScaleFactor. It shows one off-sprite slot per entry of StarsMonsterNeeded: with 3
		/// entries, slots 0 to 2 show and slots 3 and 4 are hidden. The panel then slides back to
		/// its resting position in 0.2s after delay.
		/// </summary>
		public void ShowResultPanel(float delay = 0)
		{

			_monsterImage.SpriteRenderer.color = new Color(0, 0, 0, 1);

			RectTransform panel = _panel.transform as RectTransform;
			// Despite its name, baseSize holds the panel's resting anchored position, which the
			// slide-in tween returns to.
			Vector2 baseSize = panel.anchoredPosition;
			Vector2 outsideScreen = new Vector2(baseSize.x, -panel.rect.height / MenuManager.ReScaleFactor);

			panel.anchoredPosition = outsideScreen;

			for (int i = 0; i < 5; i++)
			{
				if (i < _monster.Definition.FinalEvolution.StarsMonsterNeeded.Length)
				{
					_listOfStars[i].GetComponent<Image>().sprite = offStar;
					_listOfStars[i].gameObject.SetActive(true);
				}
				else
				{
					_listOfStars[i].gameObject.SetActive(false);
				}
			}

			_panel.SetActive(true);

			// The lambda captures a local copy, so the callback gets the monster set at this
			// moment.
			PlayerMonster tmpmonster = _monster;
			panel.DOAnchorPos(baseSize, 0.2f).SetEase(Ease.OutQuad).SetDelay(delay).OnComplete(() => { ResultPanelShown(tmpmonster); }).SetId("Phase2");
		}

		/// <summary>
		/// Starts the flights of the owned stars and shows the level-up background, hiding it again
		/// after 0.6s. StarAnimationEnd runs at the same 0.6s mark; the delayed call carries the
		/// "Phase2" id so OnOkClicked can kill it.
		/// </summary>
		protected void ResultPanelShown(PlayerMonster monster)
		{
			AnimatePresentStars();

			SoundManager.instance.PlaySound("Sound/SoundFX/star_evolution_end");
			float startTime = 0;

			ShowLevelUpBackground();

			startTime += 0.6f;

			HideLevelUpBackground(startTime);
	
			DOVirtual.DelayedCall(startTime, () => { StarAnimationEnd(monster); }).SetId("Phase2");
	
		}

		/// <summary>
		/// Reads the monster again from player data by Id. Fusion has already run SaveFusionResult,
		/// which added the star, so the card shows the new star count.
		/// </summary>
		protected void StarAnimationEnd(PlayerMonster monster)
		{
			_card.SetMonster(ProgressionManager.Instance.PlayerData.GetMonsterById(monster.Id), false, false, MonsterFusability.Available);
			
			DisplaySuccess();

			if(EvoMenuScript.isStarSystemMode)
				TutorialManager.Instance.ShowFirstTimeTutorial("EvoStar", null);
		}

		/// <summary>
		/// Does nothing when AllowDisplaySucces is false. Otherwise it sets the localized text with
		/// a red-to-yellow gradient, flashes the screen, starts the new-star animation, and drops
		/// the label into place with a bounce.
		/// </summary>
		public  void DisplaySuccess()
		{
            if (!AllowDisplaySucces)
                return;

			var _successOutline = _success.GetComponent<Gradient>();
			var endPosition = _success.transform.localPosition;

			_success.text = LocalizationManager.Instance.Localize("fusionmenu_success_high");
			
			_successOutline.vertex1 = new Color(1.0f, 0.0f, 0.0f);
			_successOutline.vertex2 = new Color(1.0f, 1.0f, 0.0f);

			UIComponentManager.Instance.AddFading.FadeFromTo(new Color(1, 1, 1, 1), new Color(1, 1, 0, 0), 1, null);

			AnimateTheNewStar();

			// Starts above the resting spot by the label height plus 150, with x set to 0. For
			// example, with a resting y of 0 and a height of 60, it starts at y = 210 and falls to
			// 0 in 0.5s.
			_success.transform.localPosition = new Vector3(0, endPosition.y + _success.rectTransform.sizeDelta.y + 150, 0);
			_success.gameObject.SetActive(true);

			_success.transform.DOLocalMove(endPosition, 0.5f).SetEase(Ease.OutBounce).SetId("Phase2");
		}

		/// <summary>
		/// Handles every star except the last, that is one per owned star. Each starts at (-900,
		/// 200) and moves to its slot in 0.18s, staggered by 0.13s per index, so with 2 owned stars
		/// they land at 0.18s and 0.31s. On landing, CleanStar turns the slot on and destroys the
		/// flyer.
		/// </summary>
		private void AnimatePresentStars()
		{
			for (int i = 0; i < _starsToAnim.Count - 1; i++)
			{
				_starsToAnim[i].transform.SetParent(_starsHolder);
				_starsToAnim[i].transform.localPosition = Vector3.zero;
				_starsToAnim[i].transform.localScale = Vector3.one;
				(_starsToAnim[i].transform as RectTransform).anchoredPosition = new Vector2(-900, 200);
				_starsToAnim[i].transform.SetParent(_starsHolder);
				// Copied into locals because a C# for-loop variable is shared by every closure;
				// the lambda would otherwise see the final value of i.
				GameObject tmp = _starsToAnim[i];
				int idx = i;
				(_starsToAnim[i].transform as RectTransform).DOAnchorPos((_listOfStars[i] as RectTransform).anchoredPosition, 0.18f).SetEase(Ease.OutQuad).SetDelay(0.13f * i).OnComplete(() => { CleanStar(tmp, idx);}).SetId("Phase2");
	
				_starsToAnim[i].transform.DOScale(Vector3.one, 0.18f).SetEase(Ease.OutBounce).SetDelay(0.13f * i).SetId("Phase2");

			}
		}

		/// <summary>
		/// The new star is the last entry, and its index equals the previous star count, which is
		/// also the slot it fills. It starts at 55 times its size, transparent, at (-80, 450), then
		/// shrinks, fades in and moves to its slot in 0.3s while the panel shakes at 0.25s.
		/// </summary>
		private void AnimateTheNewStar()
		{
			int index = _starsToAnim.Count - 1;
				
			_starsToAnim[index].transform.SetParent(_starsHolder);
			_starsToAnim[index].transform.localPosition = Vector3.zero;
			_starsToAnim[index].transform.localScale = Vector3.one * 55;
			_starsToAnim[index].GetComponent<Image>().color = new Color(1, 1, 1, 0);
			Vector2 startPosition = new Vector2(-80, 450);
			(_starsToAnim[index].transform as RectTransform).anchoredPosition = startPosition;
		
			(_starsToAnim[index].transform as RectTransform).DOAnchorPos((_listOfStars[index] as RectTransform).anchoredPosition, 0.3f).SetEase(Ease.OutQuad).SetId("Phase2");
		
			_starsToAnim[index].transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutQuad).SetId("Phase2");
			_starsToAnim[index].GetComponent<Image>().DOColor(new Color(1, 1, 1, 1), 0.3f).SetEase(Ease.OutQuad).SetId("Phase2");

			(_panel.transform as RectTransform).DOShakeAnchorPos(0.15f, 35, 4, 25, false, true).SetDelay(0.25f).SetEase(Ease.OutBounce).SetId("Phase2");

			// The last tween scales to the size the star already has, so it only serves as a 1.2s
			// + 0.45s timer before CleanStar turns the slot on.
			GameObject tmp = _starsToAnim[index];

			(_starsToAnim[index].transform as RectTransform).DOScale(Vector3.one, 0.45f).SetEase(Ease.InQuad).SetDelay(1.2f).OnComplete(() => { CleanStar(tmp, index); }).SetId("Phase2");
		}

		/// <summary>
		/// A GameObject destroyed in an earlier frame compares equal to null in Unity, so a star
		/// already cleaned by SkipFusion or a tween is skipped here.
		/// </summary>
		private void CleanStar(UnityEngine.GameObject starToClean, int index)
		{
			if (starToClean != null)
			{
				_listOfStars[index].GetComponent<Image>().sprite = onStar;
				MonoBehaviour.Destroy(starToClean);
			}
		}
        #endregion
    }

	#region editor fields
	
	#region Fusion menu

    /// <summary>
    /// Only the zone for the current mode is used. The tab handlers replace it with a new instance
    /// when the mode changes.
    /// </summary>
    private ResultZone _resultEvolution;
	private ResultZoneStarSystem _resultStarEvolution;

	#endregion
	#region Public Fusion menu
	/// <summary>
	/// Assigned in the inspector and passed on to ResultZoneStarSystem through SetSprites.
	/// </summary>
	public Sprite onStar, offStar;
	#endregion
	#endregion
	#region private fields
	protected Button _evolutionTabButton;
	protected Button _starEvolutionTabButton;

	public Button EvolutionTabButton { get { return _evolutionTabButton;} }
    public Button StarEvolutionTabButton { get { return _starEvolutionTabButton; } }

	/// <summary>
	/// Tab anchors: UpdateTab parents the tab for the current mode under _aboveSlot and the other
	/// tab under _belowSlot.
	/// </summary>
	protected Transform _aboveSlot;
	protected Transform _belowSlot;

	/// <summary>
	/// Static, so the mode is shared by every instance and stays set between openings of the menu.
	/// Deep links, the tab handlers and SetCorrectDisplay write it, and the nested result zones
	/// read it.
	/// </summary>
	public static bool isStarSystemMode;

    /// <summary>
    /// Fuel slot index used by the monster-linker tutorial; -1 means none has been chosen.
    /// </summary>
    private int _targetIndexForMonsterFindTuto = -1;

    #endregion

    #region methods
    #region public methods
    /// <summary>
    /// Turns the monster linker on before the base start. It applies a deep-link mode only when no
    /// evo tutorial is running, fills the fuel grid, and points a running tutorial at the
    /// inventory.
    /// </summary>
    protected override void Start()
    {
        AllowMonsterLinker = true;
		base.Start();

        if (!TutorialManager.Instance.IsEvoFusionStarted && !TutorialManager.Instance.IsStarEvoStarted)
        {
            VerifyEvoModeIfCalledByDL();
        }
        UpdateFuelGrid();

		if(TutorialManager.Instance.IsEvoFusionStarted || TutorialManager.Instance.IsStarEvoStarted)
		{
			TutorialManager.Instance.SetEvoPageToDisplay(_inventoryBox, null);
		}
		
	}

	/// <summary>
	/// Rebuilds all five fuel slots for the current target and mode. Each required id gets a
	/// placeholder card and an AutoFill attempt, and slots beyond the list are blocked; with no
	/// target, every slot is blocked. If some required monster only exists inside teams, a popup
	/// explains this. Otherwise, in regular mode, the first missing regular, non-evolved monster
	/// that can be found in progression can start the linker tutorial.
	/// </summary>
	protected override void UpdateFuelGrid()
	{
        _fuelGrid.SetFromList(null);

        bool isMonsterFull = false;

        bool isMonsterNotInTeamFound = false;
        PlayerMonster monsterToReapeatInTuto = null;
        for (int i = 0; i < 5; i++)
        {
            EvoSlotScript slot = _fuelGrid.SlotList[i].GetComponent<EvoSlotScript>();
            _monsters[i] = null;

            string[] monsterNeeded = null;

            if(_target != null && ! isStarSystemMode)
            {
                monsterNeeded = _target.Definition.EvolutionMonsterNeeded;
            }

            if (_target != null && isStarSystemMode)
            {
                // StarsMonsterNeeded is indexed by the current star count: with Stars = 1, entry
                // [1] lists the fuel for reaching star 2.
                monsterNeeded = _target.Definition.FinalEvolution.StarsMonsterNeeded[_target.Stars];
            }

			if (monsterNeeded != null && monsterNeeded.Length > i)
            {
                bool foundMonster;

                PlayerMonster monsterToFind = new PlayerMonster(monsterNeeded[i], 0, 1, 0, MonsterStarGrowthModel.HPAndDP);

                slot.SetCard(monsterToFind, true);

                //try auto positioning
                isMonsterFull |= AutoFill(i, monsterToFind, out foundMonster);

                // Only the first slot with neither a free copy nor a copy in a team is remembered
                // for the tutorial.
                if (monsterToReapeatInTuto == null && ! foundMonster && ! isMonsterFull)
                {
                    monsterToReapeatInTuto = monsterToFind;
                    _targetIndexForMonsterFindTuto = i;
                }
            }
            else
            {
                slot.SetBlock();
            }
        }

        if (isMonsterFull)
        {
            PopUpManager.Instance.ShowMessage("evomenu_needinteampopup_title", "evomenu_needinteampopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0);
        }
        else
        {
            if(!isStarSystemMode)
            {
                if (_target != null && monsterToReapeatInTuto != null)
                {
                    if(TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete) && !TutorialManager.Instance.IsFirstTimeTutoPlayed("monsterlinker"))
                    {
                        MonsterDefinition targetDefinition = monsterToReapeatInTuto.Definition;
                  		if(targetDefinition != null && targetDefinition.Type == MonsterType.Regular && MonsterDefinitionManager.Instance.IsEvolvedFrom(targetDefinition.MonsterID) == null && ProgressionManager.Instance.WhereToFindInProgression(targetDefinition.MonsterID, 1).Count > 0)
                            TutorialManager.Instance.ShowFirstTimeTutorial("monsterlinker1", FirstTimeLinkerDialogueComplete);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs when the linker dialogue ends. With a remembered slot, it marks the linker as running
    /// and opens the monster popup for that fuel slot.
    /// </summary>
    private void FirstTimeLinkerDialogueComplete(object sender, System.EventArgs e)
    {
        if (_targetIndexForMonsterFindTuto == -1)
        {
            return;
        }

        TutorialManager.Instance.DoingFirstTimeMonsterLinker = true;

        TutorialManager.Instance.ForceOpenMonsterPopUp(_targetIndexForMonsterFindTuto, _inventoryBox, _targetMonsterGrid, _fuelGrid);
    }
    /// <summary>
    /// Try to autofill after an evolution with a monster that is the same as the slot card.
    /// </summary>
    /// <returns>If there is at least one monster in a team.</returns>
    private bool AutoFill(int i, PlayerMonster toFind, out bool foundMonster)
    {
        // A candidate has the same MonsterId, is not the target and is not already in the fuel
        // grid. Copies in teams are never used. Among the free copies, the one with the fewest
        // Stars wins, then the lowest Level, then the lowest AbilityLevel; on a full tie, the
        // earliest in the inventory stays. foundMonster can end up false even when a free copy is
        // placed, if another copy was in a team.
        foundMonster = true;
        bool isInTeam = false;
        PlayerMonster fuelMonster = null;
        foreach (PlayerMonster playerMonster in ProgressionManager.Instance.PlayerData.MonstersInventory)
        {
            if (playerMonster != null && playerMonster.MonsterId == toFind.MonsterId && _target.Id != playerMonster.Id && !_fuelGrid.Contains(playerMonster))
            {
                if (ProgressionManager.Instance.PlayerData.IsMonsterInTeams(playerMonster.Id))
                {
                    foundMonster = false;
                    isInTeam = true;
                }
                else if (fuelMonster == null)
                {
                    fuelMonster = playerMonster;
                }
                else if(playerMonster.Stars < fuelMonster.Stars)
                {
                    fuelMonster = playerMonster;
                }
                else if(playerMonster.Stars == fuelMonster.Stars)
                {
                    if(playerMonster.Level < fuelMonster.Level)
                        fuelMonster = playerMonster;
                    else if(playerMonster.Level == fuelMonster.Level)
                    {
                        if(playerMonster.AbilityLevel < fuelMonster.AbilityLevel)
                            fuelMonster = playerMonster;
                    }
                }
            }
        }

        if(fuelMonster == null)
        {
            foundMonster = false;
            return isInTeam;
        }

        // Recording the monster in _monsters is what lets SaveFusionResult remove it later.
        MenuMonsterCardScript card = MenuMonsterCardScript.Instantiate(fuelMonster);
        _fuelGrid.SetCard(i, card);
        _monsters[i] = fuelMonster;

        return false;
    }

    /// <summary>
    /// For each inventory slot, ticks the card if it is the target or fuel and decides its glow.
    /// With no target, an unticked card glows if it can evolve in the current mode. With a target,
    /// an unticked card that is not in a team glows when its id matches a placeholder in a fuel
    /// slot that is still empty.
    /// </summary>
    protected override void UpdateTicks()
    {
        bool glow = false;
        //Update Inventory ticks
        for (int i = 0; i < _inventoryBox.Grid.Length; i++)
        {
            glow = false;
            MenuMonsterCardScript card = _inventoryBox.Grid.GetCard(i);
            DropSlot slot = _inventoryBox.Grid.GetSlot(i);

            if (card != null)
            {
                card.SetTicked(_target == card.PlayerMonster, _fuelGrid.Contains(card.PlayerMonster));

                if (slot.Card != null)
                {
                    if (Target == null)
                    {
                        if (!slot.Card.Ticked)
                        {
            
							if((!isStarSystemMode)?CanMonsterEvolve(card.PlayerMonster): CanMonsterStarUp(card.PlayerMonster))
							{
								glow = true;
							}
                        }
                    }
                    else
                    {
                        if (!slot.Card.Ticked && slot.Card.InTeam == MonsterFusability.Available)
                        {
                            for (int j = 0; j < _fuelGrid.Length; j++)
                            {
                                EvoSlotScript fuelSlot = _fuelGrid.SlotList[j].GetComponent<EvoSlotScript>();
                                MenuMonsterCardScript fuelCard = _fuelGrid.GetCard(j);
                                // IsCard means the slot shows a placeholder for a required id; a
                                // null fuelCard means no monster has been placed on it yet.
                                if (fuelSlot != null && fuelSlot.IsCard && fuelSlot.Card.Monsterdef.MonsterID == slot.Card.Monsterdef.MonsterID && fuelCard == null)
                                {
                                    glow = true;
                                }
                            }
                        }
                    }
                }
            }

            if (glow)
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
	/// Tells the tutorial that the menu arrived, for a regular evo tutorial only at the EvoTutoRail
	/// step, or for a star evo tutorial.
	/// </summary>
	public override void OnDisplayed()
	{
		if(TutorialManager.Instance.IsEvoFusionStarted && TutorialManager.Instance.StateIs(TutorialStep.EvoTutoRail))
		{
			TutorialManager.Instance.OnArrivedInEvoForEvoFusion();

		}
		else if(TutorialManager.Instance.IsStarEvoStarted)
		{
			TutorialManager.Instance.OnArrivedInEvoForStarEvo();
		}
	
	}

    #endregion
    #region protected methods

    /// <summary>
    /// Runs its body only once, while _fuelGrid is null. The deep-link mode is applied before the
    /// base call so isUsingSecondaryResultZone is already set. It then creates the result zone for
    /// the mode, builds the fuel grid and wires the two tabs.
    /// </summary>
    protected override void ResolveComponents()
	{
		if(_fuelGrid == null)
		{
            VerifyEvoModeIfCalledByDL();

            isUsingSecondaryResultZone = isStarSystemMode;

			base.ResolveComponents();


            if (!isStarSystemMode)
            {
                if (_resultEvolution == null)
                    _resultEvolution = new ResultZone();
            }
            else
			{
				if(_resultStarEvolution == null)
					_resultStarEvolution = new ResultZoneStarSystem();
			}

			GameObject grid = Utils.InstantiatePrefab("MonsterGrid", _fuelGridSlot.transform);
			_fuelGrid = grid.GetComponent<MonsterGrid>();
			_fuelGrid.SetSlotPrefab("CardSlotEvo");
			// The loops over the fuel grid elsewhere index slots 0 to 4.
			_fuelGrid.InitializeGrid(1, 5);
			_fuelGrid.transform.localScale = new Vector3(0.9f, 0.9f, 1.0f);

			_aboveSlot = Utils.FindComponent<Transform>(_FuelZone.gameObject, "Tabs/AboveSlot");
			_belowSlot = Utils.FindComponent<Transform>(_FuelZone.gameObject, "Tabs/BelowSlot");


			_evolutionTabButton = Utils.FindComponent<Button>(_aboveSlot.gameObject, "Evolution_tab");
			_starEvolutionTabButton = Utils.FindComponent<Button>(_belowSlot.gameObject, "StarEvolution_tab");

			_evolutionTabButton.onClick.AddListener(OnEvolutionTabSelected);
			_starEvolutionTabButton.onClick.AddListener(OnStarEvolutionTabSelected);

			UpdateTab();
        }
	}

    /// <summary>
    /// Only a second parameter of "StarEvo" or "Evo" changes the mode; any other value leaves the
    /// flag as it was.
    /// </summary>
    private void VerifyEvoModeIfCalledByDL()
    {
        if( _isCalledByDeepLink  && _params.Length > 1)
        {
            if(_params[1] == "StarEvo")
                isStarSystemMode = true;

            if (_params[1] == "Evo")
                isStarSystemMode = false;
        }
    }

    private void UpdateTab()
    {
        if (isStarSystemMode)
        {
            _starEvolutionTabButton.transform.SetParent(_aboveSlot);
            _evolutionTabButton.transform.SetParent(_belowSlot);
        }
        else
        {
            _evolutionTabButton.transform.SetParent(_aboveSlot);
            _starEvolutionTabButton.transform.SetParent(_belowSlot);
        }
    }

    /// <summary>
    /// The switch happens only when the menu was in regular mode. It replaces the result zone,
    /// marks the target as under-levelled if needed, and refreshes the grid, ticks, display and
    /// tabs. The tutorial hooks run even when star mode was already active.
    /// </summary>
    private void OnStarEvolutionTabSelected()
    {
        if (!isStarSystemMode)
        {
            isStarSystemMode = true;
            isUsingSecondaryResultZone = isStarSystemMode;
            _resultStarEvolution = new ResultZoneStarSystem();
            ResolveResultZones();

            if (Target != null  && Target.Level < Target.Definition.LvlMax)
                _targetMonsterGrid.GetCard(0).SetLabelText("monstercard_requiredlevel", true);

            UpdateFuelGrid();
            UpdateTicks();
            UpdateDisplay();

            UpdateTab();
        }

		if(TutorialManager.Instance.IsStarEvoStarted)
		{
			TutorialManager.Instance.SetEvoPageToDisplay(_inventoryBox, null);
			TutorialManager.Instance.OnArrivedOnStarEvo();
		}


    }

    /// <summary>
    /// Mirror of OnStarEvolutionTabSelected for regular mode, without the tutorial hooks.
    /// </summary>
    private void OnEvolutionTabSelected()
    {
        if (isStarSystemMode)
        {
            isStarSystemMode = false;
            isUsingSecondaryResultZone = isStarSystemMode;
			_resultEvolution = new ResultZone();
            ResolveResultZones();

            if (Target != null && Target.Level < Target.Definition.LvlMax)
                _targetMonsterGrid.GetCard(0).SetLabelText("monstercard_requiredlevel", true);

            UpdateFuelGrid();
            UpdateTicks();
            UpdateDisplay();

            UpdateTab();

        }
    }

    /// <summary>
    /// A ticked card is taken back out of the target or fuel grid. With no target, an unticked card
    /// becomes the target if it supports either kind of evolution; otherwise a popup explains why
    /// not. With a target, the card goes into the first empty fuel slot whose placeholder has the
    /// same id, unless it is in a team or in PvP.
    /// </summary>
    protected override void InventoryClicked(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
	{
		if (senderCard.Ticked)
		{
			if (_targetMonsterGrid.Contains(senderCard.PlayerMonster))
			{
				TargetClickedEvent(_targetMonsterGrid.GetCard(0), _targetMonsterGrid);
			}
			else if (_fuelGrid.Contains(senderCard.PlayerMonster))
			{
				FuelGridClicked(_fuelGrid.GetCard(_fuelGrid.IndexOf(senderCard.PlayerMonster)), _fuelGrid);
			}
		}
		else
		{
			if (_target == null)
			{
				if (senderCard != null && CheckIfMonsterCanEvolve(senderCard.PlayerMonster))
				{
					_target = senderCard.PlayerMonster;

					MenuMonsterCardScript newTargetCard = MenuMonsterCardScript.Instantiate(senderCard.PlayerMonster);

					// The label only flags the missing level; Fusion refuses the evolution later
					// while the level is below LvlMax.
					if(senderCard.PlayerMonster.Level < senderCard.PlayerMonster.Definition.LvlMax )
						newTargetCard.SetLabelText("monstercard_requiredlevel", true);

					_targetMonsterGrid.SetCard(0, newTargetCard);
                
					// Called before UpdateFuelGrid because it may switch isStarSystemMode, and the
					// mode decides which required list fills the grid.
					SetCorrectDisplay();

					UpdateFuelGrid();
					UpdateTicks();

					AnimateCards(senderCard, newTargetCard);
					UpdateDisplay();
				}
				else
				{
					// The first popup covers a target with no EvolutionMonsterNeeded list in
					// either mode, or an empty one in regular mode. The second covers star mode
					// when no star evolution is left.
					if(senderCard.PlayerMonster.Definition.EvolutionMonsterNeeded == null ||  (senderCard.PlayerMonster.Definition.EvolutionMonsterNeeded.Length == 0 && ! isStarSystemMode))
					{
						PopUpManager.Instance.ShowMessage("evomenu_noevopopup_title", "evomenu_noevopopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
					}
                    else if(!CanStarEvolve(senderCard.PlayerMonster) && isStarSystemMode)
                    {
                        PopUpManager.Instance.ShowMessage("evomenu_noevopopup_title", "evomenu_noevopopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
                    }
				}
				
			}
			else
			{
				// Set as soon as any slot asks for this monster's id; it decides between the
				// "already there" and "invalid fuel" popups.
				bool isFirstIteration = false;
				for (int i = 0; i < 5; i++)
				{
					EvoSlotScript slot = _fuelGrid.SlotList[i].GetComponent<EvoSlotScript>();
					if (!slot.IsBlock && slot.Card.PlayerMonster.MonsterId == senderCard.PlayerMonster.MonsterId)
					{
						isFirstIteration = true;
						if (_fuelGrid.GetCard(i) == null)
						{
							if (senderCard.InTeam == MonsterFusability.InTeam)
							{
								PopUpManager.Instance.ShowMessage("evomenu_inteampopup_title", "evomenu_inteampopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
							}
							else if (senderCard.InTeam == MonsterFusability.InPvp)
							{
								PopUpManager.Instance.ShowMessage("evomenu_inpvppopup_title", "evomenu_inpvppopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
							}
							else
							{
                                MenuMonsterCardScript newFuelCard = MenuMonsterCardScript.Instantiate(senderCard.PlayerMonster);
								_fuelGrid.SetCard(i, newFuelCard);
								_monsters[i] = senderCard.PlayerMonster;

								UpdateTicks();
								AnimateCards(senderCard, newFuelCard);
								UpdateDisplay();
							}
							
							// Returns at the first empty matching slot, whether the card was
							// placed or refused with a popup.
							return;
						}
					}
				}

				if (isFirstIteration)
				{
					PopUpManager.Instance.ShowMessage("evomenu_fuelalreadythere_title", "evomenu_fuelalreadythere_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
				}
				else
				{
					PopUpManager.Instance.ShowMessage("evomenu_invalidfuel_title", "evomenu_invalidfuel_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0f);
				}
			}
		}
	}

	/// <summary>
	/// The card animates back to its inventory card, and both the grid slot and _monsters entry for
	/// that index are cleared.
	/// </summary>
	protected override void FuelGridClicked(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
	{
		int i = _fuelGrid.IndexOf(senderCard.PlayerMonster);
		AnimateCards(senderCard, _inventoryBox.Grid.GetCard(senderCard.PlayerMonster), false);
		_fuelGrid.SetCard(i, null);
		_monsters[i] = null;
		UpdateTicks();
		UpdateDisplay();
	}

	/// <summary>
	/// Clearing the target makes SetCorrectDisplay re-enable both tabs, and UpdateFuelGrid blocks
	/// every slot.
	/// </summary>
	protected override void TargetClickedEvent(MenuMonsterCardScript senderCard, MonsterGrid gridSource)
	{
		AnimateCards(senderCard, _inventoryBox.Grid.GetCard(senderCard.PlayerMonster), false);

		_targetMonsterGrid.SetCard(0, null);
		_target = null;
        SetCorrectDisplay();
		UpdateFuelGrid();
		UpdateTicks();
		UpdateDisplay();
	}

    /// <summary>
    /// Ignores the current mode and the level. It is true if a star evolution is left or a regular
    /// evolution list exists; for example, with 3 star entries and Stars = 3, only the regular list
    /// can make it true.
    /// </summary>
    private bool CheckIfMonsterCanEvolve(PlayerMonster targetMonster)
    {

		if(targetMonster != null && targetMonster.Definition.FinalEvolution.StarsMonsterNeeded != null && targetMonster.Definition.FinalEvolution.StarsMonsterNeeded.Length > targetMonster.Stars)
			return true;
		else if(targetMonster != null && targetMonster.Definition.EvolutionMonsterNeeded != null && targetMonster.Definition.EvolutionMonsterNeeded.Length != 0 )
			return true;

		return false;
    }

    /// <summary>
    /// A null target counts as able to evolve, so SetCorrectDisplay locks no tab.
    /// </summary>
    private bool TargetCanEvolve()
    {
        if (_target == null)
            return true;
		
		if(_target.Definition.EvolutionMonsterNeeded != null && _target.Definition.EvolutionMonsterNeeded.Length != 0)
			return true;

        return false;
    }

    private bool TargetCanStarEvolve()
    {
        if (_target == null)
            return true;

		return CanStarEvolve(_target);
    }

    /// <summary>
    /// With 3 star entries, Stars 0 to 2 can still evolve and Stars = 3 cannot.
    /// </summary>
    private bool CanStarEvolve(PlayerMonster monster)
    {
        return monster.Definition.FinalEvolution.StarsMonsterNeeded != null && monster.Definition.FinalEvolution.StarsMonsterNeeded.Length > monster.Stars;
    }

    /// <summary>
    /// When the target supports only one kind of evolution, it forces that mode and greys out the
    /// other tab, removing its listeners and button effect. With both kinds available, the mode
    /// stays as it is. With no target, both tabs get their listeners, colour and effect back.
    /// </summary>
    private void SetCorrectDisplay()
    {

		if (_target != null && !TargetCanEvolve() &&  TargetCanStarEvolve())
        {
            isStarSystemMode = true;
            isUsingSecondaryResultZone = isStarSystemMode;
            _evolutionTabButton.onClick.RemoveAllListeners();
            _evolutionTabButton.transform.FindChild("BG").GetComponent<Image>().color = new Color(0.58f, 0.58f, 0.58f, 0.8f);
            _evolutionTabButton.transform.FindChild("Text").GetComponent<UnityEngine.UI.Text>().color = new Color(1f,1f,1f,0.5f);
            _evolutionTabButton.GetComponent<ButtonFXScript>().enabled = false;
        }
		if(_target != null && TargetCanEvolve() && ! TargetCanStarEvolve())
        {
            isStarSystemMode = false;
            isUsingSecondaryResultZone = isStarSystemMode;
            _starEvolutionTabButton.onClick.RemoveAllListeners();
            _starEvolutionTabButton.transform.FindChild("BG").GetComponent<Image>().color = new Color(0.58f, 0.58f, 0.58f, 0.8f);
            _starEvolutionTabButton.transform.FindChild("Text").GetComponent<UnityEngine.UI.Text>().color = new Color(1f, 1f, 1f, 0.5f);
            _starEvolutionTabButton.GetComponent<ButtonFXScript>().enabled = false;
        }

        if (_target == null)
        {
            _starEvolutionTabButton.onClick.AddListener(OnStarEvolutionTabSelected);
            _starEvolutionTabButton.transform.FindChild("BG").GetComponent<Image>().color = new Color(1f, 1f, 1f, 1f);
            _starEvolutionTabButton.transform.FindChild("Text").GetComponent<UnityEngine.UI.Text>().color = new Color(1f, 1f, 1f, 1f);
            _starEvolutionTabButton.GetComponent<ButtonFXScript>().enabled = true;

            _evolutionTabButton.onClick.AddListener(OnEvolutionTabSelected);
            _evolutionTabButton.transform.FindChild("BG").GetComponent<Image>().color = new Color(1f, 1f, 1f, 1f);
            _evolutionTabButton.transform.FindChild("Text").GetComponent<UnityEngine.UI.Text>().color = new Color(1f, 1f, 1f, 1f);
            _evolutionTabButton.GetComponent<ButtonFXScript>().enabled = true;
        }

		UpdateTab();
    }

    public override int FusionCost()
    {
        return FusionCostForTarget(Target, isStarSystemMode);
    }

	/// <summary>
	/// A null target costs 0. The unit cost comes from StarEvoCostPerTargetRarity, looked up by the
	/// rarity of FinalEvolution and truncated to int, or 1000 when the table is missing. Star mode
	/// multiplies it by Stars + 1; for example, with 2 stars and no table, the cost is 3 × 1000 =
	/// 3000. Regular mode charges the unit cost alone.
	/// </summary>
	public static int FusionCostForTarget(PlayerMonster target, bool starMode)
	{
		if (target == null)
			return 0;


		if(starMode)
		{
			int unit_cost;
			int level_mod = target.Stars + 1;
			IndexedFloatPair<string>[] unit_cost_scores = GlobalGameConfigManager.Instance.GameConfig.StarEvoCostPerTargetRarity;
			
			// base star_cost
			unit_cost = 1000;
			
			if (unit_cost_scores != null)
			{
				unit_cost = (int)IndexedFloatPair<string>.GetValueForIndex(unit_cost_scores, target.Definition.FinalEvolution.Rarity.ToString());
			}
			
			return level_mod * unit_cost;
		}
		else
		{

			int unit_cost;

			IndexedFloatPair<string>[] unit_cost_scores = GlobalGameConfigManager.Instance.GameConfig.StarEvoCostPerTargetRarity;
			
			// base star_cost
			unit_cost = 1000;
			
			if (unit_cost_scores != null)
			{
				unit_cost = (int)IndexedFloatPair<string>.GetValueForIndex(unit_cost_scores, target.Definition.FinalEvolution.Rarity.ToString());
			}
			
			return unit_cost;
		}

       
    }

	/// <summary>
	/// Used for the inventory glow. It needs a non-empty regular list, a level at or above LvlMax
	/// and the required set present in the inventory.
	/// </summary>
	public static bool CanMonsterEvolve(PlayerMonster monster)
	{
        if (monster == null)
            return false;

		if(monster.Definition.EvolutionMonsterNeeded == null || monster.Definition.EvolutionMonsterNeeded.Length == 0)
			return false;

        return monster.Level >= monster.Definition.LvlMax && ProgressionManager.Instance.PlayerData.IsMonsterSetInInventory(monster.Definition.EvolutionMonsterNeeded, true, monster.Definition.MonsterID);
	}

    /// <summary>
    /// False with no star list or once Stars equals its length. At max level it checks the
    /// inventory for the entry at the current star count; the &gt;= test keeps that index inside
    /// the array.
    /// </summary>
    public static bool CanMonsterStarUp(PlayerMonster monster)
    {
        if (monster == null)
            return false;

        if (monster.Definition.FinalEvolution.StarsMonsterNeeded == null || monster.Definition.FinalEvolution.StarsMonsterNeeded.Length == monster.Stars)
        {
            return false;
        }

        if(monster.Level >= monster.Definition.LvlMax)
        {
			if(monster.Stars >= monster.Definition.FinalEvolution.StarsMonsterNeeded.Length)
				return false;

			return ProgressionManager.Instance.PlayerData.IsMonsterSetInInventory(monster.Definition.FinalEvolution.StarsMonsterNeeded[monster.Stars], true, monster.Definition.MonsterID);


		}

        return false;
    }
    #endregion

    #region private methods
    /// <summary>
    /// verify if monster cost has been reach when evo'ing
    /// </summary>
    private bool IsCostInTeamsValid()
    {
        // Sums each team's power with the target counted at its power after evolution: the evolved
        // definition at the current stars, or its own definition at Stars + 1. If any team goes
        // over MaxCost, it returns false. For example, if the target adds 10 power to a team at 95
        // out of 100, that team fails.
        for (int i = 0; i < ProgressionManager.Instance.PlayerData.MonstersTeams.Length; i++)
        {
            int teamCost = 0;
            foreach (PlayerMonster monster in ProgressionManager.Instance.PlayerData.GetTeam(i).GetMonstersTeam())
            {
                if (monster != null)
                {
                    if (_target != null && _target.Id == monster.Id)
                    {
                        if (!isStarSystemMode)
                            teamCost += MonsterDefinitionManager.Instance.GetMonster(monster.Definition.EvolvedMonster, true).Power(monster.Stars);
                        else
                            teamCost += monster.Definition.Power(monster.Stars + 1);
                    }
                    else
                    {
                        teamCost += monster.Power;

                    }
                }
            }

            if (teamCost > ProgressionManager.Instance.PlayerData.MaxCost)
            {
                return false;
            }
        }
        return true;
    }

    #region events

    /// <summary>
    /// Checks run in this order: no target, missing fuel, level below max, max stars in star mode,
    /// team cost, then gold. On success it spends the coins, logs analytics, prepares the result
    /// zone for the mode, commits the evolution and locks input on the fusion zone. Without enough
    /// gold it opens the mini shop instead.
    /// </summary>
    protected override void Fusion()
	{
		// Computed before the null check; FusionCostForTarget returns 0 for a null target.
		int cost = FusionCost();
        if (Target == null)
        {
            PopUpManager.Instance.ShowMessage("evomenu_notargetpopup_title", "evomenu_notargetpopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0);
        }
        else if (FoodCount == 0 || ! CheckAllRequiredMonsters())
		{
			PopUpManager.Instance.ShowMessage("evomenu_nofoodpopup_title", "evomenu_nofoodpopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0);
		}
		else if (Target.Level < Target.Definition.LvlMax)
		{
			PopUpManager.Instance.ShowMessage("evomenu_lowlevelpopup_title", string.Format(LocalizationManager.Instance.Localize("evomenu_lowlevelpopup_body"), Target.Definition.LvlMax), "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0);
		}
		else if (Target.Stars == Target.Definition.FinalEvolution.StarsMonsterNeeded.Length && isStarSystemMode)
		{
			PopUpManager.Instance.ShowMessage("evomenu_maxstars_reached_title", string.Format(LocalizationManager.Instance.Localize("evomenu_maxstars_reached_body"), Target.Stars), "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0);
		}
		else if (!IsCostInTeamsValid())
		{
			PopUpManager.Instance.ShowMessage("evomenu_evointeamspopup_title", "evomenu_evointeamspopup_body", "ok_button", -1f, PopUpManager.EPopUpAnimation.ScaleUp, 0);
		}
        else if (OfferManager.Instance.HasValuable(new Valuable(ValuableType.Gold, cost)))
        {
            FrameRateController.Instance.Mode = FrameRateMode.Fixed;
            FrameRateController.Instance.SetHighTarget();
            SoundManager.instance.FadeMusicVolumeControl(0.3f, 2f);

            if(!isStarSystemMode)
            {
                ProgressionManager.Instance.SpendCoins(cost, "Evolution");
                AnalyticsManager.Instance.TrackDesign("Evolution", (float)Target.Power, new string[] { "id", Target.MonsterId });

                for (int i = 0; i < 5; i++)
                {
                    MenuMonsterCardScript card = _fuelGrid.GetCard(i);
                    if (card != null)
                        AnalyticsManager.Instance.TrackDesign("EvoSacrifice", (float)card.PlayerMonster.Power, new string[] { "id", card.PlayerMonster.MonsterId });
                }
            }
            else
            {

				ProgressionManager.Instance.SpendCoins(cost, "Evolution Star");
                AnalyticsManager.Instance.TrackDesign("StarEvolution", (float)Target.Power, new string[] { "id", Target.MonsterId });

                for (int i = 0; i < 5; i++)
                {
                    MenuMonsterCardScript card = _fuelGrid.GetCard(i);
                    if (card != null)
                        AnalyticsManager.Instance.TrackDesign("StarEvoSacrifice", (float)card.PlayerMonster.Power, new string[] { "id", card.PlayerMonster.MonsterId });
                }

            }

			if(!isStarSystemMode)
			{
				if (_resultEvolution == null)
				    _resultEvolution = new ResultZone();
  
				ResolveResultZones();

				_resultEvolution.ResolveGameObjects(_resultZone.gameObject);
				_resultEvolution.InitFusionMenu();
				// The result monster stays hidden until its texture loads; the OnTextureLoaded
				// handler then swaps to the result view and shows it.
				_resultEvolution._monsterGameObject.SetActive(false);
				_resultEvolution._monsterImage.OnTextureLoaded += SetStartMonsterImage;

				_resultEvolution.SetMonster(Target);

				_resultEvolution.Quit = BackToMenu;

			}
			else
			{
				if(_resultStarEvolution == null)
					_resultStarEvolution = new ResultZoneStarSystem();

				ResolveResultZones();

				_resultStarEvolution.SetSprites(onStar, offStar);
				_resultStarEvolution.ResolveGameObjects(_resultZone.gameObject);
				_resultStarEvolution.InitStarEvolution(Target);
				_resultStarEvolution._monsterGameObject.SetActive(false);
				// Removing the handler before adding it keeps a reused star zone from stacking
				// handlers over several fusions.
				_resultStarEvolution._monsterImage.OnTextureLoaded -= MonsterTextureLoaded;
				_resultStarEvolution._monsterImage.OnTextureLoaded += MonsterTextureLoaded;

				_resultStarEvolution.SetMonster(Target);

				_resultStarEvolution.Quit = BackToMenuFromStarMode;

			}
			// The player data is changed here, before any animation plays, so skipping or leaving
			// the result does not undo the evolution.
			SaveFusionResult();
			
			AnalyticsManager.Instance.TrackResource(TransactionType.Debit, "Gold", cost , !isStarSystemMode? "Evolution" : "StarEvolution", !isStarSystemMode ? _target.MonsterId : _target.Stars + "_starEvo");

			Utils.SetInputEventsEnables(_fusionZone.gameObject, false);
			// Set only once an evolution really starts; BackToMenu and BackToMenuFromStarMode
			// clear it.
			_isInAnimationZone = true;
        }
        else
        {
            MiniShopPopUp pop = PopUpManager.Instance.ShowMiniShop("evomenu_notenoughcashpopup_title", "evomenu_notenoughcashpopup_body", "GoldMiniShop", "NotEnoughSCFor" + (!isStarSystemMode ?  "Evo" : "StarEvo"));
            // Validating the shop runs Fusion again, which repeats every check, including gold.
            pop.PopUpValidated += NotEnoughGoldPopUpValidated;
        }
    }

	/// <summary>
	/// Slot i must hold a monster whose MonsterID equals the i-th required id; slots past the list
	/// are not checked. A null Target passes.
	/// </summary>
	private bool CheckAllRequiredMonsters()
	{
		if(Target != null)
		{
			if(!isStarSystemMode)
			{
				for (int i = 0; i < Target.Definition.EvolutionMonsterNeeded.Length; i++)
				{
					if(_fuelGrid.GetCard(i) == null || _fuelGrid.GetCard(i).PlayerMonster.Definition.MonsterID != Target.Definition.EvolutionMonsterNeeded[i])
						return false;
				}
			}
			else
			{
				for (int i = 0; i < Target.Definition.FinalEvolution.StarsMonsterNeeded[Target.Stars].Length; i++)
				{
					if(_fuelGrid.GetCard(i) == null || _fuelGrid.GetCard(i).PlayerMonster.Definition.MonsterID != Target.Definition.FinalEvolution.StarsMonsterNeeded[Target.Stars][i])
						return false;
				}
			}

		}
		return true;
	}

	private void NotEnoughGoldPopUpValidated(object obj)
	{
		Fusion();
	}
    /// <summary>
    /// Turns the monster linker off until a BackToMenu method turns it back on. It changes the
    /// target, removes every recorded fuel monster, and writes to disk only once the tutorial is
    /// complete.
    /// </summary>
    protected void SaveFusionResult()
    {
        AllowMonsterLinker = false;
        //Evolves the target monster
        if (!isStarSystemMode)
            EvolvePlayerMonster();
        else
            EvolvePlayerMonsterStars();

		// Remove the monsters used in fusion
		for (int i = 0; i < 5; i++)
		{
			if (_monsters[i] != null)
			{
				ProgressionManager.Instance.PlayerData.RemoveMonster(_monsters[i]);
			}
		}


        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            ProgressionManager.Instance.SaveProgressionToDisk(false);
        }

    }

	/// <summary>
	/// The fusion zone is switched on only while SetCorrectDisplay and the target-grid reset run,
	/// then switched off again. The inventory list is rebuilt so the consumed fuel disappears, the
	/// grids are refreshed, and challenges update after SwapToMenu.
	/// </summary>
	protected void BackToMenu()
	{
		_bg.DOColor(new Color(0.5f, 0.5f, 0.5f), 0.4f);

		_fusionZone.gameObject.SetActive(true);
		_target = null;
		SetCorrectDisplay();
		_targetMonsterGrid.SetCard(0, null);
		_fusionZone.gameObject.SetActive(false);

		_inventoryBox.UpdateCardList(ProgressionManager.Instance.PlayerData.MonstersInventory, ProgressionManager.Instance.PlayerData.FavoriteSorting, false, true, false);

		UpdateFuelGrid();
		UpdateDisplay();
        UpdateTicks();

        SwapToMenu();
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            // Call of challenges
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("EvolveMonster");
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("MetamorphosisEvolveMonster");

			if(ProgressionManager.Instance.PlayerData.Challenges.GetValueOfChallengeCounter("MetamorphosisEvolveMonster") == 1)
				AnalyticsManager.Instance.LogAdjust("DoFirstMorphEvo");
        }

		_isInAnimationZone = false;

		if(TutorialManager.Instance.StateIs(TutorialStep.EvoTutoRail))
		{
			TutorialManager.Instance.BackToEvoMenu();
		}

        AllowMonsterLinker = true;
    }

    /// <summary>
    /// Stores the target's star count and id before clearing it, for the per-star challenges. For
    /// example, a star count of 2 updates "2StarEvolveUnit". It also re-enables input on the fusion
    /// zone, stops the screen fading, and blocks any late success display.
    /// </summary>
    protected void BackToMenuFromStarMode()
    {
		int starReached = 0;
		string MonsterItWasAppliedOn = null;
        _bg.DOColor(new Color(0.5f, 0.5f, 0.5f), 0.4f);

        _resultZone.gameObject.SetActive(false);

        _fusionZone.gameObject.SetActive(true);
		Utils.SetInputEventsEnables(_fusionZone.gameObject, true);
        _targetMonsterGrid.SetCard(0, null);
		if(_target != null)
		{
			starReached = _target.Stars;
			MonsterItWasAppliedOn = _target.MonsterId;
		}
		_target = null;

        _inventoryBox.UpdateCardList(ProgressionManager.Instance.PlayerData.MonstersInventory, ProgressionManager.Instance.PlayerData.FavoriteSorting, false, true, false);
        SetCorrectDisplay();

        UpdateFuelGrid();
        UpdateTicks();
        UpdateDisplay();

        SwapToMenu();
		_isInAnimationZone = false;

        if(TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            // Call of challenges
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("EvolveMonster");
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("StarEvolveMonster");

			if(starReached != 0)
			{
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge(starReached + "StarEvolveUnit");
				if(MonsterItWasAppliedOn != null)
					ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge(string.Format("StarEvoMonster_{0}_{1}", MonsterItWasAppliedOn, starReached), 1, false, true);
            }

			if(ProgressionManager.Instance.PlayerData.Challenges.GetValueOfChallengeCounter("StarEvolveMonster") == 1)
				AnalyticsManager.Instance.LogAdjust("DoFirstStarEvo");
        }

		if(UIComponentManager.Instance.AddFading != null)
		{
			ResultZoneStarSystem.AllowDisplaySucces = false;
			UIComponentManager.Instance.AddFading.StopAndReset();
		}

       
        AllowMonsterLinker = true;
    }

	/// <summary>
	/// The challenge key is built before MonsterId is replaced, so it names the monster before
	/// evolution. The stored monster keeps its Id and gets the evolved MonsterId with Xp reset.
	/// </summary>
	private void EvolvePlayerMonster()
    {
		PlayerMonster monster = ProgressionManager.Instance.PlayerData.GetMonsterById(_target.Id);
        if (TutorialManager.Instance.StateIs(TutorialStep.TutorialComplete))
        {
            ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("MorphMonster_" + monster.MonsterId,1, false, true);
        }
        monster.MonsterId = monster.Definition.EvolvedMonster;
        monster.Xp = 0;

		ProgressionManager.Instance.PlayerData.AddMonsterToBestiary(monster.MonsterId);
    }

    /// <summary>
    /// Changes the stored monster in place: one more star and Xp reset to 0.
    /// </summary>
    private void EvolvePlayerMonsterStars()
    {
        PlayerMonster monster = ProgressionManager.Instance.PlayerData.GetMonsterById(Target.Id);
		monster.Stars ++;
        monster.Xp = 0;
    }

	#region animation methods
	/// <summary>
	/// AnimCards returns how long the fuel cards take to animate, and the result animation for the
	/// mode starts after that delay.
	/// </summary>
	protected override void UpdateResult(GameObject e)
	{
		base.UpdateResult(e);

	    float delay;
		
		if(!isStarSystemMode)
		{
			delay = _resultEvolution.AnimCards(Monsters);

			_resultEvolution.EvolveMonster(delay);
		}
		else
		{
			delay = _resultStarEvolution.AnimCards(Monsters);

			_resultStarEvolution.ShowResultPanel(delay);
		}
    }
    #endregion
    #endregion


    /// <summary>
    /// Finishes the background tween and destroys the monster of the result zone for the current
    /// mode.
    /// </summary>
    private void OnDestroy()
	{
		this._bg.DOComplete();

        if (!isStarSystemMode)
        {
            if (_resultEvolution != null)
                _resultEvolution.DestroyMonster();
        }
        else if (_resultStarEvolution != null)
            _resultStarEvolution.DestroyMonster();
		
    }

	/// <summary>
	/// Runs once the result texture has loaded. It places the centre at MonsterCenterY, aligns the
	/// shine to it, swaps to the result view and shows the monster, then unsubscribes so later
	/// loads do not trigger it again.
	/// </summary>
	protected void SetStartMonsterImage(object sender, System.EventArgs e)
	{

		Vector3 newMonsterCenterPosition = new Vector3(0, _resultEvolution._monsterImage.MonsterCenterY, 0);
		_resultEvolution._monsterCenter.transform.localPosition = newMonsterCenterPosition;
		_resultEvolution._shine.transform.position = _resultEvolution._monsterCenter.transform.position;

		SwapToResult();
		_resultEvolution.ShowMonster();
		_resultEvolution._monsterImage.OnTextureLoaded -= SetStartMonsterImage;
	}

	/// <summary>
	/// Star-mode counterpart of SetStartMonsterImage, using _resultStarEvolution.
	/// </summary>
	protected void MonsterTextureLoaded(object sender, System.EventArgs e)
	{
		Vector3 newMonsterCenterPosition = new Vector3(0, _resultStarEvolution._monsterImage.MonsterCenterY, 0);
		_resultStarEvolution._monsterCenter.transform.localPosition = newMonsterCenterPosition;
		_resultStarEvolution._shine.transform.position = _resultStarEvolution._monsterCenter.transform.position;
		SwapToResult();
		_resultStarEvolution.ShowMonster();
		_resultStarEvolution._monsterImage.OnTextureLoaded -= MonsterTextureLoaded;
	}

    /// <summary>
    /// Only the result zone for the current mode has its tweens killed.
    /// </summary>
    protected override void KillTweens()
    {
        base.KillTweens();

        if (!isStarSystemMode)
        {
            Utils.KillAllTweens(_resultEvolution);
        }
        else
        {
            Utils.KillAllTweens(_resultStarEvolution);
        }
    }


    /// <summary>
    /// Destroys the result monster object of the current mode before the base menu update.
    /// </summary>
    protected override void UpdateMenu(GameObject e)
    {
        if (!isStarSystemMode)
        {
            Destroy(_resultEvolution._monsterGameObject);
        }
        else
        {
            Destroy(_resultStarEvolution._monsterGameObject);
        }
        base.UpdateMenu(e);
    }

    #endregion

    #endregion
}

/*
 * Plays back a pre-solved PvP arena fight as a timed 3D and HUD animation, with one shared
 * instance reached through Instance. InitArena asks for the league's background bundle; its
 * callback builds the scene, creates a PvPFightSolver from PvPModel and starts a fixed intro
 * timeline that ends in NextAttack. NextAttack drives the fight: each call reads the solver's next
 * step (attack, skill cast, gauge refresh, wave change or end) and animates it. It then schedules
 * itself again through CallbackInvoker, so the loop runs on delays rather than per frame. Ability
 * code calls back through the internal lookup, hit and status methods, and CleanupArena tears the
 * scene down.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine.UI;
using System;

public class ArenaScript 
{
	#region Singleton management
	private ArenaScript()
	{
	}
	
	/// <summary>
	/// The instance is created eagerly when the class is first used, and the private constructor
	/// keeps it the only one.
	/// </summary>
	private static ArenaScript _instance = new ArenaScript();
	
	public static ArenaScript Instance
	{
		get { return _instance; }
	}
	#endregion

	/// <summary>
	/// Static flag read at the end of a fight: when set, the live-win challenge is skipped and the
	/// replay-watching challenge is counted instead.
	/// </summary>
	public static bool IsrunningAReplay=false;

	/// <summary>
	/// Rest Y of the first player card, read once the HUD is active; every player card's attack hop
	/// goes 110 up from and back to this value.
	/// </summary>
	private float _cardsNominalY;
	/// <summary>
	/// Rest Y of the first opponent card; opponent attack hops dip 110 below it.
	/// </summary>
	private float _cardsOpponentNominalY;
	
	private GameObject _arena;
	private GameObject _skyDome;
	private GameObject _camera;
	/// <summary>
	/// Effects registered from outside, created on first use and destroyed in CleanupArena.
	/// </summary>
	private List<GameObject> _listOfFxs;
	
	// Components
	private List<EnnemyScript> _ennemyMonsters = new List<EnnemyScript>();
	/// <summary>
	/// Scripts for the player wave on screen, one per slot in the same order as the solver's
	/// PlayerState; cleared and refilled by SetPlayerTeam.
	/// </summary>
	private List<EnnemyScript> _playerMonsters = new List<EnnemyScript>();
	/// <summary>
	/// Maps each model monster to the arena script created for it, so FindMonster can turn a solver
	/// attack into the scene objects to animate.
	/// </summary>
	private Dictionary<PlayerMonster, EnnemyScript> _monstersIndex = new Dictionary<PlayerMonster, EnnemyScript>();
	private ArenaHudScript _hud;

	public void ReferenceSpawnedFXs(GameObject go)
	{
		// Null objects are ignored, so CleanupArena never has to skip a null it stored itself.
		if (go == null) return;
		if (_listOfFxs == null) 
		{
			_listOfFxs = new List<GameObject>();
		}
		_listOfFxs.Add(go);
	}

	/// <summary>
	/// False when the HUD is missing or its object is gone; otherwise follows whether the HUD
	/// object is active.
	/// </summary>
	public bool IsActive
	{
		get
		{
			if (_hud == null || _hud.gameObject == null) return false;
			return _hud.gameObject.activeSelf;	
		}
	}

	public List<EnnemyScript> EnnemyMonsters
    {
		get
        {
			return _ennemyMonsters;
		}
	}
	public List<EnnemyScript> PlayerMonsters
    {
		get
        {
			return _playerMonsters;
		}
	}
	
	/// <summary>
	/// Model of both teams, indexed [wave, slot]; it must be set before the bundle callback runs,
	/// because that callback builds the solver and preloads cards from it.
	/// </summary>
	public PvPFightModel PvPModel;
	private PvPFightSolver _pvpSolver;

	/// <summary>
	/// Requests the background bundle for the current league; the scene is only built in
	/// AssetBundleReceived.
	/// </summary>
	public void InitArena()
	{
		if (_hud == null)
		{
			_hud = UIComponentManager.Instance.ArenaView;
		}
		int idx = PvPManager.Instance.LeagueIndex;
		string assetBundleName=GlobalGameConfigManager.Instance.GameConfig.PvPLeagues[idx].AssetBundle;
		MazeScript.LoadAssetBundle("BG/"+assetBundleName+ ".unity3d", AssetBundleReceived);

		// Runs as soon as the load request returns, not from the callback, so the final elements
		// are reset even if the bundle never arrives.
		_hud.ReInitFinalElements();
	}

	/// <summary>
	/// Time scale used during playback, cycled by OnFastForwardClick and reset to 1 by
	/// CleanupArena.
	/// </summary>
	private int _playbackSpeed = 1;

	private void AssetBundleReceived(string fileName, AssetBundle bundle)
	{
		Debug.Log("asset bundle received callback");
		// A null bundle ends here silently, so no arena is built and the fight never starts.
		if (bundle == null) return;
		// Clears any previous arena first; this also resets _playbackSpeed to 1, which
		// StartFightPlayBack then applies to Time.timeScale.
		CleanupArena();
		
		GameObject root = UIComponentManager.Instance.ArenaRoot;
		
		_camera = _hud.PvPCamera.gameObject;
		
		// Get the arena mesh
		UnityEngine.Object modelUnity = bundle.LoadAsset("Arena");
		_arena = (GameObject)UnityEngine.Object.Instantiate(modelUnity);
		RenderingCell.UpdateLayer(_arena);
		MazeScript.OverrideShaders(_arena.transform);
		_arena.transform.localPosition = Vector3.zero;
		// Scales the field of view with the aspect ratio; for a 1080x1920 portrait screen, 45 *
		// 1920 / 1080 = 80 degrees.
		_camera.GetComponent<Camera>().fieldOfView = 45f * Screen.height / Screen.width;
		
		UnityEngine.Object objSkyDome = bundle.LoadAsset("SkyDome", typeof(GameObject));
		// The sky dome is optional; without it only the arena mesh is shown.
		if (objSkyDome != null)
		{
			_skyDome = (GameObject)UnityEngine.Object.Instantiate(objSkyDome);
			SkyDomeScript skyDomeScript = _skyDome.AddComponent<SkyDomeScript>();
			MazeScript.OverrideShaders(_skyDome.transform);
			RenderingCell.UpdateLayer(_skyDome);
			// The sky dome is tied to the camera object through ReferenceObject.
			skyDomeScript.ReferenceObject = _camera;
		}


		// The solver must exist before StartFightPlayBack, because its scheduled steps read
		// PlayerState, OpponentState and the fight outcome from it.
		_pvpSolver=new PvPFightSolver(PvPModel);

		// preload the cards for better performance
		PreloadTeam(PvPModel.playerTeam);
		PreloadTeam(PvPModel.opponentTeam);

		_hud.gameObject.SetActive(true);
		root.SetActive(true);
		
		// Read only after the HUD is activated, from card 0 of each side.
		_cardsNominalY = _hud.Vignettes[0].transform.localPosition.y;
		_cardsOpponentNominalY = _hud.EnnemiesVignettes[0].transform.localPosition.y;
		
		StartFightPlayBack();
		// Both team panels start hidden; SetPlayerTeam and SetOpponentTeam show them again when
		// their wave appears.
		_hud.opponentTeamHolder.gameObject.SetActive(false);
		_hud.playerTeamHolder.gameObject.SetActive(false);
		
		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			_hud.EnemyWavesCrosses[i].gameObject.SetActive(false);
			_hud.PlayerWavesCrosses[i].gameObject.SetActive(false);
		}


		_hud.EnemySkillCounter.gameObject.SetActive(false);
		_hud.PlayerSkillCounter.gameObject.SetActive(false);
		_hud.YouWinText.gameObject.SetActive(false);
		_hud.YouLoseText.gameObject.SetActive(false);
		
		SoundManager.instance.PlayMusic("Boss", true, .5f, 1.5f, 0f, false);

		// Wave counters are reset here and index the crosses; the per-wave death counters are
		// reset by SetPlayerTeam and SetOpponentTeam instead.
		_playersWaveDead = 0;
		_ennemiesWaveDead = 0;
		_hud.FastForwardText.text = _playbackSpeed == 1 ? string.Empty : "x" + _playbackSpeed;

		UIComponentManager.Instance.AlphaFading.FadeFromTo(new Color(0, 0, 0, 1), new Color(0, 0, 0, 0), .2f, null, false);
	}

	/// <summary>
	/// Intro timeline, in seconds after the call: pan to the player side at 0, player wave 0 at
	/// 0.25, camera to the opponent at 2.5, opponent wave 0 at 2.75, then leader skills,
	/// fight-start abilities and the first NextAttack at 5.5.
	/// </summary>
	public void StartFightPlayBack()
	{
		Time.timeScale = _playbackSpeed;
		FightManager.Instance.ClearAllAbilities();


		// Uses the fixed player-side center, since no monsters are spawned yet.
		Vector3 team1PosS = GetTeamCenterPos(true,true);
		team1PosS.x += 2f;
		Vector3 posCam=new Vector3(2.0f, 7.64f, 4.88f);
		Vector3 Pan=new Vector3(-4.5f, 0f, 0f);
		_hud.ArenaCamera.Pan(2.5f, team1PosS, posCam,Pan, Ease.InOutQuad);


		CallbackInvoker.Instance.InvokeCallback(p=>{
			SetPlayerTeam(0);
		}
			                                        , null, 0.25f); 

		CallbackInvoker.Instance.InvokeCallback(p=>{
			Vector3 CamNewPos=GetTeamCenterPos(false,true);
			_hud.ArenaCamera.Move(3,CamNewPos,CamNewPos,new Vector3(1.5f,6.47f,1.6f), new Vector3(0f,12f,-24f), Ease.InOutQuad, Ease.InOutQuad);
		}
			                                        , null, 2.5f); 

		CallbackInvoker.Instance.InvokeCallback(p=>{
			SetOpponentTeam(0);}
			                                        , null, 2.75f); 

		CallbackInvoker.Instance.InvokeCallback(p=>{
			// Leader skills come from slot 0 of each side and fight-start abilities are inferred
			// for both sides before the first attack is asked for.
			StartLeaderSkill(_pvpSolver.PlayerState[0]);StartLeaderSkill(_pvpSolver.OpponentState[0]);FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, _pvpSolver, true, false);FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, _pvpSolver, false, false);
			NextAttack();}
			                                        , null, 5.5f); 
	}

	/// <summary>
	/// Does nothing when the monster's definition has no leader ability.
	/// </summary>
	private void StartLeaderSkill(MonsterState monsterState)
    {
		if (!string.IsNullOrEmpty(monsterState.Monster.Definition.LeaderAbility))
		{
			AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(monsterState.Monster.Definition.LeaderAbility);
			FightManager.Instance.StartPermanentAbilityPvP(_pvpSolver.Log, ability, monsterState.Monster, _pvpSolver, false);
		}
	}

	/// <summary>
	/// Last attack returned by the solver; its PlayerAttacks flag picks which side's caster fires a
	/// pending skill.
	/// </summary>
	private AttackDesc lastAttack;

	/// <summary>
	/// Main playback step. Every branch except a null attack schedules the next call with a delay
	/// sized to its animation, so only one chain of calls should run at a time.
	/// </summary>
	private void NextAttack(object param = null)
	{
		// Skill effects still playing hold the loop; it polls again every 0.3 s until
		// AddPendingSkillEffect brings the count to zero.
		if (_pendingSkillEffects > 0)
		{
			CallbackInvoker.Instance.InvokeCallback(NextAttack, null, 0.3f);
			return;
		}


		// if player or enemy has a wave loss we display the cross(es)
		if (_ennemiesDead >= FightManager.TEAM_SIZE && _ennemiesWaveDead < FightManager.TEAM_SIZE)
		{
			_hud.EnemyWavesCrosses[_ennemiesWaveDead].gameObject.SetActive(true);
			Utils.BumpAnim(_hud.EnemyWavesCrosses[_ennemiesWaveDead].transform);
			_ennemiesWaveDead++;
		}
		
		if (_playersDead >= FightManager.TEAM_SIZE && _playersWaveDead < FightManager.TEAM_SIZE)
		{
			_hud.PlayerWavesCrosses[_playersWaveDead].gameObject.SetActive(true);
			Utils.BumpAnim(_hud.PlayerWavesCrosses[_playersWaveDead].transform);
			_playersWaveDead++;
		}

		// determine if the fight should end
		if (_pvpSolver.FightComplete)
		{
			// Playback is forced back to normal speed for the ending, and the fast-forward control
			// is hidden so it cannot be raised again.
			Time.timeScale = 1f;
			_hud.FastForwardText.text = string.Empty;
			_hud.FastForwardButton.gameObject.SetActive(false);
			Text endText;
			if (_pvpSolver.PlayerWin)
			{
				Vector3 targetPos = GetTeamCenterPos(true, false, 4f);
				int teamWidth = GetTeamWidth(true);
				// The camera backs off further for a wider surviving team; with living slots 0 and
				// 2, GetTeamWidth gives 2 and the z offset is 8 + 2 * 5 = 18.
				Vector3 delta = new Vector3(3f, 1.5f, 8f+teamWidth*5f);
				Vector3 ecart = new Vector3(0f, 1f, -0.5f);
				_hud.ArenaCamera.Move(3f, targetPos, targetPos, targetPos + delta - ecart, targetPos + delta + ecart, Ease.InOutQuad, Ease.InOutQuad);

				endText = _hud.YouWinText;
				SoundManager.instance.PlayMusic("Fanfare", false, 1, 3, 0, false);
			}
			else
			{				
				Vector3 targetPos = GetTeamCenterPos(false, false, 4f);
				int teamWidth = GetTeamWidth(false);
				// On a loss the camera frames the opponent team from the other side, with the z
				// offset negated (-7 - width * 5).
				Vector3 delta = new Vector3(3f, 2f, -7f-teamWidth*5f);
				Vector3 ecart = new Vector3(0f, -1f, -0.5f);
				_hud.ArenaCamera.Move(3f, targetPos, targetPos, targetPos + delta - ecart, targetPos + delta + ecart, Ease.InOutQuad, Ease.InOutQuad);
				endText = _hud.YouLoseText;
				SoundManager.instance.PlayMusic(String.Empty, true, 1, 2.5F, 0, false);
			}
			
			endText.gameObject.gameObject.SetActive(true);
			// The result text starts off-screen at y -600 and bounces in, while header and footer
			// slide out.
			endText.rectTransform.anchoredPosition = new Vector2(0f, -600f);
			endText.rectTransform.DOAnchorPos(new Vector2(0f, - 62f*MenuManager.ReScaleFactor), 0.3f, false).SetEase(Ease.OutBounce);
			_hud.FooterBg.DOAnchorPos(new Vector2(0f, -500f), 0.3f, false).SetEase(Ease.OutBounce);
			_hud.HeaderBg.DOAnchorPos(new Vector2(0f, 500f), 0.3f, false).SetEase(Ease.OutBounce);
			// A win counts toward the win challenge only in a live fight; a replay counts toward
			// the replay challenge whatever its result.
			if (_pvpSolver.PlayerWin && !IsrunningAReplay)
			{
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("PvpGameWin");				
			}
			
			// If using a replay
			if (IsrunningAReplay)
			{
				ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge("WatchReplay");	

			}
			CallbackInvoker.Instance.InvokeCallback(p => { PvPManager.Instance.InitiateEndOfArenaFight(); }, null, 0.2f);

			return;
		}
		
		// If one wave of the team is defeated then change teams
		if (_playersDead >= FightManager.TEAM_SIZE)
		{			
			Vector3 targetPos = GetTeamCenterPos(true,true,3.5f);
			Vector3 posCam=new Vector3(3f, 8.6f, 9.36f);
			Vector3 Pan=new Vector3(0f, -1f, -0.5f);
			_hud.ArenaCamera.Pan(2.5f,targetPos,posCam,Pan, Ease.OutQuad);

			// Loads the solver's current player wave after 0.1 s, then restarts its leader skill
			// and fight-start abilities; NextAttack waits 2.5 s for the pan.
			CallbackInvoker.Instance.InvokeCallback(p=>{SetPlayerTeam(_pvpSolver.PlayerWave);StartLeaderSkill(_pvpSolver.PlayerState[0]);FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, _pvpSolver, true, false);
				},null,0.1f);

			CallbackInvoker.Instance.InvokeCallback(NextAttack, null, 2.5f);
		}
		else if (_ennemiesDead >= FightManager.TEAM_SIZE)
		{
			// The opponent wave is swapped at once, without a camera pan, so the next step only
			// waits 1.5 s.
			SetOpponentTeam(_pvpSolver.OpponentWave);
			StartLeaderSkill(_pvpSolver.OpponentState[0]);FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.FightStart, _pvpSolver, false, false);

			CallbackInvoker.Instance.InvokeCallback(NextAttack, null, 1.5f);
		}
		else
		{	
			// A skill needs a previous attack to know its side; the caster is always the last slot
			// (TEAM_SIZE - 1) of the side that attacked last.
			if(_pvpSolver.SkillToStart()!=null && lastAttack!=null)
            {
				// Monster Status
				var skillDef = _pvpSolver.SkillToStart();
				UpdateSkillCounter(lastAttack.PlayerAttacks);
				var skillCastingMonsterState = lastAttack.PlayerAttacks ? _pvpSolver.PlayerState[FightManager.TEAM_SIZE - 1] : _pvpSolver.OpponentState[FightManager.TEAM_SIZE - 1];
				// Checked before the ability runs, so a cast with no valid targets can later show
				// "Skill Missed".
				bool skillSuccess = FightManager.Instance.HasAbilityTargetsPvP(skillDef.Id, skillCastingMonsterState.Monster, _pvpSolver);
				
				// Skill timeline: cast animation at 0.2 s, the ability applied at 2.2 s, the miss
				// popup at 2.5 s if needed, and the next step at 3.2 s.
				CallbackInvoker.Instance.InvokeCallback(p => {
					_hud.StartSkillAnimation(skillCastingMonsterState.Monster, lastAttack.PlayerAttacks);
				}, null, 0.2f);
				
				CallbackInvoker.Instance.InvokeCallback(p => {
					FightManager.Instance.StartAbilityPvP(_pvpSolver.Log,skillDef, skillCastingMonsterState.Monster, _pvpSolver, lastAttack.PlayerAttacks);
					UpdateElementsAndSkillsBadges();
				}, null, 2.2f);


				if(!skillSuccess)
                {
					CallbackInvoker.Instance.InvokeCallback(p => {
						SoundManager.instance.PlaySound("Sound/SoundFX/hit_malus", 1f, 1f, 0f);
						LootFactory.Instance.PopText("Skill Missed", 0.8f, Color.white, new Vector3(0f, 3f, 0f), false, _camera, 0.6f);
					}, null, 2.5f);
                }

				
				CallbackInvoker.Instance.InvokeCallback(NextAttack, null, 3.2f);
			}
			else
			{
				// Camera follows Atb Gauges
				Vector3 targetPos = GetTeamCenterPos(false,true);
				_hud.ArenaCamera.TransitionTo(0f, targetPos, new Vector3(0f,12f,-24f), Ease.InOutQuad, Ease.InOutQuad);
					
				// determine the attack
				AttackDesc attack = lastAttack = _pvpSolver.NextAttack();
				
				if (attack != null)
				{
					// Nobody attacks yet: refresh the ATB gauges
					if (attack.attacker == null)
					{
						for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
						{
							var state = _pvpSolver.OpponentState[i];
							if (state != null && !state.IsDead && _ennemyMonsters[i] != null && _ennemyMonsters[i].gameObject != null)
							{
								// Ready fraction of the gauge; with AttackIn 30 of AttackInMax 120
								// it is 0.25, and the bar is set to 1 - 0.25 = 0.75.
								float atbReady = state.AttackIn / state.AttackInMax;
								
								_hud.EnnemiesAtb[i].gameObject.SetActive(true);
								_hud.EnnemiesVignettes[i].gameObject.SetActive(true);
								_hud.EnnemiesAtb[i].SetATB(1f-atbReady, false, true);
								_ennemyMonsters[i].AdjustPositionPvP(i, atbReady, false);
							}
							else
							{
								_hud.EnnemiesAtb[i].gameObject.SetActive(false);
								_hud.EnnemiesVignettes[i].gameObject.SetActive(false);
							}
						}
					
						for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
						{
							var state = _pvpSolver.PlayerState[i];
							if (state != null && !state.IsDead && _playerMonsters[i] != null && _playerMonsters[i].gameObject != null)
							{
								float atbReady = state.AttackIn / state.AttackInMax;
								
								_hud.Vignettes[i].gameObject.SetActive(true);
								_hud.PlayersAtb[i].SetATB(1f-atbReady, false, true);
								_playerMonsters[i].AdjustPositionPvP(i, atbReady);
							}
							else
							{
								_hud.Vignettes[i].gameObject.SetActive(false);
							}
						}

						CallbackInvoker.Instance.InvokeCallback(NextAttack, null, 0.5f);
					}
					else
					{
						// determine who's attacking who
						EnnemyScript attacker = FindMonster(attack.attacker.Monster);
						EnnemyScript target = FindMonster(attack.target.Monster);
						
						// Opponent attack: the opponent card dips, the targeted player card
						// shakes, and the player HP bar shows the remaining fraction.
						if (!attack.PlayerAttacks)
			            {
							int attackerIndex = attack.attacker.Index;
							int targetIndex = attack.target.Index;

							// move the opponent toward the player
							_ennemyMonsters[attackerIndex].AttackPvp(attackerIndex, target, false);

							// Animate the card to show the attack
							_hud.EnnemiesVignettes[attackerIndex].transform.DOLocalMove(new Vector3(0f, _cardsOpponentNominalY - 110f, 0f), 0.1f).SetEase(Ease.InQuad);
							_hud.EnnemiesVignettes[attackerIndex].transform.DOLocalMove(new Vector3(0f, _cardsOpponentNominalY, 0f), 0.3f).SetEase(Ease.OutBounce).SetDelay(0.1f);
							_hud.Vignettes[targetIndex].transform.DOShakePosition(0.3f, 30f, 40, 80, false, true).SetDelay(0.2f);
							
							// HP fraction, for example 150 left of 600 gives 0.25.
							_hud.PlayersAtb[targetIndex].SetHP((float)attack.target.HPLeft / (float)attack.target.Monster.Hp, true);
							if (attack.target.HPLeft == 0)
							{
								target.SetDead();
								PlayerDies(targetIndex);
							}

							_hud.EnnemiesAtb[attackerIndex].SetATB(0f, false, true);
							// The attacker's side receives AfterPlayerAttack and the defender's
							// side AfterEnemyAttack, so the trigger names are relative to the side
							// being inferred.
							FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterPlayerAttack, _pvpSolver, false, false, attack.attacker.Monster, attack.target.Monster);
							FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterEnemyAttack , _pvpSolver, true, false, attack.attacker.Monster, attack.target.Monster);
			            }
			            else
			            {
							_playerMonsters[attack.attacker.Index].AttackPvp(attack.attacker.Index, target, true);

			                #region Fx effects
			                // A random tilt plus a z roll between -180 and 0 degrees gives each
			                // slash a different angle.
			                Quaternion slashRotation = Quaternion.identity;
			                slashRotation.eulerAngles = new Vector3(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(-180f, 0));

			                Quaternion rotation = target.transform.rotation * slashRotation;

			                Vector3 pos = target.transform.localPosition;
			                pos.y += 3f;

			                // A critical hit spawns three slashes, each turned a further 120
			                // degrees around z from the last; a normal hit spawns one.
			                for (int i = 0; i < (attack.IsCritical ? 3 : 1); ++i)
			                {
			                    GameObject slashFx = PoolManager.Instance.Instantiate("SlashFX", pos, rotation, 1f);
			                    slashFx.transform.SetParent(_arena.transform);
			                    SpriteRenderer slashRenderer = slashFx.GetComponent<SpriteRenderer>();
			                    slashRenderer.color = Utils.ColorFromElement(attacker.Monster.Definition.Element, true);
			                    slashRotation.eulerAngles = new Vector3(0, 0, 120f);

			                    slashFx.transform.localScale = new Vector3(2f, 2f, 2f);
			                    rotation *= slashRotation;
			                }
			                #endregion

			                int attackerIndex = attack.attacker.Index;
			                int targetIndex = attack.target.Index;

			                // Animate the card to show the attack
			                _hud.Vignettes[attackerIndex].transform.DOLocalMove(new Vector3(0f, _cardsNominalY + 110f, 0f), 0.1f).SetEase(Ease.InQuad);
			                _hud.Vignettes[attackerIndex].transform.DOLocalMove(new Vector3(0f, _cardsNominalY, 0f), 0.3f).SetEase(Ease.OutBounce).SetDelay(0.1f);
			                _hud.PlayersAtb[attackerIndex].SetATB(0f, false, true);
			                _hud.EnnemiesAtb[targetIndex].SetHP((float)attack.target.HPLeft / (float)attack.target.Monster.Hp, true);
			                // On this side the opponent's gauge shakes rather than its card.
			                _hud.EnnemiesAtb[targetIndex].transform.DOShakePosition(0.3f, 30f, 40, 80f, false, true);

			                if (attack.target.HPLeft == 0)
			                {
			                    target.SetDead();
			                    EnnemyDies(targetIndex);
			                }

			                FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterPlayerAttack, _pvpSolver, true, false, attack.attacker.Monster, attack.target.Monster);
			                FightManager.Instance.InferAbilitiesPvP(AbilityTriggerOpportunity.AfterEnemyAttack, _pvpSolver, false, false, attack.attacker.Monster, attack.target.Monster);
			            }
						
						// manage the hit effect and the death
						// as scheduled in the solver script
						target.PVPHit(attack.DP, attack.IsCritical, attack.coeff,_camera.gameObject);
						
						if (attack.target.HPLeft == 0)
						{
							target.Kill();
							
							if (attack.PlayerAttacks)
							{
								++_ennemiesDead;
							}
							else
							{
								++_playersDead;
							}
						}
						else
						{
							// A survivor bounces with random scale factors between 0.8 and 0.95.
							target.Bounce(0.8f + UnityEngine.Random.value*0.15f, 0.8f + UnityEngine.Random.value*0.15f, 0.1f, 0.5f, 0f, 3f);
						}
						
						// Refreshes the attacking side's fury counter after the hit.
						UpdateSkillCounter(attack.PlayerAttacks);
						
						CallbackInvoker.Instance.InvokeCallback(NextAttack, null, 1f);
					}
				}
			}
		}
		
		// Reached by every branch that did not return early, after the wave swap or attack has
		// been handled.
		FightManager.Instance.CleanUpAbilities();
		UpdateElementsAndSkillsBadges();
	}
	
	public void AnimateEndOfArena(bool displayWin,int pointsDelta)
    {
		_hud.AnimateFinalElements(displayWin, pointsDelta);
	}

	/// <summary>
	/// Re-solves the same model with a second solver and compares both winner summaries, logging
	/// both fight logs on a mismatch. Successive calls then alternate between reversing the current
	/// model and replacing it with a random fight.
	/// </summary>
	private void CheckAndStartNewFight()
	{
		string stats = _pvpSolver.GetWinnerStats();
		Debug.Log(stats);

		PvPFightSolver secondSolver = new PvPFightSolver(this.PvPModel);
		secondSolver.SolveFight();
		
		string stats2 = secondSolver.GetWinnerStats();
		Debug.Log(stats2);
		
		if (stats != stats2)
		{
			Debug.LogWarning("Simulation differs");
			
			if (_pvpSolver.Log != null)
			{
				Debug.Log(_pvpSolver.Log.ToString());
			}
			
			Debug.Log(secondSolver.Log.ToString());
		}
		else
		{
			Debug.Log("<color=#00ff00>Simulation matches</color>");
		}

		if (!_reversed)
		{
			_reversed = true;
			PvPModel.Reverse();
		}
		else
		{
			_reversed = false;
			PvPModel = Utils.RandomPVPFight();
		}
	}
	
	/// <summary>
	/// Tracks which half of that alternation CheckAndStartNewFight is in.
	/// </summary>
	private bool _reversed = false;
	/// <summary>
	/// Number of skill effects still animating; while above zero, NextAttack keeps waiting.
	/// </summary>
	private int _pendingSkillEffects;
	
	public void TransitBackToMenu()
	{
		CleanupArena();
		MenuManager.Instance.PlayMenuMusic(false);
		PvPManager.Instance.OpenPvPHomeMenu(false, true);
	}

	private void PlayerDies(int playerIdx)
	{
		// Losing the caster slot hides the fury counter, since UpdateSkillCounter requires that
		// slot alive; SetDead is called before this method in both of its callers.
		if (playerIdx == FightManager.TEAM_SIZE - 1)
		{
			UpdateSkillCounter(true);
		}
		
		// The card and gauge are hidden 0.5 s later, leaving time for the hit feedback.
		CallbackInvoker.Instance.InvokeCallback(a => {
			_hud.PlayersAtb[playerIdx].gameObject.SetActive(false);
			_hud.Vignettes[playerIdx].gameObject.SetActive(false);
		}, null, 0.5f);
	}
	
	private void EnnemyDies(int enemyIdx)
	{
		if (enemyIdx == FightManager.TEAM_SIZE - 1)
		{
			UpdateSkillCounter(false);
		}

		CallbackInvoker.Instance.InvokeCallback(a => {
			_hud.EnnemiesAtb[enemyIdx].gameObject.SetActive(false);
			_hud.EnnemiesVignettes[enemyIdx].gameObject.SetActive(false);
		}, null, 0.5f);
	}

	/// <summary>
	/// Deaths within the current wave, compared with TEAM_SIZE to detect a wiped wave; reset when a
	/// new wave is set.
	/// </summary>
	private int _playersDead;
	private int _ennemiesDead;
	/// <summary>
	/// Waves lost so far, used as the index of the next cross to show.
	/// </summary>
	private int _playersWaveDead;
	private int _ennemiesWaveDead;

	private EnnemyScript FindMonster(PlayerMonster mon)
	{
		return _monstersIndex[mon];
	}

	/// <summary>
	/// Builds the player wave from PvPModel.playerTeam[wave, slot]. Monsters from earlier waves are
	/// only removed from the list; their objects stay under _arena until it is destroyed.
	/// </summary>
	private void SetPlayerTeam(int wave)
	{		
		_playersDead = 0;
		_playerMonsters.Clear();
		UnityEngine.Object ennemyModel = Resources.Load("Ennemy");

		// The player side's permanent abilities are stopped before the new leader is shown;
		// StartLeaderSkill restarts them where the caller asks.
		FightManager.Instance.StopPermanentAbility(_pvpSolver, true);

		var playerLeaderMonster = PvPModel.playerTeam[wave, 0];
		if (!string.IsNullOrEmpty(playerLeaderMonster.Definition.LeaderAbility))
			_hud.PlayerLeaderSkill.text = LocalizationManager.Instance.Localize(playerLeaderMonster.Definition.LeaderAbility);
		else
			_hud.PlayerLeaderSkill.text = LocalizationManager.Instance.Localize("no_leader_skill");

		BestFitStaticFont.UpdateFontSize(_hud.PlayerLeaderSkill);
		// The team panel starts 300 below and bounces up to 0 at the end of this method.
		_hud.playerTeamHolder.transform.localPosition = new Vector3(0f, -300, 0);
		
		// Slot 0 is labelled as leader in red, slot 2 as caster in blue, and slot 1 gets no label.
		for (int i = 0; i < 3; ++i)
		{
			PlayerMonster monster = PvPModel.playerTeam[wave,i];
			string label = string.Empty;
			Color labelColor = Color.red;

			if (i == 0)
			{
				label = LocalizationManager.Instance.Localize("pvp_leader");
			}
			else if (i == 2)
			{
				label = LocalizationManager.Instance.Localize("pvp_caster");
				labelColor = Color.blue;
			}
			
			_hud.Vignettes[i].SetAdvancedUI(monster, label, labelColor);
			_hud.Vignettes[i].Monster = monster;
			_hud.Vignettes[i].gameObject.SetActive(true);
			_hud.PlayersAtb[i].gameObject.SetActive(true);
			_hud.PlayersAtb[i].SetHP(1f);
			_hud.PlayersAtb[i].Element = monster.Definition.Element;
			_hud.Vignettes[i].HideFuryLabel();
			
			//create the arena monsters
			var fightMonster = (GameObject)UnityEngine.Object.Instantiate(ennemyModel);
			fightMonster.transform.SetParent(_arena.transform);
			fightMonster.name = "PlayerMonster" + i + " (Clone)";
			var script = fightMonster.GetComponent<EnnemyScript>();
			script.Monster = new NPCMonster(monster.MonsterId, 1, 0, MonsterStarGrowthModel.HPAndDP);
			// Spawned inactive; FadeInMonsters turns them on 0.5 s later behind a portal effect.
			fightMonster.SetActive(false);
			
			float pot = 5f;
			// Slots sit at x = -5, 0 and 5; the middle slot (i = 1) stands further back at z -12.3
			// and the outer ones at -9.69.
			float posX = (i - 1)*pot;
			fightMonster.transform.localPosition = new Vector3(posX,0f, (i%2) != 0 ? -12.3f:-9.69f);
			fightMonster.transform.localRotation = Quaternion.AngleAxis(180f, new Vector3(0f, 1f, 0f));
			script.NominalX = posX;
			
			script.CameraGameObject = _camera.gameObject;
			script.NoChallenges = true;
			
			_playerMonsters.Add(script);
			// Registering the model monster here is what lets FindMonster resolve the solver's
			// attacks.
			_monstersIndex[monster] = script;
		}

		UpdateElementsAndSkillsBadges();
		UpdateSkillCounter(true);
		
		SoundManager.instance.PlaySound("Sound/SoundFX/fusion_uplifting", 1f, 1f, 0f);
		_hud.playerTeamHolder.transform.DOLocalMove(new Vector3(0f, 0f, 0f), 0.5f).SetEase(Ease.OutBounce).SetDelay(0f);
		_hud.playerTeamHolder.gameObject.SetActive(true);
		
		// Fade in
		CallbackInvoker.Instance.InvokeCallback(a => {FadeInMonsters(_playerMonsters);}, null, 0.5f);
	}
	
	/// <summary>
	/// Same build as SetPlayerTeam for the opponent's wave, placed at z 5 for outer slots and 6 for
	/// the middle one. This side also resets the gauges and sets their notch count.
	/// </summary>
	private void SetOpponentTeam(int wave)
	{		
		_ennemiesDead = 0;

		FightManager.Instance.StopPermanentAbility(_pvpSolver, false);

		_ennemyMonsters.Clear();
		UnityEngine.Object ennemyModel = Resources.Load("Ennemy");

		var enemyLeaderMonster = PvPModel.opponentTeam[wave,0];
		if (!string.IsNullOrEmpty(enemyLeaderMonster.Definition.LeaderAbility))
			_hud.EnemyLeaderSkill.text = LocalizationManager.Instance.Localize(enemyLeaderMonster.Definition.LeaderAbility);
		else
			_hud.EnemyLeaderSkill.text = LocalizationManager.Instance.Localize("no_leader_skill");

		BestFitStaticFont.UpdateFontSize(_hud.EnemyLeaderSkill);
		_hud.opponentTeamHolder.transform.localPosition = new Vector3(0f, -300, 0);
		
		for (int i = 0; i < 3; ++i)
		{
			PlayerMonster monster = PvPModel.opponentTeam[wave,i];
			string label = string.Empty;
			Color labelColor = Color.red;
			
			if (i == 0)
			{
				label = LocalizationManager.Instance.Localize("pvp_leader");
			}
			else if (i == 2)
			{
				label = LocalizationManager.Instance.Localize("pvp_caster");
				labelColor = Color.blue;
			}

			_hud.EnnemiesVignettes[i].SetAdvancedUI(monster, label, labelColor);
			
			//create the arena monsters
			var fightMonster = (GameObject)UnityEngine.Object.Instantiate(ennemyModel);
			fightMonster.transform.SetParent(_arena.transform);
			fightMonster.name = "OpponentMonster" + i + " (Clone)";
			var script = fightMonster.GetComponent<EnnemyScript>();
			script.Monster = new NPCMonster(monster.MonsterId, 1, 0, MonsterStarGrowthModel.HPAndDP);
			fightMonster.SetActive(false);
			
			float pot = 5f;
			float posX = (i - 1)*pot;
			fightMonster.transform.localPosition = new Vector3(posX,0f, (i%2) != 0 ? 6f:5f);
			fightMonster.transform.localRotation = Quaternion.AngleAxis(180f, new Vector3(0f, 1f, 0f));
			
			script.NominalX = posX;
			
			script.CameraGameObject = _camera.gameObject;
			script.NoChallenges = true;
			
			_ennemyMonsters.Add(script);

			_monstersIndex[monster] = script;
			
			// init HUD
			_hud.EnnemiesAtb[i].SetATB(0f, false, false);
			_hud.EnnemiesAtb[i].SetHP(1f);
			_hud.EnnemiesAtb[i].Element = script.Monster.Definition.Element;
			
			// Notch count is 2 * TOTAL_ATTACK_QUANTUM / AttackInitiative, computed in float
			// because of 2f.
			_hud.EnnemiesAtb[i].SetNumDents((2f*FightManager.TOTAL_ATTACK_QUANTUM/script.Monster.Definition.AttackInitiative));
			_hud.EnnemiesAtb[i].gameObject.SetActive(true);
			
			_hud.EnnemiesVignettes[i].Monster = monster;
			_hud.EnnemiesVignettes[i].gameObject.SetActive(true);
			_hud.EnnemiesVignettes[i].HideFuryLabel();
		}
		
		UpdateElementsAndSkillsBadges();
		SoundManager.instance.PlaySound("Sound/SoundFX/fusion_uplifting", 1f, 1f, 0f);
		_hud.opponentTeamHolder.transform.DOLocalMove(new Vector3(0f, 0f, 0f), 0.5f).SetEase(Ease.OutBounce).SetDelay(0f);
		_hud.opponentTeamHolder.gameObject.SetActive(true);
		UpdateSkillCounter(false);
		
		// Fade in
		CallbackInvoker.Instance.InvokeCallback(a => {FadeInMonsters(_ennemyMonsters);}, null, 0.5f);
	}
	
	/// <summary>
	/// Shows the side's fury from the solver; the counter is visible only while fury is above zero
	/// and the caster slot (TEAM_SIZE - 1) exists and is alive.
	/// </summary>
	private void UpdateSkillCounter(bool playerSide)
	{
		int fury = playerSide ? _pvpSolver.PlayerFury : _pvpSolver.OpponentFury;
		Text skillCounter = playerSide ? _hud.PlayerSkillCounter : _hud.EnemySkillCounter;
		Image skillLightning = playerSide ? _hud.PlayerSkillLighting : _hud.EnemySkillLighting;
		List<EnnemyScript> team = playerSide ? PlayerMonsters : EnnemyMonsters;
		bool lastMonsterAlive = team.Count >= FightManager.TEAM_SIZE && team[FightManager.TEAM_SIZE - 1] != null && !team[FightManager.TEAM_SIZE - 1].IsDead;

		skillCounter.gameObject.SetActive(fury > 0 && lastMonsterAlive);
		Utils.BumpAnim(skillCounter.transform);
		
		// Fury reaching zero from a non-zero shown value plays the caster card's ready animation
		// once, before the text is changed to "0".
		if (skillCounter.text != "0" && fury == 0)
		{
			PVPCombatVignette vignette = playerSide ? _hud.Vignettes[FightManager.TEAM_SIZE - 1] : _hud.EnnemiesVignettes[FightManager.TEAM_SIZE - 1];
			vignette.SkillReadyAnim();
		}
		
		skillCounter.text = fury.ToString();
		// The lightning icon is full white at zero fury and half-transparent black otherwise.
		skillLightning.color = fury <= 0 ? new Color(1f, 1f, 1f, 1f) : new Color(0f, 0f, 0f, 0.5f);
	}

	private void FadeInMonsters(List<EnnemyScript> monsterScripts)
	{
		int i = 0;
		foreach (EnnemyScript ms in monsterScripts)
		{
			// The portal array must have at least as many entries as the team list; each portal is
			// moved to its monster.
			GameObject portal = _hud.TeleportPortal[i++];
			portal.transform.position = ms.transform.position;
			// Turning the portal off then on restarts it even if it was already active.
			portal.SetActive(false);
			portal.SetActive(true);
			
			ms.gameObject.SetActive(true);
			ms.AppearFade();
		}
	}

	/// <summary>
	/// Loads textures and cards for every [wave, slot] pair, looping TEAM_SIZE times for both
	/// indexes, so the array must have at least TEAM_SIZE waves and slots.
	/// </summary>
	private void PreloadTeam(PlayerMonster[,] team)
    {
		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			for (int j = 0; j < FightManager.TEAM_SIZE; ++j)
			{
				Utils.MonterTextureFromId(team[i, j].MonsterId);
				Utils.MonterCardFromId(team[i, j].MonsterId);
			}
		}
	}
	
	/// <summary>
	/// Destroys everything this class spawned and resets the playback speed; Time.timeScale itself
	/// is not changed here.
	/// </summary>
	public void CleanupArena()
	{
		FightManager.Instance.CleanUpAbilities();
		_playbackSpeed = 1;
		
		if (_arena != null)
		{
			// Destroying the arena also removes the monsters and slash effects parented to it.
			GameObject.Destroy(_arena);
			_arena = null;
		}
		
		if (_skyDome != null)
		{
			GameObject.Destroy(_skyDome);
			_skyDome = null;
		}
		
		foreach (EnnemyScript ms in _playerMonsters)
		{
			if (ms != null && ms.gameObject != null)
			{
				GameObject.Destroy(ms.gameObject);
			}
		}
		
		_playerMonsters.Clear();

		foreach (EnnemyScript ms in _ennemyMonsters)
		{
			if (ms != null && ms.gameObject != null)
			{
				GameObject.Destroy(ms.gameObject);
			}
		}
		
		_ennemyMonsters.Clear();

		if (_listOfFxs != null)
		{
			foreach (GameObject fx in _listOfFxs)
			{
				if (fx != null)
				{
					GameObject.Destroy(fx);
				}
			}
			_listOfFxs.Clear();
		}

	}

	internal EnnemiATB GetMonsterAtb(Monster monster)
	{
		return null;
	}

	/// <summary>
	/// Returns the HUD object for a living monster: its card on the player side, its tracker on the
	/// opponent side, or null if it is dead or not found.
	/// </summary>
	internal GameObject GetCardByMonster(Monster monster)
	{
		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			if (_pvpSolver.PlayerState[i] != null && _pvpSolver.PlayerState[i].Monster == monster && !_pvpSolver.PlayerState[i].IsDead)
			{
				return _hud.Vignettes[i].gameObject;
			}
		}

		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			if (_pvpSolver.OpponentState[i] != null && _pvpSolver.OpponentState[i].Monster == monster && !_pvpSolver.OpponentState[i].IsDead)
			{
				return _hud.EnnemiesTrackers[i].gameObject;
			}
		}
		
		return null;
	}	
	
	/// <summary>
	/// Maps a solver slot to the script at the same list index; a dead match is skipped unless
	/// allowDead is set, and the search goes on to the opponent side.
	/// </summary>
	internal EnnemyScript EnemyScriptByMonster(Monster monster, bool allowDead = false)
	{
		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			if (_pvpSolver.PlayerState[i] != null && _pvpSolver.PlayerState[i].Monster == monster)
			{
				if (allowDead || !_pvpSolver.PlayerState[i].IsDead)
				{
					return _playerMonsters[i];
				}
			}
		}

		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			if (_pvpSolver.OpponentState[i] != null && _pvpSolver.OpponentState[i].Monster == monster)
			{
				if (allowDead || !_pvpSolver.OpponentState[i].IsDead)
				{
					return _ennemyMonsters[i];
				}
			}
		}
		
		return null;
	}

	/// <summary>
	/// Same search as EnemyScriptByMonster but returns the solver state itself.
	/// </summary>
	internal MonsterState MonsterStateByMonster(Monster monster, bool allowDead = false)
	{
		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			if (_pvpSolver.PlayerState[i] != null && _pvpSolver.PlayerState[i].Monster == monster)
			{
				if (allowDead || !_pvpSolver.PlayerState[i].IsDead)
				{
					return _pvpSolver.PlayerState[i];
				}
			}
		}

		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			if (_pvpSolver.OpponentState[i] != null && _pvpSolver.OpponentState[i].Monster == monster)
			{
				if (allowDead || !_pvpSolver.OpponentState[i].IsDead)
				{
					return _pvpSolver.OpponentState[i];
				}
			}
		}
		
		return null;
	}

	/// <summary>
	/// Only checks the current player wave list.
	/// </summary>
	internal bool IsPlayerSide(EnnemyScript script)
	{
		if (_playerMonsters.Contains(script))
			return true;

		return false;
	}

	/// <summary>
	/// Compares by reference against the solver's player states.
	/// </summary>
	internal bool IsPlayerSide(MonsterState monster)
	{
		foreach(var m in _pvpSolver.PlayerState)
		{
			if (m == monster)
				return true;
		}

		return false;
	}

	//-------------------------------------------------------------------------

	public void AddPendingSkillEffect(int count = 1)
	{
		_pendingSkillEffects += count;

		if (_pendingSkillEffects < 0)
			_pendingSkillEffects = 0;
	}

	/// <summary>
	/// Hit from an ability rather than an attack. Dead monsters are still looked up, and a killing
	/// hit updates the HUD and raises the per-wave death counter here itself.
	/// </summary>
	internal void HitAnimation(Monster monster, int damagesGiven,float match)
	{
		EnnemyScript opponent = EnemyScriptByMonster(monster, true);
		MonsterState opponentState = MonsterStateByMonster(monster, true);
		bool isPlayer = IsPlayerSide(opponentState);
		
		// manage the hit effect and the death
		if (opponent != null)
		{
			opponent.PVPHit(damagesGiven, false, match, _camera);
			
			if (opponent != null && opponentState != null)
			{
				if(isPlayer)
				{
					// The slot index comes from the state's position in the solver array and
					// indexes both the card and the gauge.
					int targetIndex = Array.IndexOf<MonsterState>(_pvpSolver.PlayerState, opponentState);
					
					_hud.Vignettes[targetIndex].transform.DOShakePosition(0.3f, 30f, 40, 80, false, true).SetDelay(0.2f);
					
					_hud.PlayersAtb[targetIndex].SetHP((float)opponentState.HPLeft / (float)opponentState.Monster.Hp, true);
					if (opponentState.HPLeft == 0)
					{
						// Kill runs before SetDead here, while NextAttack calls SetDead first; in
						// both cases PlayerDies runs after SetDead.
						opponent.Kill();
						opponent.SetDead();
						PlayerDies(targetIndex);
						++_playersDead;
					}
				}
				else
				{
					int targetIndex = Array.IndexOf<MonsterState>(_pvpSolver.OpponentState, opponentState);
					
					_hud.EnnemiesAtb[targetIndex].SetHP((float)opponentState.HPLeft / (float)opponentState.Monster.Hp, true);
					_hud.EnnemiesVignettes[targetIndex].transform.DOShakePosition(0.3f, 30f, 40, 80, false, true).SetDelay(0.2f);
					
					if (opponentState.HPLeft == 0)
					{
						opponent.Kill();
						opponent.SetDead();
						EnnemyDies(targetIndex);
                        ++_ennemiesDead;
                    }
				}
			}
		}
	}

	/// <summary>
	/// Refreshes one monster's gauge and position after an ability changed it, using the solver's
	/// slot index; an index of -1 logs a warning and leaves the HUD unchanged.
	/// </summary>
	internal void UpdateMonsterStatus(MonsterState scr, bool fromTeam) 
	{
		// The team is the one of the monster whose gauge changed, whichever side cast the ability.
		if (IsPlayerSide(scr)) //playerteam
		{
			var state = scr;
			var index = _pvpSolver.GetIndexOfState(scr, true);
			if (index == -1)
			{
				Debug.LogWarning("Monster state not found in team");
				return;
			}
			
			if (state != null && !state.IsDead && _playerMonsters[index] != null && _playerMonsters[index].gameObject != null)
			{
				// Same ready fraction as the refresh in NextAttack, so both paths draw the bar the
				// same way.
				float atbReady = state.AttackIn / state.AttackInMax;
				
				_hud.Vignettes[index].gameObject.SetActive(true);
				_hud.PlayersAtb[index].SetATB(1f - atbReady, false, true);
				_playerMonsters[index].AdjustPositionPvP(index, atbReady);
			}
			else
			{
				_hud.Vignettes[index].gameObject.SetActive(false);
			}
		}
		else //ennemy team
		{
			var state = scr;
			var index = _pvpSolver.GetIndexOfState(scr, false);
			if (index == -1)
			{
				Debug.LogWarning("Monster state not found in ennemies");
				return;
			}
			
			if (state != null && !state.IsDead && _ennemyMonsters[index] != null && _ennemyMonsters[index].gameObject != null)
			{
				float atbReady = state.AttackIn / state.AttackInMax;

				_hud.EnnemiesAtb[index].gameObject.SetActive(true);
				_hud.EnnemiesVignettes[index].gameObject.SetActive(true);
				_hud.EnnemiesAtb[index].SetATB(1f - atbReady, false, true);
				_ennemyMonsters[index].AdjustPositionPvP(index, atbReady, false);
			}
			else
			{
				_hud.EnnemiesAtb[index].gameObject.SetActive(false);
				_hud.EnnemiesVignettes[index].gameObject.SetActive(false);
			}
		}
	}
	
	/// <summary>
	/// Only updates slots whose card already shows the solver's monster id, so cards from a
	/// previous wave are skipped while a new wave is being loaded.
	/// </summary>
	private void UpdateElementsAndSkillsBadges()
	{
		for (int i = 0; i < 3; ++i)
		{
			if (_pvpSolver.PlayerState[i] != null 
				&& _pvpSolver.PlayerState[i].IsDead == false 
				&& _hud.Vignettes[i].Monster != null
				&& _hud.Vignettes[i].Monster.MonsterId == _pvpSolver.PlayerState[i].Monster.MonsterId)
			{
				if (_playerMonsters.Count > i && _playerMonsters[i] != null)
				{
					// The arena glow uses the true form of IsAffectedByAbility, and the card's
					// ability state uses the false form.
					_playerMonsters[i].AbilityShine = FightManager.Instance.IsAffectedByAbility(_pvpSolver.PlayerState[i].Monster, true);
				}

				// The element shown is the computed one, which abilities may change, and both the
				// card and the gauge get it.
				MonsterElement element = FightManager.Instance.ComputeMonsterElement(_pvpSolver.PlayerState[i].Monster);
				_hud.Vignettes[i].SetDisplayedElement(element);
				_hud.Vignettes[i].HasAbilityState = FightManager.Instance.IsAffectedByAbility(_pvpSolver.PlayerState[i].Monster, false);
				_hud.PlayersAtb[i].Element = element;
				
				// Ability badges
				_hud.Vignettes[i].AbilityIconStatus.SetIcons(FightManager.Instance.GetAbilityIconsForMonster(_pvpSolver.PlayerState[i].Monster));
			}
		}
		
		for (int i = 0; i < 3; ++i)
		{
			if (_pvpSolver.OpponentState[i] != null 
				&& _pvpSolver.OpponentState[i].IsDead == false 
				&& _hud.EnnemiesVignettes[i].Monster != null
				&& _hud.EnnemiesVignettes[i].Monster.MonsterId == _pvpSolver.OpponentState[i].Monster.MonsterId)
			{
				if (_ennemyMonsters.Count > i && _ennemyMonsters[i] != null)
				{
					_ennemyMonsters[i].AbilityShine = FightManager.Instance.IsAffectedByAbility(_pvpSolver.OpponentState[i].Monster, true);
				}
				
				MonsterElement element = FightManager.Instance.ComputeMonsterElement(_pvpSolver.OpponentState[i].Monster);
				_hud.EnnemiesVignettes[i].SetDisplayedElement(element);
				_hud.EnnemiesVignettes[i].HasAbilityState = FightManager.Instance.IsAffectedByAbility(_pvpSolver.OpponentState[i].Monster, false);
				_hud.EnnemiesAtb[i].Element = element;
				
				// Ability badges
				_hud.EnnemiesVignettes[i].AbilityIconStatus.SetIcons(FightManager.Instance.GetAbilityIconsForMonster(_pvpSolver.OpponentState[i].Monster));
			}
		}
	}
	
	/// <summary>
	/// Resets every HP bar from the solver, dead slots included, using HPLeft / Hp.
	/// </summary>
	internal void UpdateAllHP()
	{
		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			var state = _pvpSolver.PlayerState[i];
			if (state != null)
			{
				_hud.PlayersAtb[i].SetHP((float)state.HPLeft / (float)state.Monster.Hp, true);
			}
		}
		
		for (int i = 0; i < FightManager.TEAM_SIZE; ++i)
		{
			var state = _pvpSolver.OpponentState[i];
			if (state != null)
			{
				_hud.EnnemiesAtb[i].SetHP((float)state.HPLeft / (float)state.Monster.Hp, true);
			}
		}
	}
	
	public void OnFastForwardClick()
	{
		// Cycles the speed 1, 2, 4, 8 and back to 1, since 16 exceeds the limit.
		_playbackSpeed *= 2;
		
		if (_playbackSpeed > 8)
		{
			_playbackSpeed = 1;
		}
		
		_hud.FastForwardText.text = _playbackSpeed == 1 ? string.Empty : "x" + _playbackSpeed;

		// After the fight ends the speed is only stored and the ending keeps running at normal
		// time.
		if (!_pvpSolver.FightComplete)
		{
			Time.timeScale = _playbackSpeed;
		}
	}

	/// <summary>
	/// Moves the single shared FX holder to the team center, so a later call for either side moves
	/// the same transform.
	/// </summary>
	public Transform GetTeamCenterTransform(bool playerSide)
	{
		Transform trans = _hud.TeamFXHolder;
		trans.transform.position = GetTeamCenterPos(playerSide);
		return trans;
	}

	/// <summary>
	/// Distance in slots between the first and last living monster: slots 0 and 2 alive gives 2,
	/// one survivor gives 0, and no survivors also gives 0.
	/// </summary>
	public int GetTeamWidth(bool playerSide)
	{
		int minIdx = 3;
		int maxIdx = -1;
		
		List<EnnemyScript> monsters = playerSide ? PlayerMonsters : EnnemyMonsters;
		int i = 0;
		foreach(var m in monsters)
		{
			if (m != null && !m.IsDead)
			{
				if (i > maxIdx)
					maxIdx = i;
				
				if (i < minIdx)
					minIdx = i;
			}

			++i;
		}
		
		if (maxIdx < 0)
		{
			return 0;
		}
		else
		{
			return maxIdx - minIdx;
		}
	}

	/// <summary>
	/// Averages the local positions of living monsters and raises the result by height. If none are
	/// alive or defaultCenter is set, it uses a fixed point: z -12.47 for the player side, 5.8 for
	/// the opponent.
	/// </summary>
	public Vector3 GetTeamCenterPos(bool playerSide, bool defaultCenter = false, float height = 2.5f)
	{
		int count = 0;
		var pos = new Vector3(0f, 0f, 0f);
		
		List<EnnemyScript> monsters =  playerSide ? PlayerMonsters:EnnemyMonsters;
		if(!defaultCenter)
        {
			foreach (var m in monsters)
			{
				if (m != null && !m.IsDead)
				{
					pos += m.transform.localPosition;
					count++;
				}
			}
		}
		
		if(count == 0)
        {
			pos = playerSide ?  new Vector3(0f, 0f, -12.47f):new Vector3(0f, 0f, 5.8f);
        }
        else
        {
			// For a full player wave at x -5, 0, 5 and z -9.69, -12.3, -9.69 the average is (0, 0,
			// -10.56).
			pos /= count;
		}
		
		pos.y += height;
		return pos;

	}

}

/*
 * Runs one enemy sprite in a Unity scene. Assigning Monster copies animation settings from its
 * definition, scales life by difficulty, sets the first attack countdown and requests the texture.
 * The texture callback builds the sprite, sizes the collider and turns on material switching. Each
 * frame UpdateOrientation turns the enemy toward the camera and applies breathing, floating and
 * shake. In fights Updateturn counts AttackIn down and chains JumpTo and Bounce tweens by their
 * delays, and Hit lowers Life, shows damage and, on a kill with a maze, runs Kill, loot drops and
 * a deactivate-then-destroy sequence.
 */
using UnityEngine;
using System;
using Random = UnityEngine.Random;
using DG.Tweening;


public class EnnemyScript : MonoBehaviour {
	/// <summary>
	/// Raised from onSpriteLoaded after the sprite is set and the random phases are picked, but
	/// before the collider is resized and the material is chosen.
	/// </summary>
	public event System.EventHandler OnTextureLoaded;
	
	/// <summary>
	/// The killed argument is IsDead when Hit finishes, so it is also true if SetDead ran earlier.
	/// </summary>
	public delegate void HitDelegate( EnnemyScript sender, bool killed) ;
	public event HitDelegate OnHit;
	
	/// <summary>
	/// Raised from Updateturn when the countdown passes zero, after the attack tweens are queued.
	/// </summary>
	public delegate void AttackDelegate( EnnemyScript sender ) ;
	public event AttackDelegate OnAttack;
	
	/// <summary>
	/// Base size of the sprite, used as the centre of the breathing scale and in the height
	/// properties; the Monster setter overwrites it.
	/// </summary>
	public float Scale = 0.8f;
	public float OffsetX;
	public float OffsetY;
	
	//Breathing
	public float BreatheX = 0.05f;
	/// <summary>
	/// Breathing multiplies time by BreatheSpeed; BreathePhase shifts the Y wave against the X
	/// wave.
	/// </summary>
	public float BreatheY = 0.05f;
	public float BreatheSpeed = 1f;
	public float BreathePhase = 1.5f;

	//Floating
	public float FloatX = 0f;
	/// <summary>
	/// Floating X follows a cosine and Y a sine, each with its own speed.
	/// </summary>
	public float FloatY = 0f;
	public float FloatXSpeed = 1f;
	public float FloatYSpeed = 1f;

	// Shadow
	public float ShadowSize = 1;
	
	//Bounciness in the Maze
	public float Bouncyness = 1;
	/// <summary>
	/// Bouncyness scales the squash depth in Bounce calls, and Jumpyness scales jump heights.
	/// </summary>
	public float Jumpyness = 1;
	
	//Monster animation
	private GameObject _sprite;
	/// <summary>
	/// The root carries the jump arc and squash tweens, the child sprite carries breathing and
	/// floating, and the shadow follows the sprite's X offset; UpdateGameObjects finds all three on
	/// first use.
	/// </summary>
	private GameObject _ennemyRoot;
	private GameObject _shadow;

	//Monster Entity
	private NPCMonster _monster;
	
	//Hit animation
	private SpriteRenderer _spriteRenderer;

	/// <summary>
	/// Shake raises these and then tweens the amplitude back to 0; the frequency keeps its last
	/// value.
	/// </summary>
	private float _shakeAmplitude = 0;
	private float _shakeFrequency = 0;
	
	public SpriteRenderer SpriteRenderer { get { return _spriteRenderer ; } }
	public float ShakeAmplitude      { get { return _shakeAmplitude ;    } set { _shakeAmplitude =  value ; } } 
	public float ShakeFrequency      { get { return _shakeFrequency ;    } set { _shakeFrequency =  value ; }  } 
	
	//4th dimention shine
	//texture pixel dimensions
	int _texWidth;
	/// <summary>
	/// Stays 0 until a texture has loaded, and UpdateMaterial returns early while it is 0.
	/// </summary>
	int _texHeight;
	
	/// <summary>
	/// Kept so it can be handed back to ImageManager when replaced or when the object is destroyed.
	/// </summary>
	Texture2D _texture;
	
	/// <summary>
	/// Landing X used by JumpTo when no landingX is passed.
	/// </summary>
	public float NominalX;
	/// <summary>
	/// Filled in Start when left empty; UpdateOrientation skips rotation while it is null.
	/// </summary>
	public GameObject CameraGameObject;
	
	public Material RegularMaterial;
	public Material SparklingMaterial;
	public Material SparklingBackMaterial;
	
	
	bool _isDead;
	public bool IsDead {
		get {
			return _isDead;
		}
	}
	
	/// <summary>
	/// Phase offsets from 0 to 2π, picked on each texture load, that shift this enemy's breathing
	/// and floating waves.
	/// </summary>
	float pulseRandom;	
	float floatRandom;	
	
	/// <summary>
	/// True from the start of an attack until FinishAttack runs 0.8 s later; AdjustPosition does
	/// nothing in that time so it cannot cut the attack tweens.
	/// </summary>
	bool _attacking;
	
	public bool NoChallenges = false; // used when a monster is killed without updating challenge status (abilites that proc's the damage to monster should set it to true)
	
	public int MaxLife = 6;
	public int Life = 6;
	
	/// <summary>
	/// Remaining countdown before the next attack. Updateturn lowers it and CurrentZ turns it into
	/// a depth.
	/// </summary>
	public float AttackIn = 5;
	
	/// <summary>
	/// The setter sets _monster before the line that reads Monster.Hp, so it must stay first.
	/// </summary>
	public NPCMonster Monster 
	{	
		get 
		{
			return _monster;
		}
		set 
		{	
			_monster = value;
				Scale = value.Definition.Animation.Scale;
				OffsetX = value.Definition.Animation.OffsetX;
				OffsetY = value.Definition.Animation.OffsetY;
				
				BreatheX = value.Definition.Animation.BreatheX;
				BreatheY = value.Definition.Animation.BreatheY;
				BreatheSpeed = value.Definition.Animation.BreatheSpeed;
				BreathePhase = value.Definition.Animation.BreathePhase;
				
				FloatX = value.Definition.Animation.FloatX;
				FloatY = value.Definition.Animation.FloatY;
				FloatXSpeed = value.Definition.Animation.FloatXSpeed;
				FloatYSpeed = value.Definition.Animation.FloatYSpeed;
				
				ShadowSize = value.Definition.Animation.ShadowSize;
				
				Bouncyness = value.Definition.Animation.Bouncyness;
				Jumpyness = value.Definition.Animation.Jumpyness;
			// Life and MaxLife are Hp times hpMul, cut to an integer; for example Hp 10 with hpMul
			// 1.25 gives 12.
			Difficulty diff = GlobalGameConfigManager.Instance.ApplicableDifficulty;
			Life = MaxLife = (int)(Monster.Hp * diff.hpMul);
			
			// Registration comes before the texture request; onSpriteLoaded reports the object
			// loaded, which closes this pairing.
			LoadingManager.Instance.RegisterObjectToLoad(this);
			ImageManager.Instance.GetTexture( Utils.MonterTextureFromId(_monster.MonsterId), onSpriteLoaded );
			// Early tutorial: Cube monsters wait a full quantum and the others wait 0.7 of it.
			// Otherwise the wait is random between half and a full quantum.
			if (TutorialManager.Instance.StateIsLowerOrEqualThan(TutorialStep.FirstDungeon))
				AttackIn =  FightManager.TOTAL_ATTACK_QUANTUM * (_monster.MonsterId.Contains("Cube") ? 1f : 0.7f);
			else
				AttackIn = UnityEngine.Random.Range (FightManager.TOTAL_ATTACK_QUANTUM * 0.5f, FightManager.TOTAL_ATTACK_QUANTUM);
		}
	}
	
	/// <summary>
	/// The previous texture is released first, so assigning a new Monster does not keep two.
	/// UpdateGameObjects is called because this can arrive before Start.
	/// </summary>
	void onSpriteLoaded(string texName, Texture2D tex)
	{
		ReleaseTexture();
		_texture = tex;
		UpdateGameObjects();
		
		// Pivot (0.5, 0) is bottom centre, so the sprite stands on the root origin and the height
		// properties measure up from the feet.
		Sprite mySprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0f ));
		_spriteRenderer.sprite = mySprite;	
		
		pulseRandom = UnityEngine.Random.value * Mathf.PI * 2f;
		floatRandom = UnityEngine.Random.value * Mathf.PI * 2f;
		if ( OnTextureLoaded != null )
		{
			OnTextureLoaded(this, new EventArgs() );
		}
		LoadingManager.Instance.ReportObjectLoaded( this );
		
		//Adjust the collider
		float height = MonsterTop;
		BoxCollider box = GetComponent<BoxCollider>();
		box.size = new Vector3( 2, height+1, 0.05f );
		box.center = new Vector3(0, height*0.5f, 0 );
		
		// This is the only place the texture size is set, so material switching starts only after
		// a texture has loaded.
		_texWidth = Utils.PowerOfTwo(tex.width);
		_texHeight = Utils.PowerOfTwo(tex.height);
		UpdateMaterial();		
		
		// Called directly so scale, position and facing are right at once instead of on the next
		// frame.
		Update();
	}
	
	/// <summary>
	/// Three tween stages share one timeline through delays. From 0 to 0.3 s it lunges to z -5 at
	/// 70% of the target's x. From 0.3 to 0.5 s it jumps back to a point mixing that spot and the
	/// PvP slot 30/70. From 0.6 to 0.8 s it hops into the slot. The target is used only for its x;
	/// for example, target x 4 gives a lunge x of 2.8.
	/// </summary>
	internal void AttackPvp(int index, EnnemyScript target, bool PlayerSide) 
	{
		SoundManager.instance.PlaySoundOnce("Sound/SoundFX/ennemy_jump");
		Vector3 targetLocalPosition = target.transform.localPosition;
		float targetLocalPositionX = targetLocalPosition.x;
		
		//Jump toward target's side
		float verticalPosition = -5;
		float halfX = targetLocalPositionX * 0.7f;
		JumpTo (2f+ Random.value*0.5f, 0.5f+Random.value*0.1f, verticalPosition, 0.3f,0,halfX);
		Bounce (1+0.2f*Bouncyness,1-0.3f*Bouncyness,0.1f, 0.6f, 0.3f, 1);

		//Return to the vertical position
		Vector3 pvpPosition = PvPPosition(index, 1.0f, PlayerSide  );
		float ratio = 0.3f;
		float inverseRatio = 1-ratio;
		JumpTo (2, 0, verticalPosition*0.7f + pvpPosition.z*ratio, 0.2f, 0.3f, halfX*ratio + pvpPosition.x*inverseRatio );

		CallbackInvoker.Instance.InvokeCallback(PlayStompDelayed, null, 0.6f );
		
		//Small bounce
		JumpTo (1*Jumpyness, 0, pvpPosition.z, 0.2f, 0.6f,pvpPosition.x);
		
		CallbackInvoker.Instance.InvokeCallback(PlayStompDelayed, null, 0.8f );
	}
	
	void ReleaseTexture()
	{
		ImageManager.Instance.ReleaseTexture( _texture );
		_texture = null;
	}
	/// <summary>
	/// These height properties need a sprite, so they work only after onSpriteLoaded. Sprite height
	/// in world units times Scale, plus OffsetY; with the bottom pivot, half of it is the middle.
	/// </summary>
	public float MonsterCenterY {
		get { 
			return _spriteRenderer.sprite.bounds.size.y*Scale*0.5f + OffsetY; 
		}
	}
	
	public float MonsterTop {
		get { 
			return _spriteRenderer.sprite.bounds.size.y*Scale + OffsetY; 
		}
	}
	
	public float MonsterHeight
	{
		get
		{
			return  _spriteRenderer.sprite.bounds.size.y*Scale;
		}
	}
	
	/// <summary>
	/// Marks the enemy dead with no death animation, loot or event; afterwards Updateturn and
	/// AdjustPosition do nothing.
	/// </summary>
	public void SetDead() 
	{
			_isDead = true; 
			Life = 0;
	}
	
	// Use this for initialization
	void Start () {	
		UpdateGameObjects();
		
		if (CameraGameObject == null) 
			CameraGameObject = Utils.GetMazeCameraGameObject();
	}
	
	/// <summary>
	/// Finds the children by name. Only _ennemyRoot is checked, so all three lookups run once.
	/// Methods that may run before Start call this first.
	/// </summary>
	void UpdateGameObjects()
	{
		if (_ennemyRoot == null)
		{
			_ennemyRoot = transform.Find("EnnemyRoot").gameObject;
			_shadow = transform.Find("EnnemyShadow").gameObject;
			_sprite = _ennemyRoot.transform.Find("EnnemySprite").gameObject;
		
			_spriteRenderer = _sprite.GetComponent<SpriteRenderer>();
		}
	}

	// Update is called once per frame
	void  Update (){
		UpdateOrientation();
	}
	
	/// <summary>
	/// In the arena each side has a facing. If the camera looks against it, the enemy is seen from
	/// behind: it turns an extra 180° and switches to the back material. Outside the arena it takes
	/// the camera's yaw.
	/// </summary>
	public void UpdateOrientation()
	{
		UpdateGameObjects();
		
		if (CameraGameObject != null) 
		{
			//Cut the transformation between texture and world by filling the world transform with the necessary rotation
			if (ArenaScript.Instance.IsActive) {
				bool PlayerSide = ArenaScript.Instance.IsPlayerSide(this);
				Vector3 cameraContextDir = !PlayerSide ? new Vector3(0, 0, 1) : new Vector3(0, 0, -1);
				Vector3 cameraForward = CameraGameObject.transform.forward;
				// Example: on the player side the facing is (0,0,-1); a camera facing (0,0,1)
				// gives dot -1, so it is seen from behind.
				bool seenFromBack = Vector3.Dot(cameraForward, cameraContextDir) < 0; 
				// The material is changed only when the flag flips, not every frame.
				if (seenFromBack != _seenFromBack)
				{
					_seenFromBack = seenFromBack;
					UpdateMaterial();
				}
				float adjustment = _seenFromBack ? 180 : 0;
				transform.eulerAngles= new Vector3(0,CameraGameObject.transform.eulerAngles.y + adjustment,0);
			} else { //look at camera
				transform.eulerAngles = new Vector3(0, CameraGameObject.transform.eulerAngles.y, 0);
			}
		}
		
		//Calcul what pulse and  float are now
		float pulse = Time.time + pulseRandom;
		float floating = Time.time + floatRandom;
		
		// Both waves use cosine despite the names. With Scale 0.8 and BreatheX 0.05 the X scale
		// swings from 0.75 to 0.85.
		float sinNow = Mathf.Cos(pulse * BreatheSpeed);
		float sinOffset = Mathf.Cos(pulse * BreatheSpeed + BreathePhase);
		float xScale = Scale+sinNow*BreatheX;
		_sprite.transform.localScale = new Vector3(xScale,Scale+sinOffset*BreatheY,1f);
		
		float sinFloat = Mathf.Cos(floating * FloatXSpeed);
		float sinFloatOffset = Mathf.Sin(floating * FloatYSpeed);
		// The shake adds a sine on the same floating clock; an amplitude of 0 removes it.
		float xOffset = sinFloat*FloatX+Mathf.Sin(floating * _shakeFrequency) * _shakeAmplitude;
		_sprite.transform.localPosition = new Vector3(OffsetX+ xOffset, OffsetY+sinFloatOffset*FloatY, 0);
		
		// The shadow follows the breathing X scale (ShadowSize 1 and xScale 0.8 give 2.8) and the
		// sideways offset, so it stays under the sprite.
		float shadowScale = 3.5f * ShadowSize * xScale;
		_shadow.transform.localScale = new Vector3(shadowScale, shadowScale, shadowScale);
		_shadow.transform.localPosition = new Vector3(xOffset, 0, 0);
	}
	
	/// <summary>
	/// Turns clicks on or off through the BoxCollider on this object, looked up on each access.
	/// </summary>
	public bool clickEnabled
	{
		get 
		{
			return this.gameObject.GetComponent<BoxCollider>().enabled;
		}
		set 
		{
			this.gameObject.GetComponent<BoxCollider>().enabled = value;
		}
	}
	
	/// <summary>
	/// Two tween sets overlap. The object moves in a straight line to (finalX, 0, landingZ) over
	/// the whole duration, while the root rises to midAirHeight in the first half (OutQuad) and
	/// drops to landingHeight in the second (InQuad), making an arc. float.MinValue means use
	/// NominalX. Calls are chained by delay, not by completion; for example duration 0.3 with delay
	/// 0 rises from 0 to 0.15 s and falls from 0.15 to 0.3 s.
	/// </summary>
	public void JumpTo(float midAirHeight, float landingHeight, float landingZ, float duration, float delay = 0, float landingX = float.MinValue)
	{
		UpdateGameObjects();
		
		float finalX = NominalX;
		if (landingX != float.MinValue)
		{
			finalX = landingX;
		}
		if( transform != null )
		{
			
			transform.DOLocalMove( new Vector3( finalX,0 , landingZ ), duration,false ).SetEase( Ease.Linear).SetDelay(delay);
		}

		float halfTime = duration*0.5f;
		if ( _ennemyRoot.transform != null)
		{
			_ennemyRoot.transform.DOLocalMove( new Vector3( 0,midAirHeight , 0 ), halfTime ,false ).SetEase(Ease.OutQuad).SetDelay(delay);
		}
		
		if ( _ennemyRoot.transform != null)
		{
			float bounceLowHeight = landingHeight;
			_ennemyRoot.transform.DOLocalMove( new Vector3( 0,bounceLowHeight , 0 ), halfTime ,false ).SetEase(Ease.InQuad).SetDelay(halfTime+delay);
		}
	}
	
	/// <summary>
	/// Squashes to the given scale over compressTime, then springs back to 1 over releaseTime once
	/// the squash ends. It skips destroyed or inactive objects.
	/// </summary>
	public void Bounce(float scaleX, float scaleY, float compressTime, float releaseTime, float delay = 0, float scaleZ = 1f )
	{
		if (this == null || !gameObject.activeInHierarchy) return;
		if ( _ennemyRoot != null )
		{
			_ennemyRoot.transform.DOScale( new Vector3(scaleX, scaleY, scaleZ),compressTime ).SetEase(Ease.OutQuad).SetDelay(delay);
			_ennemyRoot.transform.DOScale( new Vector3(1, 1, 1), releaseTime ).SetEase(Ease.OutElastic).SetDelay(compressTime+delay);
		}
	}
	
	/// <summary>
	/// Plays the definition's death sound or the default one. The root squashes to (2, 0.5, 2) in
	/// 0.1 s, then to (0, 2, 1) in 0.2 s, and that second tween's completion deactivates the
	/// object. The root also drops to y 0 with a bounce while the shadow shrinks to nothing.
	/// </summary>
	public void Kill()
	{
		Debug.Log("Announce kill : " + this.Monster.Definition.MonsterID);
		SoundManager.instance.PlaySoundOnce("Sound/SoundFX/" + (!string.IsNullOrEmpty(this.Monster.Definition.DeathSound) ? this.Monster.Definition.DeathSound : "monster_die_default"));
		FrameRateController.Instance.DeclareActivity(2f);
		// Both the transform and the GameObject are used as tween targets, so both are cleared to
		// stop pending jump and squash tweens on the root.
		DOTween.Kill(_ennemyRoot.transform);
		DOTween.Kill(_ennemyRoot);
		
		if (_shadow != null) 
		{
			_shadow.transform.DOScale(new Vector3(0,	0,0), 0.5f).SetEase(Ease.InQuad);
		}
		
		if ( _ennemyRoot != null )
		{
			_ennemyRoot.transform.DOScale( new Vector3(2, .5f, 2), 0.1f ).SetEase(Ease.OutQuad);
		}
		
		GameObject tmpGO = gameObject;
		
		if ( _ennemyRoot != null )
		{
			_ennemyRoot.transform.DOScale( new Vector3(0, 2, 1), 0.2f ).SetEase(Ease.OutQuad).SetDelay(0.1f).OnComplete(
				() =>
				{
					DoDisableMonsterBeforeDestroy( tmpGO );
				});		
		}
		
		Vector3 originalPosition = _ennemyRoot.transform.localPosition;
		originalPosition.y = 0;
		
		if ( _ennemyRoot != null )
		{
			_ennemyRoot.transform.DOLocalMove( originalPosition, 0.3f ).SetEase(Ease.OutBounce);
		}
	}

	/// <summary>
	/// A foreach over a Transform visits only direct children, so tweens on those, on this object
	/// and on its transform are cleared before the texture is released.
	/// </summary>
	void OnDestroy()
	{
		DOTween.Kill(transform);
		DOTween.Kill(gameObject);
		foreach (Transform tr in transform)
			DOTween.Kill(tr);
		ReleaseTexture();
	}

	/// <summary>
	/// Hides the object at once and destroys it 0.5 s later; DOVirtual.DelayedCall's true argument
	/// makes the delay ignore Time.timeScale.
	/// </summary>
	void DoDisableMonsterBeforeDestroy( GameObject toDestroy )
	{
		Debug.Log("First destroy callback call for : " + this.Monster.Definition.MonsterID);
		if (toDestroy != null)
		{
			Debug.Log("Run delayed GO destroy of : " + this.Monster.Definition.MonsterID);
			toDestroy.SetActive(false);

			GameObject goTMP = toDestroy;
			DG.Tweening.DOVirtual.DelayedCall(0.5f, () => { DoDestroyGO(goTMP); }, true);
		}
	}

	/// <summary>
	/// Challenge progress and analytics are counted only when NoChallenges is false and the
	/// tutorial is complete.
	/// </summary>
	void DoDestroyGO(GameObject go)
	{
		Debug.Log("last destroy callback call for : " + this.Monster.Definition.MonsterID);
		//Kill all GO independantly 
		foreach (Transform tr in go.transform)
			DOTween.Kill(tr);
		DOTween.Kill(go.transform);
		DOTween.Kill(go);
		
		Destroy(go);
		
		//Post kill processing
		if (!NoChallenges && TutorialManager.Instance.StateIs (TutorialStep.TutorialComplete))
		{
			ProgressionManager.Instance.PlayerData.Challenges.UpdateChallenge ("KilledMonster");
			AnalyticsManager.Instance.TrackDesign("KillMonster");
		}
	}
	
	/// <summary>
	/// Maps the countdown fraction onto z from -3 to 0: a full quantum gives 0, half gives -1.5 and
	/// zero gives -3. Mathf.Lerp clamps the fraction to 0..1.
	/// </summary>
	float CurrentZ 
	{
		get 
		{
			float ratioOfAttackToComplete = AttackIn/FightManager.TOTAL_ATTACK_QUANTUM;
			
			return Mathf.Lerp (-3,0, ratioOfAttackToComplete);
		}
	}

	/// <summary>
	/// Has the signature CallbackInvoker needs, so attacks can schedule stomps by delay.
	/// </summary>
	void PlayStompDelayed(object context = null)
	{
		SoundManager.instance.PlaySoundOnce("Sound/SoundFX/ennemy_stomps", Random.Range(0.3f, 0.5f), Random.Range(0.9f, 1.0f));
	}
	
	/// <summary>
	/// Jumps to CurrentZ over 0.6 s. The squash starts at 0.5 s and the stomp plays at 0.6 s, near
	/// the landing.
	/// </summary>
	public void StartFight()
	{
		SoundManager.instance.PlaySoundOnce("Sound/SoundFX/ennemy_jump");
		CallbackInvoker.Instance.InvokeCallback(PlayStompDelayed, null, 0.6f );
		
		JumpTo (2*Jumpyness, 0, CurrentZ, 0.6f);
		Bounce (1+0.2f*Bouncyness,1-0.3f*Bouncyness,0.1f, 0.6f, 0.5f, 1);
		UpdateMaterial();
	}
	
	bool _seenFromBack = false;
	
	/// <summary>
	/// The back view beats shine. Code 2 is the back material, 1 is sparkling when the shine ratio
	/// is above 0, and 0 is regular. The renderer is changed only when the code differs from
	/// _prevMatCode.
	/// </summary>
	void UpdateMaterial()
	{
		if (_texWidth == 0) return;
		UpdateGameObjects();
		int matCode = 0;
		bool initMat = false;
		
		if (_seenFromBack)
		{
			matCode = 2;
			initMat = true;
		}
		else if (_abilityShineRatio > 0)
		{
			matCode = 1;
			initMat = true;
		}
		
		if (matCode != _prevMatCode)
		{
			switch (matCode)
			{
				case 0:
					_spriteRenderer.material = RegularMaterial;
					break;
				case 1:
					_spriteRenderer.material = SparklingMaterial;
					break;
				case 2:
					_spriteRenderer.material = SparklingBackMaterial;
					break;
			}
			
			_prevMatCode = matCode;
			// Reading material gives this renderer its own instance, so these parameters do not
			// change the shared asset. The scales are relative to 512: a 1024-wide texture gives
			// _ScaleX 0.8.
			Material mat = _spriteRenderer.material;
			if (initMat)
			{
				mat.SetFloat("_ScaleX", 0.4f * ( _texWidth / 512f ) );
				mat.SetFloat("_ScaleY", 0.15f * ( _texHeight / 512f ) );
			}
		}
		
		
	}
	
	float _abilityShineRatio = 0;
	
	/// <summary>
	/// Setting a new value first re-picks the material, which may switch between regular and
	/// sparkling, and then sends _Shine to whichever material is active.
	/// </summary>
	public float AbilityShineRatio
	{
		get { return _abilityShineRatio; }
		set 
		{
			if (value != _abilityShineRatio)
			{
				_abilityShineRatio = value;
				UpdateMaterial();
				if (value > 0)
				{
					_spriteRenderer.material.SetFloat("_Shine", value);
				}
			}
		}
	}
	
	bool _abilityShine = false;
	Tween _abilityShineTween = null;
	/// <summary>
	/// Tweens the shine ratio to 1 or 0 over 1.5 s. The previous tween is killed first so two
	/// tweens never pull against each other.
	/// </summary>
	public bool AbilityShine
	{
		get { return _abilityShine; }
		set 
		{
			if (value != _abilityShine)
			{
				_abilityShine = value;
				if (_abilityShineTween != null)
				{
					_abilityShineTween.Kill();
					_abilityShineTween = null;
				}
				_abilityShineTween = DOTween.To( () => { return AbilityShineRatio; }, (float val) => { AbilityShineRatio = val; }, !_abilityShine ? 0 : 1.0f, 1.5f);	
			}
		}
	}
	
	bool _sparkleMatInitialized = false;
	int _prevMatCode;

	/// <summary>
	/// Lowers the countdown by quantums × Initiative × the ability speed factor. For example
	/// AttackIn 1 with quantums 2 and both factors 1 gives -1. The loop then adds full quanta until
	/// the value is no longer negative, so a large step still gives a single attack.
	/// </summary>
	public void Updateturn( float quantums )
	{
		if (IsDead) return;
		
		float speedMod = FightManager.Instance.ComputeAbilityModulation(Monster, null, null, AbilityAction.ChangeInitiative);
		
		AttackIn -= quantums*Monster.Initiative*speedMod; 
		
		if (AttackIn<0)
		{
			while (AttackIn < 0)
			{
				AttackIn+= FightManager.TOTAL_ATTACK_QUANTUM;
			}
	
			//Jump on the lance to stick it to the player
			float currentHorizontalPosition = transform.localPosition.x;
			
			SoundManager.instance.PlaySoundOnce("Sound/SoundFX/ennemy_jump");
			
			
			// Lunges to z -5 at 30% of its x, returns to z -3 at NominalX at 0.4 s, then hops to
			// the CurrentZ reached after the wrap at 0.6 s.
			JumpTo (2f+ Random.value*0.5f, 0.5f+Random.value*0.1f, -5, 0.3f,0,currentHorizontalPosition*0.3f);
			Bounce (1+0.2f*Bouncyness,1-0.3f*Bouncyness,0.1f, 0.6f, 0.3f, 1);
			
			//Return to the vertical position
			JumpTo (2,0,-3,0.2f,0.4f);
			
			CallbackInvoker.Instance.InvokeCallback(PlayStompDelayed, null, 0.6f );
		
			//Small bounce
			JumpTo (1*Jumpyness, 0, CurrentZ, 0.2f, 0.6f);
			
			CallbackInvoker.Instance.InvokeCallback(PlayStompDelayed, null, 0.8f );
			
			_attacking = true;
			
			if ( OnAttack != null )
			{
				OnAttack(this);
			}
			
			// Invoke needs this component active; FinishAttack clears _attacking and moves the
			// enemy to its new depth.
			Invoke("FinishAttack", 0.8f );
			
		}
		else
		{
			AdjustPosition();
		}
	}
	
	/// <summary>
	/// Kills only the tweens on this transform, not the root's arc, then hops if the depth is off
	/// by more than 0.001.
	/// </summary>
	public void AdjustPosition()
	{
		if(_attacking || IsDead)
			return;
		DOTween.Kill(transform);
		if (Mathf.Abs(transform.localPosition.z-CurrentZ)>0.001f)
			JumpTo (0.1f*Jumpyness, 0, CurrentZ, 0.3f);
	}
	
	public void AdjustPositionPvP(int index, float ratio, bool playerSide = true, float delay = 0)
	{
		Vector3 pos = PvPPosition(index, ratio, playerSide  );
		// Only depth is compared, so a change in x alone does not move the enemy.
		if (Mathf.Abs(transform.localPosition.z-pos.z)>0.001f)
		{
			JumpTo (0.1f*Jumpyness, 0, pos.z, 0.3f, delay, pos.x);
		}
	}
	
	
	/// <summary>
	/// z goes from near to far by ratio, and x spreads by (index-1) × spacing, so index 1 sits at x
	/// 0. Player side, index 2, ratio 1: z -9.69, x 5. Enemy side, index 0, ratio 0.5: z 6, x -6.
	/// </summary>
	public Vector3 PvPPosition(int index, float ratio, bool playerSide  )
	{
		float nearLimit;
		float farLimit;
		
		float nearSpacing;
		float farSpacing;
		
		if (playerSide)
		{
			farLimit = ( (index)%2 != 0 ? -12.3f : -9.69f );
			nearLimit = farLimit+3;
			
			nearSpacing = 5;
			farSpacing = 5;
		}
		else
		{
			nearLimit = 1.5f;
			farLimit = ( (index)%2 != 1 ? 10.5f : 15 );
			
			nearSpacing = 5;
			farSpacing = 7;
		}
	 
		
		float z = nearLimit + ratio*(farLimit-nearLimit);
		
		//spacing
		float nearX = (index-1)*nearSpacing;
		float farX = (index-1)*farSpacing;
		
		float x = nearX + ratio*(farX - nearX );
		
		return new Vector3(x, 0, z );
	}
	
	public void FinishAttack()
	{
		_attacking = false;
		AdjustPosition();
	}
	
	/// <summary>
	/// Returns what the other overload returns, which is the critical flag. Abilities are triggered
	/// only after the damage has been applied.
	/// </summary>
	public bool Hit(MazeScript maze, PlayerMonster attacker )
	{
		bool isCritical;
		float match;
		int damages = FightManager.Instance.PlayerAttackDamage( attacker, Monster, out isCritical, out match );
		MonsterElement attack = FightManager.Instance.ComputeMonsterElement( attacker );
		
		bool killed = Hit(maze, damages, isCritical, match, (ExtendedElement)attack);
		
		FightManager.Instance.InferAbilities( AbilityTriggerOpportunity.AfterPlayerAttack, attacker, Monster, damages  );
		
		return killed;
		
	}
	
	//shakes the monster when taking a hit
	public void Shake(float shakeAmplitude, float shakeFrequency, float shakeDuration)
	{
		if (this == null || !gameObject.activeInHierarchy) return;
		ShakeAmplitude = shakeAmplitude;
		ShakeFrequency = shakeFrequency;
		DOTween.To( () => { return ShakeAmplitude; }, (float val) => { ShakeAmplitude = val; }, 0, shakeDuration);
	}
	Tween _flashColorTween;
	//flashes the monster when taking a hit
	public void FlashColor(Color flashColor, float duration = 0.3f)
	{
		if (this == null || !gameObject.activeInHierarchy) return;
		if (_flashColorTween != null)
		{
			_flashColorTween.Kill();
			_flashColorTween = null;
		}
		_spriteRenderer.color = flashColor;
		_flashColorTween = _spriteRenderer.DOColor(new Color(0, 0, 0, 0), duration).SetEase(Ease.Linear);
	}
	
	/// <summary>
	/// When applyElementDamages is set and the element is not neutral, match is recomputed and
	/// damage rounded, so 10 damage at match 1.5 becomes 15. Life never goes below 0.
	/// </summary>
	public bool Hit(MazeScript maze, int damages, bool isCritical, float match, ExtendedElement attackElement, bool applyElementDamages = false )
	{
		if (applyElementDamages && attackElement != ExtendedElement.neutral)
		{
			match = FightManager.Instance.ComputeAttackCoef((MonsterElement)attackElement, FightManager.Instance.ComputeMonsterElement(Monster));
			damages = (int)Mathf.Round((float)damages * match);
		}
		
		Life = Mathf.Max(Life-damages,0);
		
		PopDamages(damages, match, isCritical);
		
		Color flashColor = Utils.ColorFromElement(attackElement, true);
		flashColor.a = 0.3f;
		FlashColor(flashColor, 0.3f);
		
		
		// Death is handled only when a maze is given; with no maze, Life can reach 0 without the
		// enemy dying.
		if (Life <= 0 && maze != null)
		{
			_isDead = true;
			clickEnabled = false;
			Kill();

			int goldGain = maze.ComputeGoldGain(Monster);
			int xpGain = maze.ComputeXpGain(Monster);
			Debug.Log("XP Gain " + xpGain);
			LootFactory.Instance.SpawnGold( goldGain, transform, 1.0f, 10, 2);
			LootFactory.Instance.SpawnXP( xpGain, transform, 1.0f, 10, 2);
			
			if ( goldGain < 0 || xpGain < 0 )
			{
				Debug.LogWarning("WARNING !!!! : Gold "+goldGain+"  XP " + xpGain);
			}else {
				Debug.Log("Gold "+goldGain+"  XP " + xpGain);
			}
			
			bool granny;
			bool troll;
			
			maze.LootDropDiceRoll( out troll, out granny );

			// Granny gives a rare box and troll alone gives a common one; a quest item is rolled
			// only when no box drops.
			if ( granny || troll )
			{
				LootFactory.Instance.DropMysteryBox( granny ? LootFactory.MysteryBoxType.Rare : LootFactory.MysteryBoxType.Common, transform );
			}else
			{
				string itemId = maze.QuestItemDiceRoll();
				if ( itemId != null)
				{
					LootFactory.Instance.DropQuestItem(transform, itemId );
				}
			}
			
			FightManager.Instance.CleanUpAbilities();
			
		}
		else
		{
			Bounce(0.8f+UnityEngine.Random.value*0.15f, 0.8f+UnityEngine.Random.value*0.15f,0.1f, 0.5f, 0, 3);
		}
		
		if ( OnHit != null)
		{
			OnHit(this, IsDead);
		}
		return isCritical;
	}
	
	/// <summary>
	/// The sound goes by critical first, then match above 1 for a bonus and below 0.5 for a malus.
	/// The popup appears at a random offset above the enemy.
	/// </summary>
	void PopDamages(int damages, float match, bool isCritical, GameObject cam = null)	
	{
		string soundFX;
		if(isCritical) soundFX = "Sound/SoundFX/hit_critical";
		else if( match > 1.0f) soundFX = "Sound/SoundFX/hit_bonus";
		else if ( match < 0.5f) soundFX = "Sound/SoundFX/hit_malus";
		else soundFX = "Sound/SoundFX/hit_normal";
		
		SoundManager.instance.PlaySound(soundFX, Random.Range(0.8f, 1f), Random.Range(0.9f, 1.1f));
		
		Vector3 popPosition =transform.position;
		popPosition.x += UnityEngine.Random.Range(-0.7f, 0.7f);
		popPosition.z += UnityEngine.Random.Range(-0.7f, 0.7f);
		popPosition.y += 2.5f + UnityEngine.Random.Range(0, 0.5f);
		
		Color color =  new Color(0.9f, 0.9f, 0.9f );
		bool highlight = match > 1.0f;
		if ( highlight )
		{
		
			color =  new Color(1.0f, 1.0f, 1.0f );
		}
				
		// Pulls match toward 1 without changing its side of 1: 0.5 becomes 0.875 (size 0.5), 1
		// stays at 1 (size 0.75) and 2 becomes 1.25 (size 1.2).
		match = (match + 3 )/4.0f;
		
		float size = 0.75f;
		if ( match < 1 )
		{
			size = 0.5f;
		}else if ( match > 1 )
		{
			size = 1.2f;
		}
		
		if ( isCritical )
		{
			if (ArenaScript.Instance.IsActive)
				LootFactory.Instance.PopText("critical_hit", 0.4f, color, popPosition + new Vector3(0, -1*size - 1, 0), true, cam);
			else
				LootFactory.Instance.PopText("critical_hit", 0.7f, color, popPosition + new Vector3(0, -0.6f, 0), true);
		}
		
		LootFactory.Instance.PopText(damages.ToString(), size, color, popPosition, highlight, cam );
	}

	/// <summary>
	/// Shows only the sound and the popup; Life is not changed.
	/// </summary>
	public void PVPHit(int damages, bool isCritical, float match, GameObject cam)
	{
		PopDamages(damages, match, isCritical, cam);
	}
	
	/// <summary>
	/// Heals are tossed 4 units in the arena and 2 elsewhere, toward the side reported by
	/// ArenaScript.
	/// </summary>
	public void SpawnHP( int hpGiven )
	{
		Bounce(0.8f+UnityEngine.Random.value*0.15f, 0.8f+UnityEngine.Random.value*0.15f,0.1f, 0.5f, 0, 3);
		bool playerSide = false;
		float tossDist = 2;
		if (ArenaScript.Instance.IsActive)
		{
			playerSide = ArenaScript.Instance.IsPlayerSide(this);
			tossDist = 4;
		}
		LootFactory.Instance.SpawnHP( hpGiven, transform, 1.5f, tossDist, 1, true, playerSide  );
	}

	/// <summary>
	/// Faces the camera first, then grows from (0, 2, 1) to full size. The fade is stored in
	/// _flashColorTween so a later FlashColor can stop it.
	/// </summary>
	internal void AppearFade()
	{
		
		UpdateOrientation();
		transform.localScale = new Vector3(0, 2, 1);
		transform.DOScale(Vector3.one, 0.25f ).SetEase(Ease.OutQuint);
		_spriteRenderer.color = new Color(1, 1, 1, 1 );
		_flashColorTween = _spriteRenderer.DOColor(new Color(0, 0, 0, 0), 0.5f).SetEase(Ease.InQuad);
	}

}

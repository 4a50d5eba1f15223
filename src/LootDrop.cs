/*
 * A pooled loot pickup that, once enabled, collects itself after a random delay between minDelay
 * and maxDelay, unless both are negative. Collecting runs once per enable: it plays an optional
 * sound, then starts a DOTween exit animation chosen by AnimationLoot, and each animation ends by
 * releasing the object to the pool. Update keeps a shadow on the ground plane beneath the object.
 * After SetFixedPosition has been called, Update also drives a summon animation that blends
 * between a fixed pose and a point on a circle set by static spiral fields shared by every
 * instance. SetFixedPosition can also build a hidden fusion card from gacha loot, which
 * TransformIntoCard later reveals in place of the cube.
 */
using UnityEngine;
using DG.Tweening;

public class LootDrop : MonoBehaviour
{
    /// <summary>
    /// Cached in Start; the Normal and QuestItem animations skip their rigidbody move when it is
    /// null.
    /// </summary>
    private Rigidbody _rigidBody;

    //
    //////////////////////////////////////////////////////////////////////////////////////////
    //	F I E L D S
    //////////////////////////////////////////////////////////////////////////////////////////
    //

    public LootAnimation AnimationLoot;

    public int dummyParamForTween;
    public GameObject ShadowObject;
    /// <summary>
    /// When set, Update also lays the shadow flat and shrinks it as the object rises.
    /// </summary>
    public bool RotateShadow;

    public string CollectSound;             //sound name played when loot is collected
    public string ImpactSound;              //sound name played when loot hits the ground
    
    /// <summary>
    /// If both delays are negative, OnEnable schedules no automatic collection.
    /// </summary>
    public float minDelay = 1.0f;
    public float maxDelay = 2.0f;

    private float _rotationAngle;

    /// <summary>
    /// Cleared by Collect and OnDisable, so Collect runs at most once per enable; it also gates the
    /// impact sound.
    /// </summary>
    private bool isAlive = true;
    private GameObject _cubeObj;
    private bool _summonFloatingAnimStarted;
    public float phase;
    public float RotX;
    public float RotY;
    /// <summary>
    /// These static values are shared by all instances; each instance offsets SpiralTime by its own
    /// phase.
    /// </summary>
    static public float SpiralTime = 0.0f;
    static public float Radius = 1.0f;
    static public Vector3 SpeedRot = new Vector3(40.0f,50.0f,0.0f);
    static public float SpiralYPosition = 5.0f;
    public Vector3 SpiralRotation = Vector3.zero;
    //
    //////////////////////////////////////////////////////////////////////////////////////////
    //	U N I T Y   D E L E G A T E S
    //////////////////////////////////////////////////////////////////////////////////////////
    //

    public void Start()
    {
        _rigidBody = gameObject.GetComponent<Rigidbody>();
    }

    void OnCollisionEnter(Collision collision)
    {        
        if (!string.IsNullOrEmpty(ImpactSound))
            {
            // The impact sound plays only for hits with a relative speed above 10, and only before
            // collection.
            if (collision.relativeVelocity.magnitude > 10 && isAlive)
                {
                SoundManager.instance.PlaySoundOnce("Sound/SoundFX/" + ImpactSound,
                    UnityEngine.Random.Range(0.8f, 1f), UnityEngine.Random.Range(0.98f, 1f));
                }
            }
    }

    void OnDisable()
    {
        Utils.KillAllTweens(this);
        // Any collect that fires after this sees isAlive false and returns early.
        isAlive = false;
    }

    void OnEnable()
    {
        isAlive = true;
        // The delay is drawn before the check, so a mixed pair such as -1 and 2 still schedules a
        // call.
        float delay = UnityEngine.Random.Range(minDelay, maxDelay);
        if (minDelay < 0 && maxDelay < 0)
        {
            return;
        }

        DOVirtual.DelayedCall(delay, CollectCallback);
    }


    //
    //////////////////////////////////////////////////////////////////////////////////////////
    //	P U B L I C     M E T H O D S
    //////////////////////////////////////////////////////////////////////////////////////////
    //
    private void CollectCallback()
    {
        // The check is repeated because both fields are public and may change before the delayed
        // call fires.
        if (!(minDelay < 0) || !(maxDelay < 0))
        {
            Collect();
        }
    }

    public void Collect()
    {
        if (!isAlive)
        {
            return;
        }

        isAlive = false;
        // Stops any running tweens before the exit animation starts its own.
        Utils.KillAllTweens(this);

        CollectAnim();
    }

    public void Update()
    {
        if (ShadowObject != null)
        {
            Vector3 pos = transform.position;
            float height = pos.y;
            pos.y = 0;
            ShadowObject.transform.position = pos;
            if (RotateShadow)
            {
                ShadowObject.transform.rotation = new Quaternion {eulerAngles = new Vector3(90,0,0)};
                // The size is 4.2 minus the height, floored at zero: a height of 1 gives 3.2, a
                // height of 3 gives 1.2, and any height of 4.2 or more hides the shadow.
                float uniformScale = Mathf.Max(0.0f, 3.2f - (height - 1.0f));
                ShadowObject.transform.localScale = new Vector3(uniformScale, uniformScale, uniformScale);
            }
        }

        if (_summonFloatingAnimStarted)
        {
            UpdateFloatingPos();
        }
    }

    //
    //////////////////////////////////////////////////////////////////////////////////////////
    //	P R O T E C T E D   A N D   P R I V A T E     M E T H O D S
    //////////////////////////////////////////////////////////////////////////////////////////
    //

    protected void CollectAnim()
    {
        if (!string.IsNullOrEmpty(CollectSound))
        {
            SoundManager.instance.PlaySoundStop("Sound/SoundFX/" + CollectSound, CollectSound,
                UnityEngine.Random.Range(0.8f, 1f), UnityEngine.Random.Range(0.98f, 1f), 0);
        }

        if (AnimationLoot == LootAnimation.Normal)
        {
            // Flattens X and Z while stretching Y over 0.3 s, and releases the object to the pool
            // when done; the rigidbody also moves 2 units up.
            transform.DOScale(new Vector3(0, 5, 0), 0.3f).SetEase(Ease.InElastic).OnComplete(DestroyLoot);
            Vector3 destination = new Vector3(0, 2, 0);

            if (_rigidBody != null)
            {
                _rigidBody.DOMove(destination, 0.3f).SetRelative(true).SetEase(Ease.InQuad);
            }
        }
        else if (AnimationLoot == LootAnimation.QuestItem)
        {
            // Shrinks to nothing over 0.2 s, stops particles, and lifts the object 3 units.
            transform.DOScale(new Vector3(0, 0, 0), 0.2f).SetEase(Ease.InQuad).OnComplete(DestroyLoot);
            Vector3 destination = new Vector3(0, 3, 0);
            Utils.StopParticles(gameObject);

            if (_rigidBody != null)
            {
                _rigidBody.DOMove(destination, 0.2f).SetRelative(true).SetEase(Ease.InQuad);
            }
            
        }
        else if (AnimationLoot == LootAnimation.spinAndRise)
        {
            // This branch expects a child named "Cube" and a rigidbody.
            Transform mesh = transform.FindChild("Cube");
            mesh.DOScale(new Vector3(0, 0, 0), 0.3f).SetEase(Ease.InQuad).SetDelay(0.3f);

            Vector3 spinVule = new Vector3(0, 360, 0);
            // Adds 360 to the Y angular velocity over 0.6 s to spin the loot up.
            DOTween.To(()=> _rigidBody.angularVelocity, (val) => _rigidBody.angularVelocity = val, spinVule, 0.6f)
                .SetEase(Ease.InQuad)
                .SetRelative(true);

            Vector3 destination = new Vector3(0, 8, 0);
            // The rigidbody rises 8 units after 0.1 s. The transform then rises 30 more over 2 s
            // starting at 0.6 s, and its completion releases the object.
            _rigidBody.DOMove(destination, 0.5f).SetDelay(0.1f).SetRelative(true).SetEase(Ease.InQuad);

            transform.DOMove(new Vector3(0, 30, 0), 2.0f)
                .SetDelay(0.6f)
                .SetRelative(true)
                .SetEase(Ease.OutQuad).OnComplete(DestroyLoot);
        }
        else
        {
            // Any other AnimationLoot value takes this path: it squashes and rises 2 units, then
            // DestroySpecial stops particles and waits 5 s before releasing.
            transform.DOScale(new Vector3(0, 1.5f, 0), 0.2f).SetEase(Ease.OutQuad).OnComplete(DestroySpecial);
            Vector3 destination = new Vector3(0, 2, 0);
            transform.DOMove(destination, 0.2f).SetRelative(true).SetEase(Ease.InQuad);
        }
    }

    /// <summary>
    /// The setter changes only the world Y angle and keeps X and Z; the getter returns the stored
    /// value rather than reading the transform.
    /// </summary>
    public float RotationAngle
    {
        set
        {
            _rotationAngle = value;
            Vector3 current = gameObject.transform.eulerAngles;
            current.y = value;
            transform.eulerAngles = current;
        }
        get { return _rotationAngle; }
    }


    private void DestroyLoot()
    {
	    PoolManager.Instance.Release( gameObject );
    }

    private void DestroySpecial()
    {
        Utils.StopParticles(gameObject);
        DOVirtual.DelayedCall(5.0f, DestroyLoot);
    }
    
    //
    //////////////////////////////////////////////////////////////////////////////////////////
    //	P U B L I C    S U M M O N     A N I M Q T I O N     M E M B E R  S
    //////////////////////////////////////////////////////////////////////////////////////////
    //

    public float AnimationInterpolation {
        // Blend factor for UpdateFloatingPos: 0 holds the fixed pose and 1 follows the spiral.
        set { _animationInterpolation = value; }
        get { return _animationInterpolation; }
    }

    public Vector3 EulerAngles {
        set
        {
            _curEulerAngles = value;
            gameObject.transform.localEulerAngles = _curEulerAngles;
        }
        get { return _curEulerAngles; }
    }

    /// <summary>
    /// Starts the floating update in Update. The card is created only on the first call that passes
    /// loot, because of the null check on _fusionCardScript.
    /// </summary>
    public void SetFixedPosition(Vector3 position, Vector3 eulerAngles, GachaLoot loot = null, Camera cam=null)
    {
        _summonFloatingAnimStarted = true;
        _fixedPosition = position;
        _fixedEulerAngles = eulerAngles;

        if (loot != null && _fusionCardScript==null)
        {
            // Spiral and current angles both start from the present local rotation, so the spin
            // begins without a jump.
            _spiralEulerAngles = _curEulerAngles = transform.localEulerAngles;
            cardExploded = false;
            PlayerMonster playerMonster = new PlayerMonster(loot.monsterId, 0, 1, 0, MonsterStarGrowthModel.HPAndDP);
            playerMonster.Stars = loot.stars;
            playerMonster.RandomizeStarGrowth();
            // The monster's XP is set to the amount needed for the loot's level.
            playerMonster.Xp = playerMonster.Definition.XPForLevel(loot.level);
            _fusionCardScript = Utils.InstantiatePrefab("ScreenPrefabs/FusionCard", transform, Vector3.zero).GetComponent<FusionCardScript>();
            Utils.SetLayerRecursively(_fusionCardScript.gameObject, LayerMask.NameToLayer("SummonLayer"));
            _fusionCardScript.GetComponent<Canvas>().worldCamera = cam;
            _fusionCardScript.GetComponent<Canvas>().sortingOrder = 1;
            _fusionCardScript.SetMonster(playerMonster);
            // The card stays hidden until TransformIntoCard runs.
            _fusionCardScript.gameObject.SetActive(false);
            _cubeObj = transform.FindChild("Cube").gameObject;
        }
    }

    public void UpdateFloatingPos()
    {
        float SpiralT = SpiralTime + phase;
        // Point on a circle of the given Radius in the XZ plane: SpiralT 0 gives (0, 0, Radius),
        // and SpiralT π/2 gives (-Radius, 0, 0).
        Vector3 InterpolateTarget = new Vector3(Mathf.Sin(-SpiralT) * Radius, 0.0f, Mathf.Cos(-SpiralT) * Radius);

        Matrix4x4 mat = new Matrix4x4();
        // This rotation-only matrix tilts the circle by SpiralRotation before it is lifted to
        // SpiralYPosition.
        mat.SetTRS(Vector3.zero, Quaternion.Euler(SpiralRotation), Vector3.one);
        InterpolateTarget = mat.MultiplyPoint(InterpolateTarget);
        InterpolateTarget.y += SpiralYPosition;

        if (!cardExploded)
        {
            // The spin accumulates only until the card explodes, after which the rotation holds
            // its last value.
            _spiralEulerAngles += Time.deltaTime*SpeedRot;
            EulerAngles = Vector3.Lerp(_fixedEulerAngles, _spiralEulerAngles, AnimationInterpolation);
        }
        // With an interpolation of 0.5, the object sits halfway between the fixed position and the
        // circle point.
        transform.localPosition = Vector3.Lerp(_fixedPosition, InterpolateTarget, AnimationInterpolation);

    }

    public FusionCardScript FusionCardScript
    {
        get { return _fusionCardScript; }
    }

    public void TransformIntoCard()
    {
        // Requires an earlier SetFixedPosition call with loot, since that is the only place
        // _fusionCardScript and _cubeObj are set.
        cardExploded = true;
        _fusionCardScript.gameObject.SetActive(true);
        _fusionCardScript.transform.localRotation = Quaternion.identity;
        _cubeObj.SetActive(false);
    }

    GameObject _explosion;
    public void Explode()
    {
        cardExploded = true;
        // Spawned from the pool slightly toward negative Z, then parented so it follows the loot.
        _explosion = PoolManager.Instance.Instantiate("FXPrefabs/GachaExplosion", transform.position + new Vector3(0,0,-0.05f), transform.localRotation);
        _explosion.transform.SetParent(transform);
    }

    void OnDestroy()
    {
        if (_explosion != null)
        {
            // Detached before release so the pooled effect is returned to the pool rather than
            // destroyed with this object's hierarchy.
            _explosion.transform.SetParent(null);
            PoolManager.Instance.Release(_explosion);
            _explosion = null;
        }
    }

    private Vector3 _spiralEulerAngles;
    private Vector3 _fixedPosition;
    private Vector3 _fixedEulerAngles;
    private Vector3 _curEulerAngles;
    /// <summary>
    /// Set by TransformIntoCard or Explode to stop the spiral spin.
    /// </summary>
    private bool cardExploded;
    private FusionCardScript _fusionCardScript;
    private float _animationInterpolation;
}

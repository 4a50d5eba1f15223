/*
 * Shows a fusion monster's sprite with a breathing scale and a floating offset, driven by the
 * monster definition's animation values. InitFusion stores the monster, registers this object with
 * LoadingManager and asks ImageManager for its texture. OnSpriteLoaded builds the sprite and
 * reports the load done, which pairs with that registration. Update animates nothing until
 * InitFusion has set the monster. Each held texture is released when a new one arrives and when
 * the object is destroyed.
 */
using UnityEngine;
using DG.Tweening;

[RequireComponent(typeof(EnnemyScript))]
public class FusionEnnemyScript : MonoBehaviour
{
    [SerializeField] private GameObject _sprite = null;
    [SerializeField] private SpriteRenderer _spriteRenderer = null;

	private PlayerMonster _monster = null;
    private MonsterAnimation _anim;

    private Texture2D _texture;

    public SpriteRenderer SpriteRenderer{get{ return _spriteRenderer;}}

	// Use this for initialization
	void Start ()
	{
	}

    public void ResolveComponent()
    {
    }

	// Update is called once per frame
	void Update () 
    {
        // _anim is set at the same time as _monster, so this check also keeps _anim from being
        // read while null.
        if (_monster == null)
        {
            return;
        }

        float t1 = Time.time;

        float cosX = Mathf.Cos(t1 * _anim.BreatheSpeed);
        // BreathePhase shifts the Y cycle from the X cycle so the two axes don't pulse together.
        // For example, with Scale 1 and BreatheX 0.05, the X scale moves between 0.95 and 1.05.
        float cosY = Mathf.Cos(t1 * _anim.BreatheSpeed + _anim.BreathePhase);
        float scalex = _anim.Scale + cosX * _anim.BreatheX;
        float scaley = _anim.Scale + cosY * _anim.BreatheY;
        _sprite.transform.localScale = new Vector3(scalex, scaley, 1f);

        float cosax = Mathf.Cos(t1 * _anim.FloatXSpeed);
        float sinay = Mathf.Sin(t1 * _anim.FloatYSpeed);
        float coscax = cosax * _anim.FloatX;
        float px = _anim.OffsetX + coscax;
        float py = _anim.OffsetY + sinay * _anim.FloatY;
        _sprite.transform.localPosition = new Vector3(px, py, 0f);
	}

	public void InitFusion (PlayerMonster monster)
	{
        _monster = monster;

        // animations apply on the sprite object
        _anim = monster.Definition.Animation;

        LoadingManager.Instance.RegisterObjectToLoad(this);
        ImageManager.Instance.GetTexture(Utils.MonterTextureFromId(_monster.MonsterId), OnSpriteLoaded, true);
	}

    public void OnSpriteLoaded(string texName, Texture2D tex)
    {
        // Releases any texture from an earlier load before the new one is kept, so each texture is
        // held only once.
        ReleaseTexture();
        _texture = tex;

        ResolveComponent();

		// The pivot is at the bottom centre, so the breathing scale grows upward from the sprite's
		// base.
		Sprite sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.0f));
        _spriteRenderer.sprite = sp;
        LoadingManager.Instance.ReportObjectLoaded(this);
    }

    private void ReleaseTexture()
    {
        ImageManager.Instance.ReleaseTexture(_texture);
        _texture = null;
    }

	private void OnDestroy()
    {
        ReleaseTexture();
	}
}

/*
 * Gives a monster card an orbiting display for fusion. An instantiated monster card is parented
 * under this object, and a hidden "Hit" child is kept for later. Each frame the object moves along
 * a tilted circle while swaying around its Y axis. DestroyCard swaps the card for the "Hit" object
 * and freezes the motion, and OnDestroy returns the card to the pool.
 */
using UnityEngine;
using DG.Tweening;

public class FusionCardScript : MonoBehaviour
{
	public float Speed = 1;
	public float Radius = 1;
	public float SpeedRot = 10;
	/// <summary>
	/// Orbit angle in radians, advanced each frame by Speed.
	/// </summary>
	public float t = 0;
	public float RotX = 0;
    public float RotY = 0;

	public MenuMonsterCardScript _card = null;

    private GameObject _anim;
    private bool _animationActivated = true;

	// use this for initialization
	void Start ()
	{
        ResolveGameObjects();

        // hide by default
        _anim.SetActive(false);
	}

    /// <summary>
    /// Creates the card and finds the "Hit" child only when no card is set, so repeated calls from
    /// Start and SetMonster do nothing.
    /// </summary>
    private void ResolveGameObjects()
    {
        if (_card == null)
        {
            _card = MenuMonsterCardScript.Instantiate(null, true, null, true, false);
            _card.transform.SetParent(transform);
            _card.transform.localPosition = Vector3.zero;
            _card.transform.localRotation = Quaternion.identity;
            _card.transform.localScale = Vector3.one;

            _anim = transform.FindChild("Hit").gameObject;
        }
    }

    public void SetMonster(PlayerMonster m, bool activeAnim = true)
    {
		// The flag is stored before the card is resolved, so a false value stops Update from
		// moving the object at all.
		_animationActivated = activeAnim;

        ResolveGameObjects();
        _card.SetMonster(m, false, false, MonsterFusability.Available, true, null);
    }

	// Update is called once per frame
	void Update ()
	{
		if (_animationActivated)
		{
			Quaternion rot = new Quaternion();
			rot.eulerAngles = new Vector3(RotX, 0, RotY);
			Matrix4x4 TestMatrix = Matrix4x4.TRS(Vector3.zero,rot,Vector3.one);

			// For example, with Radius 1 and t at π/2, pos starts as (1, 0, 0) before the tilt is
			// applied.
			t += Time.deltaTime * Speed;
			
			Vector3 pos = new Vector3(Mathf.Sin(t) * Radius, 0, Mathf.Cos(t) * Radius);
			pos = TestMatrix.MultiplyVector(pos);

			Quaternion rotSpeed = new Quaternion();
			// Sway in degrees, ranging from -SpeedRot to +SpeedRot, in step with the orbit.
			float rotY = Mathf.Sin(t) * SpeedRot;
			rotSpeed.eulerAngles = new Vector3(0, rotY, 0);
			
			transform.localPosition = pos;
			transform.rotation = rot * rotSpeed;
		}
	}

    public void DestroyCard()
    {
        _card.gameObject.SetActive(false);
        _anim.SetActive(true);
        gameObject.GetComponent<TrailRenderer>().enabled = false;

        Utils.KillAllTweens(this, false);
        // With Speed at zero, t stops growing, so Update keeps the object fixed at its last pose.
        Speed = 0f;
    }

	private void OnDestroy()
	{
		if (_card != null)
		{
			// The card came from the pool through Instantiate, so it goes back to the pool instead
			// of being destroyed with this object.
			PoolManager.Instance.Release(_card.gameObject);
		}
	}
}

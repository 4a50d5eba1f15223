using DG.Tweening;
using UnityEngine;

/// <summary>
/// The star box opening of the unboxing menu, on its "StarBoxZone": enabling it plays the opening,
/// after which the zone's "CardSlot" shows the monster drawn. CompleteAnimation ends it at once.
/// </summary>
public class StarBoxOpeningScript : MonoBehaviour
{
	public const float AnimationDuration = 2f;

	public bool IsAnimating;
	public bool IsComplete;

	private Tween _tween;

	void OnEnable()
	{
		Kill();
		IsComplete = false;
		IsAnimating = true;
		ShowCard(false);
		SoundManager.instance.PlaySound("Sound/SoundFX/summon_camera_bump");
		_tween = DOVirtual.DelayedCall(AnimationDuration, CompleteAnimation);
	}

	void OnDisable()
	{
		Kill();
		IsAnimating = false;
	}

	public void CompleteAnimation()
	{
		Kill();
		IsAnimating = false;
		IsComplete = true;
		ShowCard(true);
	}

	void ShowCard(bool show)
	{
		Transform slot = transform.Find("CardSlot");
		if (slot != null)
			slot.gameObject.SetActive(show);
	}

	void Kill()
	{
		if (_tween != null)
			_tween.Kill();
		_tween = null;
	}
}

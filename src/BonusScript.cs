using DG.Tweening;
using UnityEngine;

/// <summary>
/// The bonus monster's reveal of the unboxing menu, on its "BonusZone": enabling it plays the
/// reveal, after which the zone's "CardSlot" shows the dungeon's bonus monster. CompleteAnimation
/// ends it at once.
/// </summary>
public class BonusScript : MonoBehaviour
{
	public const float AnimationDuration = 1.5f;

	public bool IsAnimating;
	public bool IsComplete;

	private Tween _tween;

	void OnEnable()
	{
		Kill();
		IsComplete = false;
		IsAnimating = true;
		ShowCard(false);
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
		SoundManager.instance.PlaySound("Sound/SoundFX/endscreen_treasure_sound");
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

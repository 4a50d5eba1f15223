using DG.Tweening;
using UnityEngine;

/// <summary>
/// A mystery box of the unboxing menu (prefab "MenuMysteryBox"): Configure gives it the monster it
/// holds, whose card stays hidden until Open reveals it.
/// </summary>
public class MysteryBoxScript : MonoBehaviour
{
	public PlayerMonster Monster;
	public bool IsRare;
	public bool IsOpen;

	private MenuMonsterCardScript _card;
	private Tween _openTween;

	public MenuMonsterCardScript Card
	{
		get { return _card; }
	}

	public void Configure(PlayerMonster monster, bool rare)
	{
		Monster = monster;
		IsRare = rare;
		IsOpen = false;
		_card = MenuMonsterCardScript.Instantiate(monster);
		_card.transform.SetParent(transform, false);
		_card.transform.localPosition = Vector3.zero;
		_card.gameObject.SetActive(false);
	}

	/// <summary>
	/// Opens the box after the delay: the box gives way to the monster's card.
	/// </summary>
	public void Open(float delay)
	{
		if (IsOpen || _openTween != null)
			return;
		_openTween = DOVirtual.DelayedCall(delay, Reveal);
	}

	void Reveal()
	{
		_openTween = null;
		if (this == null || IsOpen)
			return;
		IsOpen = true;
		SoundManager.instance.PlaySound(IsRare ? "Sound/SoundFX/rare_crate_loot" : "Sound/SoundFX/common_crate_loot");
		if (_card != null)
		{
			_card.gameObject.SetActive(true);
			_card.transform.localScale = Vector3.zero;
			_card.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
		}
	}

	void OnDestroy()
	{
		if (_openTween != null)
			_openTween.Kill();
		_openTween = null;
	}
}

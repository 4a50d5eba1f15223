using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// The summon animation (prefab "SummonChestView"): after the chest opens, the monsters drawn come
/// out one by one. A tap shows all that are left; once all are shown, a tap goes back to the summon
/// menu (SummonMenuScript.ReturnToSummon, which destroys this view). When the view holds a chest
/// (ChestScript), the first monster comes out of it as a summon drop turning into its card.
/// </summary>
public class SummonChestViewScript : MonoBehaviour
{
	public const float OpenDelay = 1f;
	public const float RevealInterval = 0.5f;

	private List<GachaLoot> _loots = new List<GachaLoot>();
	private GachaModel _model;
	private SummonMenuScript _menu;
	private readonly List<LootDrop> _drops = new List<LootDrop>();
	private Tween _revealTween;
	private bool _returned;

	public int RevealedCount { get; private set; }

	public bool AllRevealed
	{
		get { return RevealedCount >= _loots.Count; }
	}

	public List<GachaLoot> Loots
	{
		get { return _loots; }
	}

	public GachaModel Model
	{
		get { return _model; }
	}

	public void LaunchAnimation(List<GachaLoot> loots, GachaModel model, SummonMenuScript menu)
	{
		_loots = loots != null ? new List<GachaLoot>(loots) : new List<GachaLoot>();
		_model = model;
		_menu = menu;
		_returned = false;
		RevealedCount = 0;
		_drops.Clear();

		// The chest opens once: the first monster comes out of it as its summon drop.
		ChestScript chest = GetComponentInChildren<ChestScript>();
		if (chest != null && _loots.Count > 0)
		{
			Camera summonCamera = GetComponentInChildren<Camera>();
			LootDrop drop = chest.OpenSummon(_loots[0], summonCamera, OpenDelay);
			drop.SetFixedPosition(drop.transform.localPosition, drop.transform.localEulerAngles, _loots[0], summonCamera);
			_drops.Add(drop);
		}
		SoundManager.instance.PlaySound("Sound/SoundFX/summon_camera_bump");
		_revealTween = DOVirtual.DelayedCall(OpenDelay, RevealNext);
	}

	void RevealNext()
	{
		_revealTween = null;
		if (this == null || AllRevealed)
			return;
		Reveal(RevealedCount);
		RevealedCount++;
		if (!AllRevealed)
			_revealTween = DOVirtual.DelayedCall(RevealInterval, RevealNext);
	}

	void Reveal(int index)
	{
		if (index < _drops.Count && _drops[index] != null)
		{
			LootDrop drop = _drops[index];
			drop.gameObject.SetActive(true);
			drop.enabled = true;
			drop.TransformIntoCard();
		}
	}

	/// <summary>
	/// The tap: shows every monster left, or once all are shown, goes back to the summon menu.
	/// </summary>
	public void Skip()
	{
		if (_returned)
			return;
		if (!AllRevealed)
		{
			if (_revealTween != null)
				_revealTween.Kill();
			_revealTween = null;
			while (!AllRevealed)
			{
				Reveal(RevealedCount);
				RevealedCount++;
			}
			return;
		}
		_returned = true;
		if (_menu != null)
			_menu.ReturnToSummon();
	}

	void Update()
	{
		if (_menu != null && Input.GetMouseButtonUp(0))
			Skip();
	}

	void OnDestroy()
	{
		if (_revealTween != null)
			_revealTween.Kill();
		_revealTween = null;
	}
}

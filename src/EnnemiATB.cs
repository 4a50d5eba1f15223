/*
 * Drives an enemy's status bars: an HP bar with a trailing sub-bar, an initiative (ATB) bar with
 * blink and glow overlays, an element icon and an ability icon grid. Child components are found by
 * path on first use through ResolveGameObjects, which each setter calls, so they work even before
 * Start. SetHP moves the main bar quickly and the sub-bar later so the lost part stays visible
 * briefly. SetATB tweens rises directly and shows a drop as a wrap through full and back to zero.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class EnnemiATB : MonoBehaviour
{
	private ProgressBar _HPBar;
	private ProgressBar _HPSubBar;
	private Image _HPBarImage;
	private ProgressBar _InitiativeBar;
	private Image _elementImage;
	/// <summary>
	/// -1 makes the first SetHP apply for any non-negative value.
	/// </summary>
	private float _HP = -1;
	private Image _atbBlink;
	private Image _atbGlow;
	private IconGrid _abilityIconStatus;
	private bool _atbIsGlowing;
	
	/// <summary>
	/// Both lists are indexed by MonsterElement cast to int, so they need one sprite per element in
	/// enum order.
	/// </summary>
	public List<Sprite> EnemyBarSprites = new List<Sprite>();
	public List<Sprite> BarSprites = new List<Sprite>();
	
	public IconGrid AbilityIconStatus
	{
		get
		{
			if(_abilityIconStatus == null)
			{
				_abilityIconStatus = Utils.FindComponent<IconGrid>(gameObject, "IconGrid");
			}
			return _abilityIconStatus;
		}
	}
	
	private void ResolveGameObjects()
	{
		// _HPBar alone stands for all references being resolved.
		if(_HPBar == null)
		{
			_HPBar = Utils.FindComponent<ProgressBar>(gameObject, "HPBar");
			_HPSubBar = Utils.FindComponent<ProgressBar>(gameObject, "HPSubBar");
			_HPBarImage = Utils.FindComponent<Image>(gameObject, "HPBar");
			_InitiativeBar = Utils.FindComponent<ProgressBar>(gameObject, "ATBBar");
			_elementImage = Utils.FindComponent<Image>(gameObject, "Image");
			_atbBlink = Utils.FindComponent<Image>(gameObject, "ATBBar/ATBBlink");
			_atbGlow = Utils.FindComponent<Image>(gameObject, "ATBBar/ATBGlow");
		}
	}
	
	private void Start ()
	{
		ResolveGameObjects();
	}
	
	public MonsterElement Element
	{
		set
		{
			ResolveGameObjects();
			_elementImage.sprite = EnemyBarSprites[(int)value];
			_HPBarImage.sprite = BarSprites[(int)value];
		}
	}

	private bool ATBGlow
	{
		get
		{
			return _atbIsGlowing;
		}
		set
		{
			// Fades over 0.2 s only when the state changes.
			if(value != _atbIsGlowing)
			{
				ResolveGameObjects();
				_atbIsGlowing = value;
				_atbGlow.DOFade(_atbIsGlowing ? 1 : 0, 0.2f);
			}
		}
	}
	
	public void SetHP(float value, bool anim=true)
	{
		if(_HP != value)
		{
			ResolveGameObjects();
			_HP = value;
			if(anim)
			{
				// Main bar 0.15 s linear; sub-bar waits 0.4 s and then takes 0.3 s.
				DOTween.To(() => _HPBar.Value, val => _HPBar.Value = val, _HP, 0.15f).SetEase(Ease.Linear);
				DOTween.To(() => _HPSubBar.Value, val => _HPSubBar.Value = val, _HP, 0.3f).SetDelay(0.4f).SetEase(Ease.OutQuad);
			}
			else
			{
				_HPBar.Value = value;
				_HPSubBar.Value = value;
			}
		}
	}
	
	public void SetNumDents(float dents)
	{
		ResolveGameObjects();
		_InitiativeBar.NumDents = dents;
	}
	
	public void SetATB(float value, bool blink, bool anim=true, bool straightanim=false)
	{
		ResolveGameObjects();
		if(_InitiativeBar.Value != value)
		{
			if(!anim)
			{
				_InitiativeBar.Value = value;
			}
			else
			{
				// Running tweens are stopped so the new ones don't compete with old ones.
				Utils.KillAllTweens(_InitiativeBar);
				
				if(value > _InitiativeBar.Value || straightanim)
				{
					DOTween.To(() => _InitiativeBar.Value, val => _InitiativeBar.Value = val, value, 0.15f).SetEase(Ease.InQuad);
				}
				else
				{
					// A drop such as 0.8 to 0.3 plays 0.8 to 1 over 0.15 s, snaps to 0, then rises
					// to 0.3 from 0.151 s.
					DOTween.To(() => _InitiativeBar.Value, val => _InitiativeBar.Value = val, 1f, 0.15f).SetEase(Ease.InQuad);
					DOTween.To(() => _InitiativeBar.Value, val => _InitiativeBar.Value = val, 0f, 0f).SetEase(Ease.InQuad).SetDelay(0.15f);
					DOTween.To(() => _InitiativeBar.Value, val => _InitiativeBar.Value = val, value, 0.15f).SetEase(Ease.InQuad).SetDelay(0.151f);
				}
			}
			// Blink and glow are only updated when the value changed; glow is on only at exactly
			// 1.
			_atbBlink.gameObject.SetActive(blink);
			ATBGlow = value == 1;
		}
	}
}

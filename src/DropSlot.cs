/*
 * Holds one monster card in a slot UI. Assigning Card returns the previous card to the pool and
 * reparents the new one, and a looping color tween on the "Glow" child highlights the slot.
 * OnDestroy ends the card's service and kills the tweens.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class DropSlot : MonoBehaviour 
{
	[SerializeField]
	private Image _glowImage;
	[SerializeField]
	private LocalizedTextField _pvpHintText;
	[SerializeField]
	private Button _plusButton;

	private MenuMonsterCardScript _card;
	private Image _glow;
	private Tween _glowtween;

	public Button PlusButton { get { return _plusButton; } }

	/// <summary>
	/// Only true has an effect, hiding the plus button; false leaves the button as it is.
	/// </summary>
	public void SetSlotEnabled( bool state )
	{
		if( state )
		{
			if( PlusButton != null )
			{
				PlusButton.gameObject.SetActive( false );
			}
		}
	}

	public MenuMonsterCardScript Card
	{
		get
		{
			return _card;
		}
		set
		{
			// The old card goes back to the pool before it is replaced, so a slot holds at most
			// one card.
			if(_card != null)
			{
				PoolManager.Instance.Release(_card.gameObject);
			}
			_card = value;
			if(_card != null)
			{
				Utils.KeepSizeButChangeParent(_card.transform, transform, Vector3.zero);
				BestFitStaticFont.UpdateFontSizes(gameObject);
				BestFitStaticFont.UpdateFontSizes(_card.gameObject);
			}
		}
	}
	
	// Use this for initialization
	public void Start () 
	{

	}
	
	public void ResolveComponents()
	{
		_glow = Utils.FindComponent<Image>(gameObject, "Glow");
	}
	
	public void EnableGlow()
	{
		ResolveComponents();
		_glow.transform.SetAsLastSibling();
		_glow.gameObject.SetActive(true);
		Color color = _glow.color;
		color.a = 0.25f;
		// The tween is built once and loops forever, moving to 25% alpha and back every 0.4 s.
		// Later calls rewind and replay it.
		if(_glowtween == null)
		{
			_glowtween = ShortcutExtensions46.DOColor(_glow, color, 0.4f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo);
		}
		else
		{
			_glowtween.Goto(0);
			_glowtween.Play();
		}
	}

	public void HandlePvpHint( string text )
	{
		if( text == null )
		{
			_pvpHintText.LocalizedText = string.Empty;
		}
		else
		{
			_pvpHintText.LocalizedText = text;
		}
	}

	public void DisableGlow()
	{
		ResolveComponents();
		_glow.transform.SetAsLastSibling();
		_glowtween.Pause();
		_glow.gameObject.SetActive(false);
	}
	
	private void OnDestroy()
	{
		if(Card != null && Card.gameObject != null)
		{
			Card.EndService();
		}
		
		Utils.KillAllTweens(gameObject);
		DOTween.Kill(_glow);
	}
}

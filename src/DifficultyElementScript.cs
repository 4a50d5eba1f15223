/*
 * One row of the difficulty dropdown, showing either a localized mode name in its color or a
 * localized locked label, with a darker background when it is the current mode. As a raycast
 * filter it returns Interactable, so rows that are not interactable let UI raycasts through and
 * cannot be clicked. OnButtonClicked raises OnClicked with the row's GameObject as sender, which
 * the combo uses to find the mode index.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class DifficultyElementScript : MonoBehaviour, ICanvasRaycastFilter {
	public bool Button;
	public Text TextObject;
	public Text TextLockedObject;
	public Image BGObject;

	public event EventHandler OnClicked;

  private bool _interactable = false;

	public bool Interactable
	{
		get
		{
      return _interactable;
		}
		set
		{
      _interactable = value;
		}
	}

  public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
  {
    return Interactable;
  }

  public void OnButtonClicked()
	{
		if(OnClicked != null)
		{
			// Sender is the GameObject, not this component; event args are null.
			OnClicked(gameObject, null);
		}
	}
	
	public void UpdateVisual(string text, Color color, bool current)
	{
    TextObject.gameObject.SetActive(true);
    TextLockedObject.gameObject.SetActive(false);
		TextObject.text = LocalizationManager.Instance.Localize(text);
		// Font size is fitted after the text is set.
		BestFitStaticFont.UpdateFontSize(TextObject);
		TextObject.color = color;
		SetCurrent(current);
	}

	public void UpdateVisualLocked(string text)
	{
		TextObject.gameObject.SetActive(false);
    TextLockedObject.gameObject.SetActive(true);
		TextLockedObject.text = LocalizationManager.Instance.Localize(text);
		BestFitStaticFont.UpdateFontSize(TextLockedObject);
    SetCurrent(false);
	}
	
	void Start () {
	}
	
	internal void SetCurrent(bool current)
	{
		// Black overlay: alpha 0.33 for the current mode, 0.2 otherwise.
		BGObject.color = new Color(0, 0, 0, current ? 0.33f : 0.2f);
	}
}

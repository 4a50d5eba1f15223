/*
 * Dropdown for choosing a difficulty mode from the game config. Start clones ElementTemplate once
 * per mode, stacking the hidden clones under Root at _itemHeight steps, and keeps the
 * non-interactive template as the closed view of the current choice. Unfold slides Root up and
 * shows the clones in place of the template, and Fold reverses this. Clicking an unlocked clone
 * stores its index, updates the template, folds and raises OnDifficultyChanged. A numbered widget
 * shows how many unlocked modes are not yet seen.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class DifficultyComboScript : MonoBehaviour
{
	/// <summary>
	/// Receives an index into DifficultyModes.
	/// </summary>
	public delegate void DifficultyModeChangedDelegate(int selectedDifficulty);
	
	public GameObject Root;
	public GameObject OpenButton;
	public GameObject CloseButton;
	public GameObject ArrowImage;
	public GameObject ElementTemplate;
	
	private NumberedNotificationWidget _numberWidget;

	private List<GameObject> _elements = new List<GameObject>();
	public event DifficultyModeChangedDelegate OnDifficultyChanged;
	
	private bool _opened;
	private int _selectedIndex;
	/// <summary>
	/// Spacing between clones and the step Unfold uses to raise Root.
	/// </summary>
	private float _itemHeight = 80;
	/// <summary>
	/// Root's local y taken in Start; Fold returns to it.
	/// </summary>
	private float _closedY;
	private bool _hidden;
	
	public void SetHidden(bool value, bool animate=true)
	{
		// No change means no work; an open list is folded before the object is deactivated.
		if(_hidden != value)
		{
			_hidden = value;
			if(_hidden && _opened)
				Fold();
			gameObject.SetActive(!_hidden);
		}
	}

  private string NotificationNumber()
  {
    // E.g. 3 unlocked and 1 seen gives "2".
    return (ProgressionManager.Instance.PlayerData.UnlockedDifficulties - ProgressionManager.Instance.PlayerData.SeenDifficulty).ToString();
  }
	
	void Start ()
	{
		_closedY = Root.transform.localPosition.y;
		var xpos = ElementTemplate.transform.localPosition.x;
		var ypos = ElementTemplate.transform.localPosition.y;
		
		// Clones copy the template, so they start active and non-interactive; each is then
		// deactivated and UpdateAccessibility sets its interactivity.
		ElementTemplate.SetActive(true);
		ElementTemplate.GetComponent<DifficultyElementScript>().Interactable = false;
		
		var config = GlobalGameConfigManager.Instance.GameConfig;
		List<Difficulty> difficulties = config.DifficultyModes;
		int selected = ProgressionManager.Instance.PlayerData.SelectedDifficulty;
		// Clones are in DifficultyModes order, which El_OnClicked relies on. With the template at
		// y 0, clones sit at 0, -80, -160 and so on.
		for(int i=0; i<difficulties.Count; i++)
		{
			var difficulty = difficulties[i];
			
			var el = Instantiate(ElementTemplate) as GameObject;
			_elements.Add(el);
			el.transform.SetParent(Root.transform);
			el.transform.localScale = Vector3.one;
			el.transform.localPosition = new Vector3(xpos, ypos, 0);
			ypos -= _itemHeight;
			
			el.SetActive(false);
		}

    _numberWidget = NumberedNotificationWidget.Instantiate(NotificationNumber, new Vector2(-240f, ElementTemplate.transform.localPosition.y + 20f), Root.transform);

		// Must follow the loop, since it reads _elements by mode index.
		UpdateAccessibility();
		
		_selectedIndex = selected;
		UpdateSelected();
		ElementTemplate.GetComponent<DifficultyElementScript>().UpdateVisual("mode_" + selected, config.DifficultyModes[selected].color.ParseColor(), true);
	}

  public void UpdateAccessibility()
  {
    var config = GlobalGameConfigManager.Instance.GameConfig;
    List<Difficulty> difficulties = config.DifficultyModes;
    int selected = ProgressionManager.Instance.PlayerData.SelectedDifficulty;
    for (int i = 0; i < difficulties.Count; i++)
    {
      var element = _elements[i];
      var difficulty = difficulties[i];
      var script = element.GetComponent<DifficultyElementScript>();

      // A mode is open when its index is at most UnlockedDifficulties, so with 0 only the first
      // mode can be picked.
      if (i <= ProgressionManager.Instance.PlayerData.UnlockedDifficulties)
      {
        script.UpdateVisual("mode_" + i, difficulty.color.ParseColor(), i == selected);
        script.OnClicked += El_OnClicked;
        script.Interactable = true;
      }
      else
      {
        script.UpdateVisualLocked("locked_mode_" + i);
        script.Interactable = false;
      }
    }
  }

  private void El_OnClicked(object sender, EventArgs e)
	{
		if(_hidden)
			return;
		
		// The sender is the clone's GameObject, so its list position is the mode index.
		_selectedIndex = _elements.IndexOf(sender as GameObject);

		var config = GlobalGameConfigManager.Instance.GameConfig;
		ElementTemplate.GetComponent<DifficultyElementScript>().UpdateVisual("mode_" + _selectedIndex, config.DifficultyModes[_selectedIndex].color.ParseColor(), true);
		
		UpdateSelected();
		Fold();
		
		if(OnDifficultyChanged != null)
		{
			OnDifficultyChanged(_selectedIndex);
		}
	}
	
	private void UpdateSelected()
	{
		for(int i=0; i< _elements.Count; i++)
		{
			var element = _elements[i];
			var script = element.GetComponent<DifficultyElementScript>();
			script.SetCurrent(i == _selectedIndex);
		}
	}
	
	public void Unfold()
	{
		if(_hidden)
			return;

		_opened = true;
		CloseButton.SetActive(true);
		OpenButton.SetActive(false);
		
		// Raises Root by _itemHeight times (count - 1): with 4 modes, 240 above the closed y, over
		// 0.15 s.
		Root.transform.DOLocalMoveY(_closedY + _itemHeight * (_elements.Count -1), 0.15f).SetEase(Ease.InBack);
		ArrowImage.transform.DOLocalRotate(new Vector3(0,0,180), 0.1f);
		
		for(int i=0; i< _elements.Count; i++)
		{
			var element = _elements[i];
			var script = element.GetComponent<DifficultyElementScript>();
			_elements[i].SetActive(true);
		}

		// The template is hidden while the list is open; Fold shows it again.
		ElementTemplate.SetActive(false);

    if (_numberWidget != null)
    {
      _numberWidget.UpdateWidget();
    }
	}
	
	public void Fold()
	{
		_opened = false;
		CloseButton.SetActive(false);
		OpenButton.SetActive(true);
		Root.transform.DOLocalMoveY(_closedY, 0.1f).SetEase(Ease.InBack);
		ArrowImage.transform.DOLocalRotate(new Vector3(0,0,0), 0.1f);
		
		for(int i=0; i< _elements.Count; i++)
		{
			var element = _elements[i];
			var script = element.GetComponent<DifficultyElementScript>();
			_elements[i].SetActive(false);
		}
		
		ElementTemplate.SetActive(true);

    if (_numberWidget != null)
    {
      _numberWidget.UpdateWidget();
    }
	}

	public void UpdateNumberWidget()
	{
    if (_numberWidget != null)
    {
      _numberWidget.UpdateWidget();
    }
	}
}

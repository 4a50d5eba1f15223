/*
 * Shows an event's details before it starts: its cover, an optional explanation image, title,
 * difficulty and the reward for clearing it. Configure fills everything in and starts the image
 * loads. It registers the popup with LoadingManager, and HandleImagesLoaded reports it loaded once
 * the cover, the explanation image and the reward display have all finished. FixedUpdate keeps
 * checking the event's end time and greys out the start button once the event has ended. Start
 * then invokes the handler given to Configure before the popup validates and closes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class EventBeginPopUp : PopUpGeneric {

	[SerializeField]
	private LocalizedTextField _title = null;
	[SerializeField]
	private LocalizedTextField _explanation = null;
	[SerializeField]
	private LocalizedTextField _difficulty = null;
	[SerializeField]
	private Button _startButton = null;
	[SerializeField]
	private Button _closeButton = null;
	[SerializeField]
	private GameObject _OutOfTime = null;
	[SerializeField]
	private ContentImage _cover = null;
	[SerializeField]
	private ContentImage _explanationImage = null;
	[SerializeField]
	private OfferDisplay _itemRewardDisplay = null;
	[SerializeField]
	private OfferDisplay _monsterRewardDisplay = null;
	
	private CampaignMenuEventItemScript _item = null;
	private EventDefinition _eventDef = null;
	/// <summary>
	/// Runs with this popup when Start is pressed, before OnPopUpValidated.
	/// </summary>
	private PopUpGeneric.CallbackHandler _validatedHandler = null;
	
	public EventBeginPopUp()
	{
		_isReady = false;
	}
	
	public CampaignMenuEventItemScript EventListItem
	{ get { return _item; } }
	
	public EventDefinition EventDef
	{ get { return _eventDef; } }
	
	void Awake()
	{
		// Not-ready is set again on Awake, so the popup waits for Configure.
		_isReady = false;
	}

	void Start () {
		_startButton.onClick.AddListener(StartEventClicked);
		_closeButton.onClick.AddListener(QuitAction);
	}

	void StartEventClicked()
	{
		// Availability is checked again at click time, because the event can end between two
		// FixedUpdate polls.
		if(CheckIfEventStillAvailableToStart())
		{
            AnalyticsManager.Instance.TrackDesign("StartEvent", "id", EventDef.Id);
			if(_validatedHandler != null)
			{
				_validatedHandler (this);
			}
			OnPopUpValidated();
			OnPopUpClosed();
		}
	}
	
	void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}

	public void FixedUpdate()
	{
		SetEventStillAvailable(CheckIfEventStillAvailableToStart());
	}
	
	void SetEventStillAvailable(bool isAvailable)
	{
		// The UI is touched only when the state changes. An ended event hides the button, shows
		// the out-of-time marker and greys the cover to 0.75.
		if(_startButton.interactable != isAvailable)
		{
			_OutOfTime.SetActive(!isAvailable);
			_startButton.interactable = isAvailable;
			_cover.image.color = (!isAvailable) ? new Color(0.75f,0.75f,0.75f) : Color.white;
		}
	}

	public EventBeginPopUp Configure(CampaignMenuEventItemScript item, PopUpGeneric.CallbackHandler validated = null)
	{
		_item = item;
		// Keeps the list item for EventListItem, then configures the popup from the item's event
		// definition.
		return Configure(item.EventDef, validated);
	}

	public EventBeginPopUp Configure(EventDefinition eventDef, PopUpGeneric.CallbackHandler validated = null)
	{
		_eventDef = eventDef;
		_validatedHandler = validated;
		_OutOfTime.SetActive(false);
		
		LoadingManager.Instance.RegisterObjectToLoad(this);
		
		// With no explanation image the view is hidden and no load is started for it.
		if(!string.IsNullOrEmpty(_eventDef.ExplanationImage))
		{
			_explanationImage.gameObject.SetActive(true);
			_explanationImage.LoadImage(_eventDef.ExplanationImage, HandleImagesLoaded);
		}
		else
		{
			_explanationImage.gameObject.SetActive(false);
		}
		_cover.LoadImage("Events/" + _eventDef.Cover + ".jpg", HandleImagesLoaded);
		_title.LocalizedText = _eventDef.Caption ?? _eventDef.Id;
		_explanation.LocalizedText = _eventDef.Explanation;
		// The lower-cased difficulty name, such as "hard", is passed as the argument to the
		// "difficulty_{0}" pattern.
		_difficulty.LocalizedText = LocalizationManager.Instance.Format("difficulty_{0}", _eventDef.difficulty.ToString().ToLower());
        Valuable _clearReward = _eventDef.GetClearReward();
        // The monster display is used only when the reward is a monster and that display is
        // assigned. Otherwise the item display shows the reward.
        if (_clearReward.ItemType == ValuableType.Monster && _monsterRewardDisplay != null)
        {
            _monsterRewardDisplay.gameObject.SetActive(true);
			if(_itemRewardDisplay)_itemRewardDisplay.gameObject.SetActive(false);
            _monsterRewardDisplay.InitWithValuable(_clearReward, HandleImagesLoaded, true);
        }
        else
        {
            _itemRewardDisplay.gameObject.SetActive(true);
            if (_monsterRewardDisplay != null) _monsterRewardDisplay.gameObject.SetActive(false);
            _itemRewardDisplay.InitWithValuable(_eventDef.GetClearReward(), HandleImagesLoaded);
        }
		updateReadystate(true);
		return this;
	}
	
	void HandleImagesLoaded(string texName, Texture2D tex)
	{
		Valuable rewardV = _eventDef.GetClearReward();
        OfferDisplay curRewardDisplay;
        if (rewardV.ItemType == ValuableType.Monster && _monsterRewardDisplay != null)
        {
            curRewardDisplay = _monsterRewardDisplay;
        }
        else
        {
            curRewardDisplay = _itemRewardDisplay;            
        }
        // Each part counts as done if LoadingManager already has it as loaded, or if this callback
        // is for that part's texture. That covers the callback firing before the part is marked
        // loaded.
        bool rewardOk = LoadingManager.Instance.IsLoaded(curRewardDisplay) || texName == rewardV.ImageTexturePath;
        bool coverOk = LoadingManager.Instance.IsLoaded(_cover) || texName == "Events/" + _eventDef.Cover + ".jpg";
        bool explanationOk = LoadingManager.Instance.IsLoaded(_explanationImage) || texName == _eventDef.ExplanationImage;
		if(rewardOk && coverOk && explanationOk)
		{
			LoadingManager.Instance.ReportObjectLoaded(this);
			updateReadystate(true);
		}
	}
	
	private bool CheckIfEventStillAvailableToStart()
	{
		// The end time is computed for the current moment, and the event stays available while
		// that end is still in the future.
		DateTime endTime = _eventDef.GetEndDateTime(DateTime.Now);
		return endTime > DateTime.Now;
	}
}

/*
 * Shows a carousel of news items using two reusable panels that swap roles: one is on screen while
 * the other loads the next item and then slides in. Configure loads the first item. After that, a
 * countdown, the arrow buttons or a horizontal swipe over the interactable zone request the next
 * or previous item. _currentlyChanging refuses new requests from the start of a load until the
 * slide ends. The panels' call-to-action event validates and closes the pop-up.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using DG.Tweening;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System.Linq;

public class DailyNewsPopup : PopUpGeneric
{
	#region explicitFields
	[SerializeField]
	private Button _closingButton;

	[SerializeField]
	private Button _next;

	[SerializeField]
	private Button _previous;

	/// <summary>
	/// Seconds each item stays before the countdown advances to the next one.
	/// </summary>
	[SerializeField]
	private float _timeBetweenNews = 8;
	private float _timeLeftOnCurrentNews;

	[SerializeField]
	private RectTransform _newsPanelParent;

	private NewsDisplay[] newsDisplay;
	int _currentPageIdx;
	int _currentPanelIdx;

	public NewsDisplay CurrentNewsPanel { get { return newsDisplay[_currentPanelIdx]; } }

	public NewsDisplay OtherNewsPanel { get { return newsDisplay[_currentPanelIdx == 1 ? 0 : 1]; } }

	public override bool NeedBackgroundFade
	{
		get { return false; }
	}

	[SerializeField]
	GameObject _interactableZone;
	bool _autoTurn;

	#endregion

	int CurrentPageIdx
	{
		get { return _currentPageIdx; }
		set
		{
			// Out-of-range values, and any value while no list is set, are ignored and the page
			// stays as it was.
			if (_newsList != null && value< _newsList.Count && value >= 0)
			{
				_currentPageIdx = value;
			}
		}
	}

	List<NewsModel> _newsList;

	#region Popup setup

	public DailyNewsPopup()
		: base()
	{
		_isReady = false;
	}

	void Awake()
	{
		_isReady = false;
	}

	void Start()
	{
		_timeLeftOnCurrentNews = _timeBetweenNews;
		ResolveGameObject();
		_closingButton.onClick.AddListener(QuitAction);
		_previous.onClick.AddListener(GoPrevious);
		_next.onClick.AddListener(GoNext);
	}

	void ResolveGameObject()
	{
		// Panels are built once; both Start and Configure call this, whichever runs first.
		if (newsDisplay == null)
		{
			newsDisplay = new NewsDisplay[2];
			GameObject resource = Resources.Load("PopUpPrefabs/NewsDisplay") as GameObject;

			for (int i = 0; i < newsDisplay.Length; i++)
			{
				newsDisplay[i] = (Instantiate(resource) as GameObject).GetComponent<NewsDisplay>();
				
				newsDisplay[i].OnCallToActionClicked += HandleOnCallToActionClicked;
				(newsDisplay[i].transform as RectTransform).sizeDelta = _newsPanelParent.sizeDelta;
				Utils.KeepSizeButChangeParent(newsDisplay[i].gameObject.transform, _newsPanelParent, Vector3.zero);

			}

			CurrentNewsPanel.gameObject.SetActive(false);
			OtherNewsPanel.gameObject.SetActive(false);
		}
	}

	void HandleOnCallToActionClicked(object sender, EventArgs e)
	{
		ValidateAndClose();
	}

	#endregion
	public DailyNewsPopup Configure(List<NewsModel> newslist)
	{
		ResolveGameObject();
		_newsList = newslist;

		//We set the last new seen
		NewsManager.Instance.UpdateLastNewsSeen(newslist);


		// A single item gets no arrows, no automatic turning and no pagination text; the list must
		// hold at least one item, since its first entry is read directly.
		if (_newsList.Count == 1)
		{
			_previous.gameObject.SetActive(false);
			_next.gameObject.SetActive(false);
			_autoTurn = false;
		}
		else
		{
			_previous.gameObject.SetActive(true);
			_next.gameObject.SetActive(true);
			_autoTurn = true;
		}

		CurrentPageIdx = 0;
		_currentPanelIdx = 0;
		// Navigation stays blocked until the first item reports it has loaded.
		_currentlyChanging = true;
		CurrentNewsPanel.SetModel(newslist[_currentPageIdx], HandleFirstNewsReady);
		CurrentNewsPanel.Pagination = _newsList.Count != 1 ? string.Format("{0}/{1}", (_currentPageIdx + 1), _newsList.Count) : string.Empty;

		updateReadystate(true);
		return this;
	}

	void HandleFirstNewsReady(object sender)
	{
		CurrentNewsPanel.gameObject.SetActive(true);
		_currentlyChanging = false;
		updateReadystate(true);
	}

	void Update()
	{
		// The countdown and swipe check run only with automatic turning on, so a single item never
		// advances.
		if (!_autoTurn)
		{
			return;
		}

		_timeLeftOnCurrentNews -= Time.deltaTime;
		ManageManualSwipe();
		if (_timeLeftOnCurrentNews < 0)
		{
			GoNext();
		}
	}

	bool beginSwipeDetected = false;
	bool _currentlyChanging = false;

	Vector2 downPosition = Vector2.zero;
	float triggerSwipe = 1.5f;
	float triggerPress = 0.25f;

	void ManageManualSwipe()
	{
		bool down = Input.GetMouseButtonDown(0);
		if (!beginSwipeDetected)
		{

			// A press is tracked only if a UI raycast at the pointer hits the interactable zone;
			// its position is stored in world units.
			if (down && EventSystem.current != null)
			{
				bool trigger = false;
				PointerEventData pointerData = new PointerEventData(EventSystem.current);
				pointerData.position = Input.mousePosition;
				List<RaycastResult> results = new List<RaycastResult>();
				EventSystem.current.RaycastAll(pointerData, results);

				foreach (RaycastResult result in results)
				{
					if (result.gameObject == _interactableZone)
					{
						trigger = true;
						break;
					}
				}

				if (trigger)
				{
					beginSwipeDetected = true;
					downPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
				}
			}
		}



		if (beginSwipeDetected)
		{

			if (Input.GetMouseButtonUp(0))
			{
				beginSwipeDetected = false;
				Vector2 upPosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
				// Drags are measured along x in world units: left by more than 1.5 goes next,
				// right by more than 1.5 goes previous, and at most 0.25 counts as a tap on the
				// call-to-action. For example, down at x 3 and up at x 1 gives 2, so GoNext runs;
				// a move between 0.25 and 1.5 does nothing.
				if (downPosition.x - upPosition.x > triggerSwipe)
				{

					GoNext();
				}
				else if (downPosition.x - upPosition.x < -triggerSwipe)
				{

					GoPrevious();
				}
				else if (Mathf.Abs(downPosition.x - upPosition.x) <= triggerPress)
				{
					CurrentNewsPanel.CallToActionButton.GetComponent<ButtonFXScript>().PlaySound();
					CurrentNewsPanel.CallToActionClicked();
				}
			}
		}
	}

	void GoPrevious()
	{
		if (_currentlyChanging)
		{
			return;
		}

		_currentlyChanging = true;
		// Each accepted request restarts the automatic-turn countdown.
		_timeLeftOnCurrentNews = _timeBetweenNews;

		// Adding the count keeps the value non-negative before the modulo: with 3 items, page 0
		// becomes (0 - 1 + 3) % 3 = 2.
		int idx = (_currentPageIdx - 1 + _newsList.Count) % _newsList.Count;
		if (idx != CurrentPageIdx)
		{
			CurrentPageIdx = idx;
			// The item loads into the hidden panel, which slides in from the left once it reports
			// it has loaded.
			OtherNewsPanel.SetModel(_newsList[_currentPageIdx], (x) => { OnNewsLoaded(false); });
			OtherNewsPanel.Pagination = string.Format("{0}/{1}", (_currentPageIdx + 1), _newsList.Count);
		}
	}

	void GoNext()
	{
		if (_currentlyChanging)
		{
			return;
		}

		_currentlyChanging = true;
		_timeLeftOnCurrentNews = _timeBetweenNews;

		// With 3 items, page 2 wraps to (2 + 1 + 3) % 3 = 0, and the new panel slides in from the
		// right.
		int idx = (_currentPageIdx + 1 + _newsList.Count) % _newsList.Count;
		if (idx != CurrentPageIdx)
		{
			CurrentPageIdx = idx;
			OtherNewsPanel.SetModel(_newsList[_currentPageIdx], (x) => { OnNewsLoaded(true); });
			OtherNewsPanel.Pagination = string.Format("{0}/{1}", (_currentPageIdx + 1), _newsList.Count);
		}
	}

	void OnNewsLoaded(bool moveTowardLeft)
	{
		float movingTime = 0.5f;

		// Running slides are stopped first so tweens do not overlap; both panels then move by one
		// parent width over 0.5 seconds.
		Utils.KillAllTweens(CurrentNewsPanel.transform);
		Utils.KillAllTweens(OtherNewsPanel.transform);
		CurrentNewsPanel.transform.DOLocalMoveX(_newsPanelParent.rect.width * (moveTowardLeft ? -1 : 1), movingTime).SetEase(Ease.OutQuad);

		OtherNewsPanel.gameObject.SetActive(true);
		OtherNewsPanel.transform.localPosition = new Vector2(_newsPanelParent.rect.width * (moveTowardLeft ? 1 : -1), 0);
		OtherNewsPanel.transform.DOLocalMoveX(0, movingTime).OnComplete(OnAnimationComplete).SetEase(Ease.OutQuad);
	}

	public void OnAnimationComplete()
	{

		// The panel that slid in becomes current, and the old one is reused for the next load.
		_currentPanelIdx = (_currentPanelIdx + 1) % 2;
		_currentlyChanging = false;
	}

	public void QuitAction()
	{
		CloseWithNoValidation(null);
	}
}

/*
 * Shows a message pop-up with a title, a body, an optional image, one button and an optional
 * closing cross. Configure finds the child widgets, sets the title, keeps the localized body, can
 * change the height, lays out the body, then hooks the button and the full-screen backdrop to
 * ValidateAndClose and marks the pop-up ready. With an image, the layout finishes later in
 * OnOptionalImageReceived, between a register and a report to LoadingManager. With a timer from
 * GetTimerReference, FixedUpdate keeps writing the reference time into the "(ServerTime)" token of
 * the body.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using JALTAREL.Core;

public class MessagePopUp : PopUpGeneric
{
	[SerializeField] private GameObject _popUp;
	[SerializeField] private LocalizedTextField _title;
	[SerializeField] private Button _button;
	[SerializeField] private Button _fullScreenButton;
	[SerializeField] private Button _closingCross;

	[SerializeField] private RectTransform _bodyZone;
	[SerializeField] private LocalizedTextField _body;
	[SerializeField] private Image _bodyImage;
	
	private UpdatedTimeFromAReference _localTimer;
	private string originalBody;

	private LocalizedTextField _buttonText;
	
	private bool _isClosingCrossActive;
	private float _preferedHeight = -1;
	
	private bool _imagePositionUp;
	private Texture2D _texture;
	
	/// <summary>
	/// Space left for the body: pop-up width minus 120, and height minus 190 minus the title
	/// height; e.g. an 800x1000 pop-up with a 100-high title gives (680, 710).
	/// </summary>
	public Vector2 ContentSize
	{
		get
		{
			return new Vector2(
				_popUp.transform.rectTransform().rect.width - 120,
				_popUp.transform.rectTransform().rect.height - 190 - _title.rectTransform.sizeDelta.y);
		}
	}
	
	public MessagePopUp()
	{
		_isReady = false;
	}
	
	/// <summary>
	/// Shows the cross only if AddClosingCross set the flag, so it stays hidden otherwise.
	/// </summary>
	private void Start()
	{
		ResolveObjects();
		_closingCross.gameObject.SetActive(_isClosingCrossActive);
		Debug.Log("showing MsgPopUp");
	}
	
	/// <summary>
	/// Each reference is looked up by child path only when the inspector left it null, so assigned
	/// fields win and repeat calls do nothing; _buttonText is found under _button, so it must come
	/// after it.
	/// </summary>
	private void ResolveObjects()
	{
		if (_title == null)
		{
			_title = Utils.FindComponent<LocalizedTextField>(gameObject, "FullScreenButton/PopUp/Title");
		}
		if (_body == null)
		{
			_body = Utils.FindComponent<LocalizedTextField>(gameObject, "FullScreenButton/PopUp/Body");
		}
		if (_button == null)
		{
			_button = Utils.FindComponent<Button>(gameObject, "FullScreenButton/PopUp/SingleButton");
		}
		if (_fullScreenButton == null)
		{
			_fullScreenButton = Utils.FindComponent<Button>(gameObject, "FullScreenButton");
		}
		if (_closingCross == null)
		{
			_closingCross = Utils.FindComponent<Button>(gameObject, "FullScreenButton/PopUp/ExitCross");
		}
		if (_buttonText == null)
		{
			_buttonText = Utils.FindComponent<LocalizedTextField>(_button.gameObject, "Text");
		}
	}
	
	/// <summary>
	/// A non-null timer turns on the per-tick time substitution in FixedUpdate.
	/// </summary>
	public void GetTimerReference(UpdatedTimeFromAReference timerRef)
	{
		_localTimer = new UpdatedTimeFromAReference(timerRef);
	}
	
	public MessagePopUp Configure(string title, string body, string buttonText, float preferredHeight = -1, string optionalImage = null, float preferredImageHeight = -1, bool imagePositionUp = false)
	{
		ResolveObjects();
		
		SetTitle(title);
		// Keeps the localized text with its "(ServerTime)" token, so FixedUpdate always replaces
		// from this template, not from text it already replaced.
		originalBody = LocalizationManager.Instance.Localize(body);
		// The height must change before SetBody, which sizes the body from ContentSize and so from
		// the pop-up height.
		if(preferredHeight > 0)
		{
			ChangePopUpHeight(preferredHeight);
		}
		SetBody(body, optionalImage, preferredImageHeight, imagePositionUp);
		// A null or empty label hides the button, but the listener below is still added.
		if(buttonText == null || buttonText == string.Empty)
		{
			_button.gameObject.SetActive(false);
		}
		else
		{
			_buttonText.LocalizedText = buttonText;
		}
		_button.onClick.AddListener(ValidateAndClose);
		_fullScreenButton.onClick.AddListener(ValidateAndClose);
		
		updateReadystate(true);
		
		return this;
	}
	
	private void ChangePopUpHeight(float preferredHeight)
	{
		// Caps the height at the canvas height; e.g. asking for 2500 on a 1920-high canvas gives
		// 1920.
		preferredHeight = Mathf.Min(UIComponentManager.Instance.Canvas.transform.rectTransform().rect.height, preferredHeight);
		_popUp.transform.rectTransform().sizeDelta = new Vector2(_popUp.transform.rectTransform().sizeDelta.x, preferredHeight);
	}
	
	private void SetTitle(string title)
	{
		if(title == null)
		{
			return;
		}
		_title.LocalizedText = title;
		
		// Fits the title to its text height, at most 160; e.g. text needing 220 gets 160.
		_title.rectTransform.sizeDelta = new Vector2(_title.rectTransform.sizeDelta.x, Mathf.Min(_title.preferredHeight, 160));
	}

	/// <summary>
	/// Returns at once on a null body, leaving the layout as it is.
	/// </summary>
	private void SetBody(string body, string image = null, float preferedImageHeight = -1, bool imagePositionUp = false)
	{
		if( body == null)
		{
			return;
		}
		// The body zone first takes all of the content height and sits 10 units below its anchor.
		_bodyZone.sizeDelta = new Vector2(_bodyZone.sizeDelta.x, ContentSize.y);
		_bodyZone.anchoredPosition = new Vector2(0, -10);
		_body.LocalizedText = body;
		
		SetOptionalImage(image, preferedImageHeight, imagePositionUp);
		// Only a null image shrinks to fit. The body height is its text height plus 100, clamped
		// between 400 and the content height, e.g. 150 gives 250, then 400. The pop-up then loses
		// the unused space: with content 710 and body 400 it gets 310 shorter. An empty-string
		// image skips this block.
		if(image == null)
		{
			_body.rectTransform.sizeDelta = new Vector2(_bodyZone.sizeDelta.x, Mathf.Clamp(_body.preferredHeight + 100, 400, _bodyZone.sizeDelta.y));
			_bodyZone.sizeDelta = _body.rectTransform.sizeDelta;
			RectTransform rectTransf = _popUp.transform as RectTransform;
			rectTransf.sizeDelta = new Vector2(rectTransf.sizeDelta.x, rectTransf.sizeDelta.y - (ContentSize.y - _bodyZone.sizeDelta.y));
		}
	}

	
	/// <summary>
	/// An empty name hides the image and lets the body fill the zone. Otherwise the wanted height
	/// is kept for the callback and the pop-up is registered with LoadingManager before the texture
	/// request, and OnOptionalImageReceived reports it loaded.
	/// </summary>
	public void SetOptionalImage(string image, float preferedHeight, bool imagePositionUp = false)
	{
		_imagePositionUp = imagePositionUp;
		if (string.IsNullOrEmpty(image))
		{
			(_body.transform as RectTransform).sizeDelta = _bodyZone.sizeDelta;
			(_body.transform as RectTransform).anchoredPosition = Vector2.zero;
            _bodyImage.gameObject.SetActive(false);
			_preferedHeight = -1;
			return;
		}

		_preferedHeight = preferedHeight;
		LoadingManager.Instance.RegisterObjectToLoad(this);
		ImageManager.Instance.GetTexture(image, OnOptionalImageReceived, true );

	}
	
	/// <summary>
	/// Releases any earlier texture first, so only one is held at a time.
	/// </summary>
	void OnOptionalImageReceived(string texName, Texture2D tex)
	{
		ReleaseTexture();
		_texture = tex;
		
		Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		_bodyImage.sprite = sprite;
		_bodyImage.color = Color.white;

		Vector2 bodyZoneSizeDelta = _bodyZone.sizeDelta;

		float newWidth = 0f;
		float newHeight = 0f;
		// Height is the wanted height or, if that is 0 or less, the texture height, and width
		// keeps the aspect ratio; e.g. a 400x200 texture at height 300 is 600 wide.
		if (_preferedHeight <= 0)
			newHeight = tex.height;
		else
			newHeight = _preferedHeight;
		newWidth = newHeight * tex.width / tex.height;

		// resized fullbody is too large
		if(newWidth > bodyZoneSizeDelta.x)
		{
			newWidth = bodyZoneSizeDelta.x;
			newHeight = newWidth * tex.height / tex.width;
		}

	 	_bodyImage.rectTransform.sizeDelta = new Vector2(newWidth, newHeight);
		// The body keeps the zone width and gets the zone height minus the image height and a
		// 5-unit gap.
		_body.rectTransform.sizeDelta = new Vector2(bodyZoneSizeDelta.x, bodyZoneSizeDelta.y - (newHeight + 5));

		_bodyImage.gameObject.SetActive(true);

		// With the image up, the body moves down by the image height and the image is offset by
		// the body height; otherwise both stay at their anchors.
		if(!_imagePositionUp)
		{
			_body.rectTransform.anchoredPosition = Vector2.zero;
			_bodyImage.rectTransform.anchoredPosition = Vector2.zero;
		}
		else
		{
			_body.rectTransform.anchoredPosition = new Vector2(0, -_bodyImage.rectTransform.sizeDelta.y);
			_bodyImage.rectTransform.anchoredPosition = new Vector2(0, _body.rectTransform.sizeDelta.y);
		}


        LoadingManager.Instance.ReportObjectLoaded(this);
	}
	
	void ReleaseTexture()
	{
		ImageManager.Instance.ReleaseTexture(_texture);
		_texture = null;
	}
	
	void OnDestroy()
	{
		ReleaseTexture();
	}	
	
	/// <summary>
	/// The backdrop listeners that Configure adds are removed here, so call this after Configure.
	/// Tapping outside then no longer closes the pop-up, and only the cross (QuitAction) or the
	/// button does. The optional callback is added to PopUpClosed.
	/// </summary>
	public MessagePopUp AddClosingCross(CallbackHandler onCloseCallBack = null)
	{
		ResolveObjects();
		_isClosingCrossActive = true;
		if (_closingCross != null)
		{
			_closingCross.gameObject.SetActive(true);
			if(onCloseCallBack != null)
			{
				PopUpClosed += onCloseCallBack;
			}
			_closingCross.onClick.AddListener(QuitAction);
			_button.enabled = true;
			_fullScreenButton.onClick.RemoveAllListeners();
			_fullScreenButton.enabled = false;
		}
		return this;
	}
	
	/// <summary>
	/// "T" is the long time pattern of the current culture.
	/// </summary>
	private void FixedUpdate()
	{
		if( _localTimer != null)
		{
			//local time with server time delta
			_body.text = originalBody.Replace("(ServerTime)", string.Format("{0:T}",_localTimer.ReferenceTime));
		}
	}

	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}
}

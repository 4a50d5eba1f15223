/*
 * Shows a server maintenance message with a retry button that stays disabled until a retry time,
 * along with a live countdown. The deadline is stored in PlayerPrefs under "retryServerET", so
 * reopening the popup reuses it until it passes, and then a new five-minute window starts.
 * Configure sets the deadline, title, body and layout, disables the button and marks the popup
 * ready. FixedUpdate refreshes the countdown and enables the button, whose click runs
 * ValidateAndClose.
 */
using System;
using System.Globalization;
using JALTAREL.Core;
using UnityEngine;
using UnityEngine.UI;

public class ServerMaintenancePopUp : PopUpGeneric
{
    #region PARAM

    public Sprite DesabledButtonImage;
    public Sprite EnabledButtonImage;
    public Image ButtonImage;

    [SerializeField]
    private GameObject _popUp;
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private Button _button;

    [SerializeField]
    private RectTransform _bodyZone;
    [SerializeField]
    private LocalizedTextField _body;

    [SerializeField]
    private LocalizedTextField _timerText;

    [SerializeField]
    private Image _bodyImage;

    UpdatedTimeFromAReference _localTimer;
    private string originalBody;

    private LocalizedTextField _buttonText;
    private bool _isClosingCrossActive;

    DateTime _retryTime;

    /// <summary>
    /// True while the button is enabled; FixedUpdate tests it so EnableRetryButton, and its
    /// AddListener, runs once per disable.
    /// </summary>
    bool _canCheck;

    #endregion

    private float _preferedHeight = -1.0f;
    public Vector2 ContentSize
    {
        get
        {
            Rect bounds = (_popUp.transform as RectTransform).rect;
            // Popup width less 120, and height less 190 and the title height. For example, an
            // 800×1000 popup with a 100-high title gives 680×710.
            return new Vector2(bounds.width - 120, (_popUp.transform as RectTransform).rect.height - 190 - _title.GetComponent<RectTransform>().sizeDelta.y);
        }
    }

    public ServerMaintenancePopUp()
        : base()
    {
        _isReady = false;
        _canCheck = true;
    }

    void EnableRetryButton()
    {
        _timerText.text = string.Empty;

        _button.interactable = true;
        _canCheck = true;
        ButtonImage.sprite = EnabledButtonImage;
        _button.onClick.AddListener(ValidateAndClose);
    }

    void DesableRetryButton()
    {
        TimeSpan _tsTimeRemaining = _retryTime - DateTime.UtcNow;
        _timerText.text = string.Format(LocalizationManager.Instance.Localize("retry_after_time"), LocalizationManager.Instance.LocalizeTime(_tsTimeRemaining, true, false));

        _button.interactable = false;
        _canCheck = false;
        ButtonImage.sprite = DesabledButtonImage;
        _button.onClick.RemoveAllListeners();
    }

    public ServerMaintenancePopUp Configure(string title, string body, float preferredHeight = -1.0f, string optionalImage = null, float preferredImageHeight = -1.0f, bool imagePositionUp = false)
    {
        // A missing or empty stored value, or one already in the past, is replaced by now plus
        // five minutes; an unexpired one is reused.
        string retryST = PlayerPrefs.GetString("retryServerET", null);

        DateTime now = DateTime.UtcNow;

        if (string.IsNullOrEmpty(retryST))
        {
            _retryTime = now.AddMinutes(5);
            PlayerPrefs.SetString("retryServerET", _retryTime.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            // Written and read in the invariant culture, so a change of device language or region
            // reads it back the same.
            _retryTime = Convert.ToDateTime(retryST, CultureInfo.InvariantCulture);

            if (_retryTime < now)
            {
                _retryTime = now.AddMinutes(5);
                PlayerPrefs.SetString("retryServerET", _retryTime.ToString(CultureInfo.InvariantCulture));
            }
        }

        SetTitle(title);
        originalBody = LocalizationManager.Instance.Localize(body);
        // Only a positive height resizes the popup, and ChangePopUpHeight caps it at the canvas
        // height.
        if (preferredHeight > 0.0f)
        {
            ChangePopUpHeight(preferredHeight);
        }

        SetBody(body, optionalImage, preferredImageHeight, imagePositionUp);

        // Disabling also writes the first countdown text.
        DesableRetryButton();

        updateReadystate(true); // Display the popup when all is set up

        return this;
    }

    private void ChangePopUpHeight(float preferredHeight)
    {
        preferredHeight = Mathf.Min((UIComponentManager.Instance.Canvas.transform as RectTransform).rect.height, preferredHeight);

        (_popUp.transform as RectTransform).sizeDelta = new Vector2((_popUp.transform as RectTransform).sizeDelta.x, preferredHeight);
    }

    void SetTitle(string title)
    {
        _title.LocalizedText = title;
        // Title height follows its text, capped at 160.
        _title.GetComponent<RectTransform>().sizeDelta = new Vector2(_title.GetComponent<RectTransform>().sizeDelta.x, Mathf.Min(_title.preferredHeight, 160f));
    }

    void SetBody(string body, string image = null, float preferedImageHeight = -1.0f, bool imagePositionUp = false)
    {
        Vector2 contentSize = ContentSize;
        _bodyZone.sizeDelta = new Vector2(_bodyZone.sizeDelta.x, contentSize.y);
        _bodyZone.anchoredPosition = new Vector2(0, -10);

        _body.LocalizedText = body;

        // Without an image, the body height is the text height plus 100, clamped between 400 and
        // the content height, and the popup shrinks by the unused part. For example, with 710 of
        // content and 200 of text, the body is 400 high and the popup loses 310.
        if (image == null)
        {
            _body.GetComponent<RectTransform>().sizeDelta = new Vector2(_bodyZone.sizeDelta.x, Mathf.Clamp(_body.preferredHeight + 100, 400f, _bodyZone.sizeDelta.y));
            _bodyZone.sizeDelta = _body.GetComponent<RectTransform>().sizeDelta;
            RectTransform popupTransform = (_popUp.transform as RectTransform);
            popupTransform.sizeDelta = new Vector2(popupTransform.sizeDelta.x, popupTransform.sizeDelta.y - (contentSize.y - _bodyZone.sizeDelta.y));
        }
    }

    void FixedUpdate()
    {
        // After the deadline the button is enabled once; before it, the countdown text is
        // refreshed on every fixed step.
        if (!_canCheck && DateTime.UtcNow > _retryTime)
        {
            EnableRetryButton();
        }
        else if (DateTime.UtcNow < _retryTime)
        {
            TimeSpan _tsTimeRemaining = _retryTime - DateTime.UtcNow;
            _timerText.text = string.Format(LocalizationManager.Instance.Localize("retry_after_time"), LocalizationManager.Instance.LocalizeTime(_tsTimeRemaining, true, false));
        }
    }

    public void QuitAction()
    {
        // Reports a decline, then closes.
        OnPopUpDeclined();
        OnPopUpClosed();
    }

}

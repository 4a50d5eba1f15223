using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One page of the daily news (prefab PopUpPrefabs/NewsDisplay): title, picture, text, page
/// number and a call-to-action button that travels to the news' deep link.
/// </summary>
public class NewsDisplay : MonoBehaviour
{
    public event EventHandler OnCallToActionClicked;

    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField _body;
    [SerializeField]
    private ContentImage _image;
    [SerializeField]
    private Text _pagination;
    [SerializeField]
    private Button _callToActionButton;
    [SerializeField]
    private LocalizedTextField _callToActionText;

    private NewsModel _model;
    private Utils.CallbackHandler _onLoaded;

    public Button CallToActionButton
    {
        get { return _callToActionButton; }
    }

    /// <summary>
    /// The page number ("2/3"); empty hides it.
    /// </summary>
    public string Pagination
    {
        set
        {
            _pagination.text = value;
            _pagination.gameObject.SetActive(!string.IsNullOrEmpty(value));
        }
    }

    void Awake()
    {
        _callToActionButton.onClick.AddListener(CallToActionClicked);
    }

    /// <summary>
    /// Shows the news; onLoaded is called with this page once its picture is loaded (at once
    /// when it has none).
    /// </summary>
    public void SetModel(NewsModel model, Utils.CallbackHandler onLoaded)
    {
        _model = model;
        _onLoaded = onLoaded;

        _title.LocalizedText = model.title;
        _body.LocalizedText = model.body;
        _callToActionText.LocalizedText = string.IsNullOrEmpty(model.callToAction) ? "ok_button" : model.callToAction;

        if (string.IsNullOrEmpty(model.image))
        {
            _image.gameObject.SetActive(false);
            NotifyLoaded();
        }
        else
        {
            _image.gameObject.SetActive(true);
            _image.LoadImage(model.image, (texName, tex) => { NotifyLoaded(); });
        }
    }

    private void NotifyLoaded()
    {
        Utils.CallbackHandler callback = _onLoaded;
        _onLoaded = null;
        if (callback != null)
        {
            callback(this);
        }
    }

    /// <summary>
    /// Travels to the news' deep link (back home when it has none) and tells the pop-up.
    /// </summary>
    public void CallToActionClicked()
    {
        if (_model != null)
        {
            DeepLinkManager.Instance.TravelTo(string.IsNullOrEmpty(_model.deepLink) ? MenuManager.HomeMenuName : _model.deepLink, MenuManager.EMenuAnimation.OLDLEFTNEWUP);
        }
        if (OnCallToActionClicked != null)
        {
            OnCallToActionClicked(this, EventArgs.Empty);
        }
    }
}

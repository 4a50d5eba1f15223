using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// Shows a content image (a path of the downloaded content, e.g. "PvP/league_0.png") in the Image
/// of its object: the texture comes from ImageManager, becomes the sprite and fades in. While it
/// loads, the component is registered with LoadingManager, so screens wait for it. The texture is
/// released when another image replaces it and when the object is destroyed.
/// </summary>
[RequireComponent(typeof(Image))]
public class ContentImage : MonoBehaviour
{
    /// <summary>
    /// Raised once the loaded image has finished fading in.
    /// </summary>
    public event Action OnImageFinishedFading;

    /// <summary>
    /// When set, the object (and its Image) is switched on once the image is loaded.
    /// </summary>
    public bool ActivateOnLoaded = false;

    /// <summary>
    /// Fade-in duration of a loaded image, in seconds.
    /// </summary>
    public float FadeDuration = 0.3f;

    private Image _image;
    private string _imagePath;
    private string _pendingPath;
    private Texture2D _texture;
    private bool _loading;
    private bool _imageLoadedAndFaded;
    private Tween _fadeTween;

    public Image image
    {
        get
        {
            if (_image == null)
            {
                _image = GetComponent<Image>();
            }
            return _image;
        }
    }

    /// <summary>
    /// True once the last requested image is shown and faded in.
    /// </summary>
    public bool ImageLoadedAndFaded
    {
        get { return _imageLoadedAndFaded; }
    }

    /// <summary>
    /// Shows the image at this path. The load starts now if the object is active, else when it
    /// gets enabled; setting the path already shown does nothing.
    /// </summary>
    public string ImagePath
    {
        get { return _pendingPath ?? _imagePath; }
        set
        {
            if (value == _imagePath && (_loading || _texture != null))
            {
                _pendingPath = null;
                return;
            }

            if (isActiveAndEnabled)
            {
                _pendingPath = null;
                LoadImage(value);
            }
            else
            {
                _pendingPath = value;
            }
        }
    }

    void OnEnable()
    {
        if (_pendingPath != null)
        {
            string path = _pendingPath;
            _pendingPath = null;
            LoadImage(path);
        }
    }

    /// <summary>
    /// Loads the image at once, even on an inactive object. The handler gets the texture as soon
    /// as it is loaded. With display false the texture is only fetched (and kept) for the
    /// handler, and the Image is left as it is.
    /// </summary>
    public void LoadImage(string path, ImageManager.ImageLoadFinishedHandler onLoaded = null, bool display = true)
    {
        _pendingPath = null;
        _imagePath = path;
        _imageLoadedAndFaded = false;

        if (string.IsNullOrEmpty(path))
        {
            // No image: a load still running is no longer waited for.
            if (_loading)
            {
                _loading = false;
                LoadingManager.Instance.ReportObjectLoaded(this);
            }
            return;
        }

        if (!_loading)
        {
            _loading = true;
            LoadingManager.Instance.RegisterObjectToLoad(this);
        }

        ImageManager.Instance.GetTexture(path, (texName, tex) => { OnTextureLoaded(path, texName, tex, onLoaded, display); });
    }

    private void OnTextureLoaded(string path, string texName, Texture2D tex, ImageManager.ImageLoadFinishedHandler onLoaded, bool display)
    {
        // A texture that arrives after the object is gone, or after another image was asked
        // for, is handed back at once.
        if (_destroyed || path != _imagePath)
        {
            ImageManager.Instance.ReleaseTexture(tex);
            return;
        }

        // Each GetTexture call holds one reference: the one held for the previous image (or for an
        // earlier request of the same image) is handed back.
        ImageManager.Instance.ReleaseTexture(_texture);
        _texture = tex;

        if (onLoaded != null)
        {
            onLoaded(texName, tex);
        }

        if (display && tex != null)
        {
            image.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));

            if (ActivateOnLoaded)
            {
                enabled = true;
                image.enabled = true;
                gameObject.SetActive(true);
            }

            FadeIn();
        }
        else
        {
            _imageLoadedAndFaded = true;
        }

        _loading = false;
        LoadingManager.Instance.ReportObjectLoaded(this);

        if (_imageLoadedAndFaded && OnImageFinishedFading != null)
        {
            OnImageFinishedFading();
        }
    }

    /// <summary>
    /// Fades the alpha from 0 to 1 and keeps the colour the Image has meanwhile.
    /// </summary>
    private void FadeIn()
    {
        if (_fadeTween != null)
        {
            _fadeTween.Kill();
        }

        SetAlpha(0f);
        _fadeTween = DOTween.To(() => image.color.a, SetAlpha, 1f, FadeDuration).OnComplete(OnFadeComplete);
    }

    private void SetAlpha(float alpha)
    {
        Color c = image.color;
        image.color = new Color(c.r, c.g, c.b, alpha);
    }

    private void OnFadeComplete()
    {
        _fadeTween = null;
        _imageLoadedAndFaded = true;
        if (OnImageFinishedFading != null)
        {
            OnImageFinishedFading();
        }
    }

    private bool _destroyed;

    void OnDestroy()
    {
        _destroyed = true;
        if (_fadeTween != null)
        {
            _fadeTween.Kill();
            _fadeTween = null;
        }
        if (_loading)
        {
            _loading = false;
            LoadingManager.Instance.ReportObjectLoaded(this);
        }
        ImageManager.Instance.ReleaseTexture(_texture);
        _texture = null;
    }
}

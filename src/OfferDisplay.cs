using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a valuable (a reward, a price, an offer's content): its picture in Image and its caption
/// ("3 Gold") in Label. The picture comes from ImageManager; while it loads, the component is
/// registered with LoadingManager. The texture is released when replaced and on destroy.
/// </summary>
public class OfferDisplay : MonoBehaviour
{
    [SerializeField]
    private Text _label;
    [SerializeField]
    private Image _image;

    private string _imagePath;
    private Texture2D _texture;
    private List<Texture2D> _preloaded = new List<Texture2D>();
    private int _pendingLoads;
    private bool _destroyed;

    public Text Label
    {
        get
        {
            if (_label == null)
            {
                _label = Utils.FindComponent<Text>(gameObject, "Label");
            }
            return _label;
        }
    }

    public Image Image
    {
        get
        {
            if (_image == null)
            {
                _image = Utils.FindComponent<Image>(gameObject, "Image");
            }
            return _image;
        }
    }

    /// <summary>
    /// The picture of a valuable: a monster's art, or the item's texture.
    /// </summary>
    public static string ImagePathOf(Valuable valuable)
    {
        if (valuable.ItemType == ValuableType.Monster && valuable.MonsterValuable != null)
        {
            return Utils.MonterTextureFromId(valuable.MonsterValuable.MonsterId);
        }
        return valuable.ImageTexturePath;
    }

    /// <summary>
    /// Shows the valuable's picture and caption. With imageOnly the label is hidden (for callers
    /// that write the amount themselves). The handler gets the texture once it is loaded.
    /// </summary>
    public void InitWithValuable(Valuable valuable, ImageManager.ImageLoadFinishedHandler onLoaded = null, bool imageOnly = false)
    {
        SetLabel(valuable.CaptionWithAmount, !imageOnly);
        LoadTexture(ImagePathOf(valuable), onLoaded, true);
    }

    /// <summary>
    /// Shows a picture and a caption (already localized, or a key).
    /// </summary>
    public void Init(string label, string imagePath, bool imageOnly = false, ImageManager.ImageLoadFinishedHandler onLoaded = null)
    {
        SetLabel(string.IsNullOrEmpty(label) ? string.Empty : LocalizationManager.Instance.Localize(label), !imageOnly && !string.IsNullOrEmpty(label));
        LoadTexture(imagePath, onLoaded, true);
    }

    private void SetLabel(string text, bool visible)
    {
        if (Label != null)
        {
            Label.text = text;
            Label.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Loads the valuable's picture without showing it (the caller keeps the texture, e.g. to
    /// swap sprites later with SetValAndSprite).
    /// </summary>
    public void PreloadSprite(Valuable valuable, ImageManager.ImageLoadFinishedHandler onLoaded)
    {
        LoadTexture(ImagePathOf(valuable), onLoaded, false);
    }

    /// <summary>
    /// Shows the valuable's caption with a sprite already loaded.
    /// </summary>
    public void SetValAndSprite(Valuable valuable, Sprite sprite)
    {
        SetLabel(valuable.CaptionWithAmount, true);
        if (Image != null)
        {
            Image.sprite = sprite;
            Image.color = Color.white;
        }
    }

    private void LoadTexture(string path, ImageManager.ImageLoadFinishedHandler onLoaded, bool display)
    {
        if (display)
        {
            _imagePath = path;
        }

        if (string.IsNullOrEmpty(path))
        {
            if (display && Image != null)
            {
                Image.sprite = null;
            }
            return;
        }

        if (_pendingLoads++ == 0)
        {
            LoadingManager.Instance.RegisterObjectToLoad(this);
        }

        ImageManager.Instance.GetTexture(path, (texName, tex) => { OnTextureLoaded(path, texName, tex, onLoaded, display); });
    }

    private void OnTextureLoaded(string path, string texName, Texture2D tex, ImageManager.ImageLoadFinishedHandler onLoaded, bool display)
    {
        if (_destroyed)
        {
            ImageManager.Instance.ReleaseTexture(tex);
            return;
        }

        // A picture asked for before the one shown now is only handed to its caller.
        if (display && path == _imagePath)
        {
            ImageManager.Instance.ReleaseTexture(_texture);
            _texture = tex;
            if (Image != null && tex != null)
            {
                Image.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                Image.color = Color.white;
            }
        }
        else if (display)
        {
            ImageManager.Instance.ReleaseTexture(tex);
        }
        else
        {
            // A preloaded picture is kept until the display goes.
            _preloaded.Add(tex);
        }

        if (onLoaded != null)
        {
            onLoaded(texName, tex);
        }

        if (--_pendingLoads == 0)
        {
            LoadingManager.Instance.ReportObjectLoaded(this);
        }
    }

    void OnDestroy()
    {
        _destroyed = true;
        if (_pendingLoads > 0)
        {
            _pendingLoads = 0;
            LoadingManager.Instance.ReportObjectLoaded(this);
        }
        ImageManager.Instance.ReleaseTexture(_texture);
        _texture = null;
        foreach (Texture2D tex in _preloaded)
        {
            ImageManager.Instance.ReleaseTexture(tex);
        }
        _preloaded.Clear();
    }
}

using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// The loading animation: a looping sequence of sprites in its Image. It plays on its own, or,
/// in ManualMode, one frame per UpdateFrame call (for long work that holds the frame loop, such
/// as installing content).
/// </summary>
[RequireComponent(typeof(Image))]
public class LoadingAnimScript : MonoBehaviour
{
    public Sprite[] Frames;
    /// <summary>
    /// Seconds per frame when playing on its own.
    /// </summary>
    public float FrameDuration = 0.1f;

    /// <summary>
    /// When set, frames advance only through UpdateFrame.
    /// </summary>
    public bool ManualMode = false;

    private Image _image;
    private int _frame = 0;
    private float _frameTime = 0f;
    private Tween _fadeTween;

    private Image Image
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
    /// Shows the animation, fading it in over fadeDuration seconds.
    /// </summary>
    public void Activate(float fadeDuration = 0.2f)
    {
        KillFade();
        gameObject.SetActive(true);
        SetAlpha(0f);
        _fadeTween = DOTween.To(() => Image.color.a, SetAlpha, 1f, fadeDuration);
    }

    /// <summary>
    /// Fades the animation out over fadeDuration seconds, then switches it off (at once for 0).
    /// </summary>
    public void DeActivate(float fadeDuration = 0.2f)
    {
        KillFade();
        if (fadeDuration <= 0f || !gameObject.activeInHierarchy)
        {
            SetAlpha(0f);
            gameObject.SetActive(false);
            return;
        }
        _fadeTween = DOTween.To(() => Image.color.a, SetAlpha, 0f, fadeDuration).OnComplete(() =>
        {
            _fadeTween = null;
            gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// Shows the next frame.
    /// </summary>
    public void UpdateFrame()
    {
        if (Frames == null || Frames.Length == 0)
        {
            return;
        }
        _frame = (_frame + 1) % Frames.Length;
        Image.sprite = Frames[_frame];
    }

    void Update()
    {
        if (ManualMode)
        {
            return;
        }

        _frameTime += Time.unscaledDeltaTime;
        if (_frameTime >= FrameDuration)
        {
            _frameTime = 0f;
            UpdateFrame();
        }
    }

    private void KillFade()
    {
        if (_fadeTween != null)
        {
            _fadeTween.Kill();
            _fadeTween = null;
        }
    }

    private void SetAlpha(float alpha)
    {
        Color c = Image.color;
        Image.color = new Color(c.r, c.g, c.b, alpha);
    }

    void OnDestroy()
    {
        KillFade();
    }
}

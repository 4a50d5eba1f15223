using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// A full-screen colour overlay (the black transitions, the white flashes): it blends its Image
/// from one colour to another over a duration, then calls back. A fade that ends transparent
/// switches the overlay off, unless asked to keep it. Alphas beyond 0..1 are allowed and clamped
/// when applied, so the visible end of the fade comes a little early.
/// </summary>
[RequireComponent(typeof(Image))]
public class FadingScript : MonoBehaviour
{
    private Image _image;

    private Color _from;
    private Color _to;
    private float _duration;
    private float _elapsed;
    private bool _ignoreTimescale;
    private bool _deactivateOnEnd;
    private bool _fading;
    private bool _fadingOut;
    private TweenCallback _fadeFinishedCallback;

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
    /// True while (and after) fading toward transparency.
    /// </summary>
    public bool FadingOut
    {
        get { return _fadingOut; }
    }

    /// <summary>
    /// Fades from the colour shown now.
    /// </summary>
    public void FadeTo(Color color, float duration, bool ignoreTimescale, TweenCallback fadeFinishedCallback = null)
    {
        FadeFromTo(Image.color, color, duration, fadeFinishedCallback, ignoreTimescale);
    }

    /// <summary>
    /// Shows the overlay at from and blends it to to. With ignoreTimescale the fade runs on real
    /// time (it goes on while the game is paused or slowed down).
    /// </summary>
    public void FadeFromTo(Color from, Color to, float duration, TweenCallback fadeFinishedCallback = null, bool ignoreTimescale = false, bool deactivateOnEnd = true)
    {
        _from = from;
        _to = to;
        _duration = duration;
        _elapsed = 0f;
        _ignoreTimescale = ignoreTimescale;
        _deactivateOnEnd = deactivateOnEnd;
        _fadeFinishedCallback = fadeFinishedCallback;
        _fadingOut = to.a <= 0f;
        _fading = true;

        gameObject.SetActive(true);
        Apply(from);

        if (duration <= 0f)
        {
            Finish();
        }
    }

    /// <summary>
    /// Shows the overlay at this colour at once, stopping any fade.
    /// </summary>
    public void SetColor(Color color)
    {
        _fading = false;
        _fadeFinishedCallback = null;
        _fadingOut = color.a <= 0f;
        gameObject.SetActive(true);
        Apply(color);
    }

    /// <summary>
    /// Stops any fade without its callback and hides the overlay.
    /// </summary>
    public void StopAndReset()
    {
        _fading = false;
        _fadeFinishedCallback = null;
        _fadingOut = true;
        Apply(new Color(Image.color.r, Image.color.g, Image.color.b, 0f));
        gameObject.SetActive(false);
    }

    void Update()
    {
        if (!_fading)
        {
            return;
        }

        _elapsed += _ignoreTimescale ? Time.unscaledDeltaTime : Time.deltaTime;
        if (_elapsed >= _duration)
        {
            Finish();
        }
        else
        {
            Apply(Color.Lerp(_from, _to, _elapsed / _duration));
        }
    }

    private void Finish()
    {
        _fading = false;
        Apply(_to);

        if (_to.a <= 0f && _deactivateOnEnd)
        {
            gameObject.SetActive(false);
        }

        TweenCallback callback = _fadeFinishedCallback;
        _fadeFinishedCallback = null;
        if (callback != null)
        {
            callback();
        }
    }

    private void Apply(Color color)
    {
        Image.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(color.a));
    }
}

using UnityEngine;

/// <summary>
/// The base of every pop-up. PopUpManager stacks it, waits until it is ready, animates it in and
/// destroys it when it raises PopUpClosed. A pop-up that needs content before it shows sets
/// _isReady to false in its constructor and reports through updateReadystate(true).
/// </summary>
public abstract class PopUpGeneric : MonoBehaviour
{
    public delegate void CallbackHandler(object sender);

    public event CallbackHandler PopUpClosed;
    public event CallbackHandler PopUpValidated;
    public event CallbackHandler PopUpDeclined;

    /// <summary>
    /// Set by CloseWithNoValidation (the back key) and called once when the pop-up closes, which
    /// hands the back key back to its caller.
    /// </summary>
    protected CallbackInvoker.EventCallback _backButtonCallBack = null;

    /// <summary>
    /// Ready by default, so a pop-up with nothing to wait for is shown as soon as it is pushed.
    /// </summary>
    protected bool _isReady = true;

    protected bool _destroyed = false;

    /// <summary>
    /// With false, ValidateAndClose only reports the validation and the pop-up stays open.
    /// </summary>
    public bool ValidateButtonCloses = true;

    /// <summary>
    /// A sound of Sound/SoundFX played when the pop-up opens; none when empty.
    /// </summary>
    public string OpeningSound = null;

    /// <summary>
    /// A pop-up may mark itself not ready again (before it is shown) and report through
    /// updateReadystate.
    /// </summary>
    public bool IsReady
    {
        get { return _isReady; }
        protected set { _isReady = value; }
    }

    /// <summary>
    /// PopUpManager is told only on the change from not ready to ready; repeated calls with true
    /// report once, and passing false rearms the report.
    /// </summary>
    protected virtual void updateReadystate(bool ready = true)
    {
        if (_isReady == false && ready)
        {
            _isReady = ready;
            PopUpManager.Instance.OnIsReady(this);
        }
        _isReady = ready;
    }

    /// <summary>
    /// Darkens the screen behind the pop-up.
    /// </summary>
    public virtual bool NeedBackgroundFade
    {
        get { return true; }
    }

    /// <summary>
    /// Shrinks and hides the pop-up below this one while this one is on top.
    /// </summary>
    public virtual bool NeedScalePreviousPopUps
    {
        get { return true; }
    }

    /// <summary>
    /// Slides in the owned gems bar while this pop-up is on top.
    /// </summary>
    public virtual bool NeedCurrencyDisplayed
    {
        get { return false; }
    }

    /// <summary>
    /// Called by PopUpManager when the opening animation starts.
    /// </summary>
    public virtual void OnPopUpOpened()
    {
        if (!string.IsNullOrEmpty(OpeningSound))
        {
            SoundManager.instance.PlaySound("Sound/SoundFX/" + OpeningSound);
        }
    }

    /// <summary>
    /// Called by PopUpManager when the opening animation ends.
    /// </summary>
    public virtual void OnPopUpAnimationEnded()
    {
    }

    public void OnPopUpValidated()
    {
        if (PopUpValidated != null)
        {
            PopUpValidated(this);
        }
    }

    public void OnPopUpDeclined()
    {
        if (PopUpDeclined != null)
        {
            PopUpDeclined(this);
        }
    }

    /// <summary>
    /// Raises PopUpClosed (PopUpManager then destroys the pop-up), then gives the back key back
    /// once if the close came from it.
    /// </summary>
    public void OnPopUpClosed()
    {
        if (PopUpClosed != null)
        {
            PopUpClosed(this);
        }

        if (_backButtonCallBack != null)
        {
            CallbackInvoker.EventCallback callBack = _backButtonCallBack;
            _backButtonCallBack = null;
            callBack(null);
        }
    }

    /// <summary>
    /// Validates, then closes unless ValidateButtonCloses is false.
    /// </summary>
    public void ValidateAndClose()
    {
        OnPopUpValidated();
        if (ValidateButtonCloses)
        {
            OnPopUpClosed();
        }
    }

    /// <summary>
    /// The back key: declines and closes. The callback runs once the pop-up has closed.
    /// </summary>
    public virtual void CloseWithNoValidation(CallbackInvoker.EventCallback callBack = null)
    {
        _backButtonCallBack = callBack;
        OnPopUpDeclined();
        OnPopUpClosed();
    }

    void OnDestroy()
    {
        _destroyed = true;
    }
}

/*
 * Drives a list panel through loading, entering and exiting the screen with DOTween local-move
 * tweens, tracked by a small state machine. Load waits on LoadingManager and then raises OnLoaded.
 * Enter and exit calls made while loading are queued on that event instead of acting at once.
 * Entering moves the panel to its local origin, and exiting slides it sideways or finishes at
 * once. OnLoaded, OnScreenEntered and OnScreenExited are one-shot: each is cleared right after it
 * fires. Update reports changes to the panel's local y.
 */
using UnityEngine;
using DG.Tweening;

public class VerticalListScript : MonoBehaviour
{
	/// <summary>
	/// Running move tween, or null when no move is in progress; an interrupted enter or exit
	/// retargets it rather than starting a second tween.
	/// </summary>
	private Tweener _moveTween;

    public delegate void VerticalListAction();
    public event VerticalListAction OnLoaded;
    public event VerticalListAction OnScreenEntered;
    public event VerticalListAction OnScreenExited;

    public delegate void VerticalListUpdate(float yPos);
    public event VerticalListUpdate PositionUpdated;

    public enum AnimationState
    {
        StandBy,
        Loading,
        Entering,
        Ready,
        Exiting
    }

    private AnimationState _state;
    public AnimationState State { get { return _state; } }
    public float AnimDuration { get; set; }

    /// <summary>
    /// ExitScreenDelegate reads this and resets it to None before exiting, so a stored animation is
    /// used at most once.
    /// </summary>
    private MenuListScript.ChangeListAnim _nextAnim = MenuListScript.ChangeListAnim.None;

    /// <summary>
    /// Starts at 0 from Awake, so the first Update raises PositionUpdated only if the panel's y is
    /// not 0.
    /// </summary>
    private float _lastYPos;
    private bool _isLoaded;
    public bool IsLoaded { get { return _isLoaded; } }

    #region State control

    void Awake()
    {
        _lastYPos = 0f;
        _state = AnimationState.StandBy;
    }

    private void ChangeState(AnimationState newState)
    {
        if (newState == _state) return;
        _state = newState;
    }

    public void SetAsReady()
    {
        // Marks the list as on screen without animating; a later EnterScreen then returns early.
        if (_state != AnimationState.StandBy) return;
        ChangeState(AnimationState.Ready);
    }

    public void Load()
    {
        // The first Load waits for loading to finish. Later loads from StandBy complete at once.
        // Load from any other state does nothing.
        if (_state == AnimationState.StandBy && !_isLoaded)
        {
            ChangeState(AnimationState.Loading);
            LoadingManager.Instance.WaitEverythingLoaded(CompleteLoading);
        }
        else if (_state == AnimationState.StandBy)
        {
            CompleteLoading();
        }
    }

    private void CompleteLoading()
    {
        _isLoaded = true;
        // State goes back to StandBy before the handlers run, so a queued EnterScreen can go on to
        // animate.
        ChangeState(AnimationState.StandBy);
        if (OnLoaded != null) OnLoaded();
        OnLoaded = null;
    }

    public void EnterScreen()
    {
        if (_state == AnimationState.Ready || _state == AnimationState.Entering) return;

        if (_state == AnimationState.Loading)
        {
            // Retried once loading completes, because OnLoaded fires and is then cleared.
            OnLoaded += EnterScreen;
            return;
        }

        Vector3 posInScreen = Vector3.zero;

        bool wasExiting = _state == AnimationState.Exiting;
        ChangeState(AnimationState.Entering);

        // Reverses an exit in progress: the running tween is retargeted to the origin, and the
        // exit listeners are dropped so they never fire.
        if (wasExiting && _moveTween != null)
        {
            OnScreenExited = null;
            _moveTween.ChangeEndValue(posInScreen, true).SetEase(Ease.OutCubic).OnComplete(CompleteEntering);
        }
        else
        {
            _moveTween = transform.DOLocalMove(posInScreen, AnimDuration).SetEase(Ease.InOutCubic).OnComplete(CompleteEntering);
        }
    }

	private void CompleteEntering()
	{
        ChangeState(AnimationState.Ready);
		_moveTween = null;

        if (OnScreenEntered != null) OnScreenEntered();
        OnScreenEntered = null;
	}

    public void LoadAndEnterScreen()
    {
        // From StandBy, loads first and enters through OnLoaded; otherwise EnterScreen handles the
        // state itself.
        if (_state == AnimationState.StandBy)
        {
            OnLoaded += EnterScreen;
            Load();
        }
        else
        {
            EnterScreen();
        }
    }

    void ExitScreenDelegate()
    {
        MenuListScript.ChangeListAnim anim = _nextAnim;
        _nextAnim = MenuListScript.ChangeListAnim.None;
        ExitScreen(anim);
    }

    public void ExitScreen(MenuListScript.ChangeListAnim anim = MenuListScript.ChangeListAnim.None)
    {
        if (_state == AnimationState.Exiting) return;

        if (_state == AnimationState.StandBy)
        {
            // Already off screen, so the exit completes at once and OnScreenExited listeners still
            // run.
            CompleteExiting();
            return;
        }

        if(_state == AnimationState.Loading)
        {
           // While loading, the pending enter is cancelled and the exit completes when loading
           // ends.
           OnLoaded -= EnterScreen;
		   OnLoaded += CompleteExiting;
           return;
        }

        Vector3 pos = transform.localPosition;
        switch(anim)
        {
            case MenuListScript.ChangeListAnim.None:
                break;
            case MenuListScript.ChangeListAnim.SwipeToLeft:
                // Only x changes. For example, a ReScaleFactor of 2 gives x = -480.
                pos.x = -960f / MenuManager.ReScaleFactor;
                break;
            case MenuListScript.ChangeListAnim.SwipeToRight:
                pos.x = 960f / MenuManager.ReScaleFactor;
                break;
        }

        bool wasEntering = _state == AnimationState.Entering;
        ChangeState(AnimationState.Exiting);

        if (wasEntering && _moveTween != null)
        {
            OnScreenEntered = null;
            _moveTween.ChangeEndValue(pos, true).SetEase(Ease.OutCubic).OnComplete(CompleteExiting);
        }
        else
        {
            if (anim != MenuListScript.ChangeListAnim.None)
            {
                _moveTween = transform.DOLocalMove(pos, AnimDuration).SetEase(Ease.InOutCubic).OnComplete(CompleteExiting);
            }
            else
            {
                // With no swipe the target position equals the current one, so the exit finishes
                // without a tween.
                CompleteExiting();
            }
        }
    }

	private void CompleteExiting()
	{
        ChangeState(AnimationState.StandBy);

		_moveTween = null;

        if (OnScreenExited != null) OnScreenExited();
        OnScreenExited = null;
	}

    public void Destroy()
    {
        if (_state == AnimationState.Loading)
        {
            // Other pending load handlers are discarded, and destruction is deferred until loading
            // completes.
            OnLoaded = null;
            OnLoaded += Destroy;
            return;
        }

        // Stops the tween before the object is destroyed.
        if (_moveTween != null) _moveTween.Kill();

        GameObject.Destroy(gameObject);
    }

	public void ExitScreenAndDestroy(MenuListScript.ChangeListAnim anim = MenuListScript.ChangeListAnim.None)
    {
        // Destroy runs when the exit completes, including the immediate completion from StandBy or
        // no animation.
        OnScreenExited += Destroy;
        ExitScreen(anim);
    }

    void Update()
    {
        // PositionUpdated fires only on frames where the local y actually changed, such as while a
        // tween moves the panel.
        if (_lastYPos != transform.localPosition.y)
        {
            _lastYPos = transform.localPosition.y;
            if (PositionUpdated != null) PositionUpdated(_lastYPos);
        }
    }

    #endregion
}

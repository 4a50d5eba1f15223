/*
 * Tweens a transform's local position and the point it looks at with DOTween. Every write through
 * CameraPos or CameraTarget calls LookAt again, so each tween step keeps the camera aimed at the
 * current target. Move kills any running tweens, snaps to the start values, then tweens position
 * and target together. Pan and TransitionTo are both built on Move.
 */
using UnityEngine;
using DG.Tweening;

public class ArenaCamera : MonoBehaviour {
  private Tween _targetTween;
  private Tween _posTween;
  public Vector3 _camTarget = Vector3.zero;
  public Vector3 CameraPos {
    get {
      return transform.localPosition;
    }
    set {
      transform.localPosition = value;
      UpdateTargetting();
    }
  }
  
  public Vector3 CameraTarget {
    get {
      return _camTarget;
    }
    set {
      _camTarget = value;
      UpdateTargetting();
    }
  }
  private void UpdateTargetting() {
    transform.LookAt(_camTarget,Vector3.up);
  }
  
  private void StopTweens() {
    if (_targetTween != null) {
      _targetTween.Kill();
      _targetTween = null;
    }
    if (_posTween != null) {
      _posTween.Kill();
      _posTween = null;
    }
  }
  public void Move(float duration, Vector3 tragetFrom, Vector3 targetTo, Vector3 posFrom, Vector3 posTo, Ease posEase= Ease.InOutQuad, Ease targetEase=Ease.InOutQuad) {
    StopTweens();
    CameraTarget = tragetFrom;
    CameraPos = posFrom;
    _posTween=DOTween.To(()=>CameraPos,val=>CameraPos=val,posTo,duration);
    _targetTween=DOTween.To(()=>CameraTarget, val=> CameraTarget=val, targetTo, duration);
  }
  /// <summary>
  /// Shifts both target and position by twice panDir, centred on the given points; target (0,0,0)
  /// with panDir (1,0,0) runs from (-1,0,0) to (1,0,0).
  /// </summary>
  internal void Pan(float duration, Vector3 target, Vector3 pos, Vector3 panDir, Ease ease = Ease.InOutQuad) {
    Move(duration,target-panDir,target+panDir,pos-panDir,pos+panDir,ease,ease);
  }
  
  /// <summary>
  /// Starts from the current target and position, so the camera continues without a jump.
  /// </summary>
  public void TransitionTo(float duration, Vector3 targetTo, Vector3 posTo, Ease posEase = Ease.InOutQuad, Ease targetEase = Ease.InOutQuad) {
    StopTweens();
    Move(duration,CameraTarget,targetTo,CameraPos,posTo,posEase,targetEase);
  }
}

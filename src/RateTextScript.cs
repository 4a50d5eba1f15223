/*
 * Displays an integer, optionally as "value / Denominator". When a new value differs from the
 * previous one, it tints the text green or red and bounces the Better or Worse arrow. SetValue
 * compares against the stored value, and the arrow animation chains itself through tween callbacks
 * until it hides the arrow and resets the text to black.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class RateTextScript : MonoBehaviour {
  public int Denominator {
    get;
    set;
  }

  public string Text {
    set {
      _atkText.text = value;
      BestFitStaticFont.UpdateFontSize(_atkText);
    }
  }

  private Transform _arrowAnchor;
  private GameObject _goodImg;
  private GameObject _badImg;
  /// <summary>
  /// Starts at int.MinValue, so the first SetValue with showDelta counts as a rise for any other
  /// value.
  /// </summary>
  private int value = int.MinValue;
  private Text _atkText;

  void Awake() {
    ResolveGameObjects();
    this.Text = "0";
  }

  /// <summary>
  /// The _atkText null check makes the lookup run once, so Awake and SetValue can both call this
  /// and whichever comes first does the work.
  /// </summary>
  private void ResolveGameObjects() {
    if (this._atkText == null) {
      this._atkText = this.transform.FindChild("Text").GetComponent<Text>();
      Transform anchor = this.transform.FindChild("ArrowAnchor");
      this._arrowAnchor = anchor;
      if (_arrowAnchor != null) {
        if (_arrowAnchor.FindChild("Better")) {
          _goodImg = _arrowAnchor.FindChild("Better").gameObject;
          _goodImg.SetActive(false);
        }
        if (_arrowAnchor.FindChild("Worse")) {
          _badImg = _arrowAnchor.FindChild("Worse").gameObject;
          _badImg.SetActive(false);
        }
      }
    }
  }

  public void SetValue(int newVal, bool showDelta = true) {
    this.ResolveGameObjects();
    bool good = false;
    bool bad = false;
    string denomStr = string.Empty;
    // A denominator of zero or less shows the bare number.
    if (this.Denominator > 0) {
      denomStr = " / " + this.Denominator.ToString();
    }
    if (showDelta && newVal > this.value) {
      this.Text = newVal.ToString() + denomStr;
      this._atkText.color = new Color(0.0f, 0.5f, 0.0f);
      good = true;
    } else if (showDelta && newVal < this.value) {
      this.Text = newVal.ToString() + denomStr;
      this._atkText.color = new Color(1.0f, 0f, 0f);
      bad = true;
    } else {
      this.Text = newVal.ToString() + denomStr;
    }
    // arrow handling
    if (this._goodImg != null) {
      if (good == true) {      
        Utils.KillAllTweens(_goodImg.transform);
        if (_badImg != null) { Utils.KillAllTweens(_badImg.transform); _badImg.SetActive(false); }
        AnimateArrow(_goodImg.transform as RectTransform, Vector3.zero, 10.0f);
      }
    }
    if (this._badImg != null) {
      if (bad == true) {
        if (_goodImg != null) { Utils.KillAllTweens(_goodImg.transform); _goodImg.SetActive(false); }
        Utils.KillAllTweens(_badImg.transform);
        AnimateArrow(_badImg.transform as RectTransform, Vector3.zero, -10.0f);
      }
    }
    
    // The new value becomes the baseline even when showDelta is false, so the next comparison
    // starts from it.
    this.value = newVal;
  }

  /// <summary>
  /// moves the arrow up and down
  /// </summary>
  private void AnimateArrow(RectTransform trans, Vector2 oldPos, float offset, int remaining = 2) {    
    // Each step restarts from oldPos, so with remaining = 2 the arrow moves offset units twice,
    // 0.3 s each, snapping back in between, then hides.
    trans.localPosition = oldPos;
    if (remaining == 0) {
      trans.gameObject.SetActive(false);
      this._atkText.color = Color.black;
    } else {
      trans.gameObject.SetActive(true);
      trans.DOLocalMove(new Vector3(oldPos.x, oldPos.y + offset), 0.3f)
           .SetEase(Ease.InOutQuad)
           .OnComplete(() => AnimateArrowCallBack(trans, oldPos, offset, remaining - 1));
    }    
  }

  private void AnimateArrowCallBack(RectTransform rectT, Vector2 oldpos, float offSet, int remain) {
    AnimateArrow(rectT, oldpos, offSet, remain);
  }

  void ShowBad() {
    
  }
}

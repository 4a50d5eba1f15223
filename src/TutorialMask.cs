/*
 * Darkens the screen except for a rectangular hole over a target RectTransform, built from a
 * centre panel sized to the target and four side panels covering the rest, all sharing one colour
 * that DOTween fades. ShowTutoMask sizes the centre panel, places the hint text and lays out the
 * side panels. After an optional delay it adds a click hand or swipe widget, shows the hint and
 * fades in. HideMask removes the widgets, clears _maskEnabled and fades out, and the overlay is
 * deactivated when that fade completes. _maskEnabled is shared with both deferred callbacks, so a
 * later show or hide stops stale work.
 */
using System;
using DG.Tweening;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable 1591

public class TutorialMask : MonoBehaviour
{
	public int FakeParamForTween;

	[SerializeField]
	private RectTransform _topPanel;
	[SerializeField]
	private RectTransform _bottomPanel;
	[SerializeField]
	private RectTransform _leftPanel;
	[SerializeField]
	private RectTransform _rightPanel;
	[SerializeField]
	private RectTransform _maskedPanel;
	private Image _topPanelImg;
	private Image _bottomPanelImg;
	private Image _leftPanelImg;
	private Image _rightPanelImg;
	private Image _maskedPanelImg;
	[SerializeField]
	private Transform _clickTutoAnchor;
	/// <summary>
	/// Loaded in ResolveComponent; while it is null, the cached Image references are treated as not
	/// yet fetched.
	/// </summary>
	private GameObject _clickHandPrefab;
	[SerializeField]
	private Transform _swipeTutoAnchor;
	private GameObject _swipeTutoGO;
	[SerializeField]
	private LocalizedTextField _hintText;
	[SerializeField]
	private LocalizedTextField _floatingHintText;

	/// <summary>
	/// True from ShowTutoMask until HideMask; the delayed fade-in and the fade-out completion both
	/// read it.
	/// </summary>
	private bool _maskEnabled = false;
	private bool _showClick = false;
	private bool _showSwipe = false;

	public RectTransform MoveInDungeonMaskPanel;

	/// <summary>
	/// Kept so FadeAfterDelay can place the hand once any delay has passed.
	/// </summary>
	private Vector2 _clickRelativePos;

	public bool MaskEnabled
	{
		get { return _maskEnabled; }
	}

	/// <summary>
	/// Root canvas size, the frame that side-panel and hint-text layout measure against.
	/// </summary>
	Vector2 CanvasSize
	{
		get { return (UIComponentManager.Instance.Canvas.transform as RectTransform).sizeDelta; }
	}

	public enum HintTextPosition
	{
		Inside,
		Top,
		Bottom,
		Middle,
		Relative,
	}

	#region Start

	// Use this for initialization
	void Start()
	{
		ResolveComponent();
		EnableHintText(false);
	}

	/// <summary>
	/// Guarded by the prefab reference, so the lookups run once if the load succeeds; if
	/// Resources.Load yields null, the block reruns on every call.
	/// </summary>
	private void ResolveComponent()
	{
		if (_clickHandPrefab == null)
		{
			_maskedPanelImg = _maskedPanel.GetComponent<Image>();
			_bottomPanelImg = _bottomPanel.GetComponent<Image>();
			_rightPanelImg = _rightPanel.GetComponent<Image>();
			_leftPanelImg = _leftPanel.GetComponent<Image>();
			_topPanelImg = _topPanel.GetComponent<Image>();
			_clickHandPrefab = Resources.Load("Tutorial/ClickTuto") as GameObject;
		}
	}
	#endregion

	#region Hands

	/// <summary>
	/// Every hand or widget made by AddHand or AddTutoWidget, kept so DeleteAllHands can destroy
	/// them and GetClickHand can index them.
	/// </summary>
	List<GameObject> _clickTutoGO = new List<GameObject>();
	public void AddHand(Vector2 position, Vector3 scale = default(Vector3), Transform parent = null)
	{
		ResolveComponent();

		// default(Vector3) is zero, so a zero scale argument becomes one; an actual zero scale
		// cannot be requested.
		if (scale == default(Vector3)) scale = Vector3.one;
		_clickTutoAnchor.gameObject.SetActive(true);
		GameObject newTutoHand = GameObject.Instantiate(_clickHandPrefab) as GameObject;
		_clickTutoGO.Add(newTutoHand);
		if (parent == null)
		{
			newTutoHand.transform.SetParent(_clickTutoAnchor);
		}
		else
		{
			newTutoHand.transform.SetParent(parent);
		}
		// MoveHand resets localScale to one, so the requested scale must be applied after it.
		MoveHand(position, newTutoHand);
		newTutoHand.transform.localScale = scale;
	}

	public void AddTutoWidget(string prefab, Vector2 position, Vector3 scale = default(Vector3), Transform parent = null)
	{
		ResolveComponent();
		if (scale == default(Vector3)) scale = Vector3.one;
		_clickTutoAnchor.gameObject.SetActive(true);
		GameObject newTutoHand = Utils.InstantiatePrefab(prefab);
		_clickTutoGO.Add(newTutoHand);
		newTutoHand.transform.SetParent(parent ?? _clickTutoAnchor);
		MoveHand(position, newTutoHand);
		newTutoHand.transform.localScale = scale;
	}

	public void DeleteAllHands()
	{
		if (_clickTutoGO.Count > 0)
		{
			for (int i = 0; i < _clickTutoGO.Count; i++)
			{
				Object.Destroy(_clickTutoGO[i]);
			}
			_clickTutoGO.Clear();
		}
		_clickTutoAnchor.gameObject.SetActive(false);
	}

	/// <summary>
	/// Re-centres the anchor's anchors and anchored position first; with no target the anchor
	/// itself moves, otherwise the hand moves relative to its parent and its rotation is chosen.
	/// </summary>
	public void MoveHand(Vector2 newPos, GameObject targetHand = null)
	{
		(_clickTutoAnchor as RectTransform).anchorMin = new Vector2(0.5f, 0.5f); 
		(_clickTutoAnchor as RectTransform).anchorMax = new Vector2(0.5f, 0.5f);
		(_clickTutoAnchor as RectTransform).anchoredPosition = Vector2.zero;
		if (targetHand == null)
		{
			_clickTutoAnchor.localPosition = newPos;
		}
		else
		{
			targetHand.transform.localPosition = newPos;
			targetHand.transform.localScale = Vector3.one;
			float handHeight = (_clickHandPrefab.transform as RectTransform).sizeDelta.y * _clickTutoAnchor.localScale.y;
			// Hand stays upright when masked-panel y plus newPos.y minus hand height is positive,
			// else turns 115 degrees; e.g. 50 + 20 - 100 = -30 gives 115.
			targetHand.transform.localEulerAngles = new Vector3(0, 0, (_maskedPanel.localPosition.y + newPos.y - handHeight) > 0 ? 0 : 115);
		}
	}

	#endregion

	#region Swipe

	/// <summary>
	/// Any existing swipe widget is destroyed before a new one is made, so at most one exists.
	/// </summary>
	public void EnableSwipeTuto(bool state = true, bool directionRight = true)
	{
		_swipeTutoAnchor.gameObject.SetActive(state);
		if (state)
		{
			if (_swipeTutoGO != null) Object.Destroy(_swipeTutoGO);
			_swipeTutoGO = Utils.InstantiatePrefab("Tutorial/SwipeTuto", _swipeTutoAnchor, Vector3.zero);
		}
		else
		{
			if (_swipeTutoGO != null)
			{
				Object.Destroy(_swipeTutoGO);
				_swipeTutoGO = null;
			}
		}
	}

	#endregion

	#region Mask Display

	/// <summary>
	/// These three wrappers only fix the click and swipe flags and return this so calls can chain.
	/// </summary>
	public TutorialMask ShowTutoMaskWithClick(RectTransform maskTransform, string hintText = null, Vector2 clickRelPos = default(Vector2), HintTextPosition hintPos = HintTextPosition.Inside, float yHintRelativePos = 0f, float delay = 0f, float fadeDuration = 0.2f, float fadeAlpha = 0.6f)
	{
		ShowTutoMask(maskTransform, true, false, hintText, hintPos, yHintRelativePos, delay, fadeDuration, fadeAlpha, clickRelPos);
		return this;
	}

	public TutorialMask ShowTutoMaskWithSwipe(RectTransform maskTransform, string hintText = null, HintTextPosition hintPos = HintTextPosition.Inside, float yHintRelativePos = 0f, float delay = 0f, float fadeDuration = 0.2f, float fadeAlpha = 0.6f)
	{
		ShowTutoMask(maskTransform, false, true, hintText, hintPos, yHintRelativePos, delay, fadeDuration, fadeAlpha, default(Vector2));
		return this;
	}

	public TutorialMask ShowSimpleTutorialMask(RectTransform maskTransform, string hintText = null, HintTextPosition hintPos = HintTextPosition.Inside, float yHintRelativePos = 0f, float delay = 0f, float fadeDuration = 0.2f, float fadeAlpha = 0.6f)
	{
		ShowTutoMask(maskTransform, false, false, hintText, hintPos, yHintRelativePos, delay, fadeDuration, fadeAlpha, default(Vector2));
		return this;
	}


	public TutorialMask ShowTutoMask(RectTransform maskTransform, bool showClick = false, bool showSwipe = false, string hintText = null, HintTextPosition hintPos = HintTextPosition.Inside, float yHintRelativePos = 0f, float delay = 0f, float fadeDuration = 0.2f, float fadeAlpha = 0.6f, Vector2 clickRelPos = default(Vector2))
	{
		// Panels stay hidden while geometry changes; FadeFromTo reactivates them when the fade
		// starts.
		SetPanelsActive(false);
		gameObject.SetActive(true);

		_showClick = showClick;
		_clickRelativePos = clickRelPos;
		_showSwipe = showSwipe;
		_maskEnabled = true;

		// Clears widgets from an earlier display; new ones are added in FadeAfterDelay.
		DeleteAllHands();

		// mask resizing
		Vector2 pivot = maskTransform.pivot;
		// Centring the pivot makes a zero local position land on the target's centre; the original
		// pivot is restored below.
		maskTransform.pivot = new Vector2(0.5f, 0.5f);
		Transform parent = _maskedPanel.parent;
		// Parented without keeping world position so the panel's local transform is taken relative
		// to the target.
		_maskedPanel.SetParent(maskTransform, false);
		_maskedPanel.localPosition = Vector3.zero;
		_maskedPanel.localScale = Vector3.one;
		// Keeps only the diagonal of the target's local-to-world matrix, then multiplies by the
		// original parent's world-to-local, so m00 and m11 turn target width and height into
		// parent units.
		Matrix4x4 matL;
		matL = new Matrix4x4();
		matL.m00 = maskTransform.localToWorldMatrix.m00;
		matL.m11 = maskTransform.localToWorldMatrix.m11;
		matL.m22 = maskTransform.localToWorldMatrix.m22;
		matL.m33 = maskTransform.localToWorldMatrix.m33;
		matL *= parent.worldToLocalMatrix;

		// Example: width 200, target world scale 2, parent inverse scale 0.5 gives 200 × 1 + 10 =
		// 210.
		_maskedPanel.sizeDelta = new Vector2(10 + maskTransform.rect.width * matL.m00, 10 + maskTransform.rect.height * matL.m11);

		maskTransform.pivot = pivot;
		// Returned to its old parent keeping world position so it stays over the target.
		_maskedPanel.SetParent(parent, true);
		_maskedPanel.localScale = Vector3.one;
		// end of resizing

		SetHintText(hintText, hintPos, yHintRelativePos);
		// Moves the floating hint to the end of its sibling order so it renders above the other
		// siblings.
		_floatingHintText.transform.SetAsLastSibling();
		UpdateSidePanels();

		// Only an exact zero delay fades at once; any other value goes through a delayed call.
		if (delay == 0f)
			FadeAfterDelay(new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, fadeAlpha), fadeDuration);
		// A HideMask during the delay cancels the fade-in.
		else DOVirtual.DelayedCall(delay, () => { if (_maskEnabled) FadeAfterDelay(new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, fadeAlpha), fadeDuration); });
		return this;
	}

	/// <summary>
	/// Click takes precedence over swipe when both flags are set.
	/// </summary>
	private void FadeAfterDelay(Color start, Color end, float fadeDuration, bool fadeOut = false, float delay = 0f)
	{
		if (_showClick)
		{
			AddHand(_clickRelativePos);
		}
		else if (_showSwipe)
		{
			EnableSwipeTuto();
		}
		EnableHintText(true);
		FadeFromTo(start, end, fadeDuration, fadeOut);

	}

	/// <summary>
	/// Inside text wins; floating text shows only when inside text is empty, and neither shows if
	/// both are empty. False hides both.
	/// </summary>
	private void EnableHintText(bool p)
	{
		if (p)
		{
			if (!string.IsNullOrEmpty(_hintText.text))
			{
				_hintText.gameObject.SetActive(true);
			}
			else if(!string.IsNullOrEmpty(_floatingHintText.text))
			{
				_floatingHintText.gameObject.SetActive(true);
			}
		}
		else
		{
			_floatingHintText.gameObject.SetActive(false);
			_hintText.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Clears both fields, then fills only the one the position selects. X is 480 for every
	/// floating case; e.g. Top with canvas height 640, text height 80 and offset 0 gives y 560.
	/// </summary>
	private void SetHintText(string hintText, HintTextPosition position, float relativePos = 0)
	{
		EnableHintText(false);
		_floatingHintText.text = string.Empty;
		_hintText.text = string.Empty;
		switch (position)
		{
			case HintTextPosition.Inside:
				_hintText.LocalizedText = hintText;
				break;
			case HintTextPosition.Top:
				_floatingHintText.LocalizedText = hintText;
				_floatingHintText.rectTransform.anchoredPosition = new Vector2(480f, CanvasSize.y - _floatingHintText.rectTransform.rect.height + relativePos);
				break;
			case HintTextPosition.Bottom:
				_floatingHintText.LocalizedText = hintText;
				_floatingHintText.rectTransform.anchoredPosition = new Vector2(480f, _floatingHintText.rectTransform.rect.height / 2f + relativePos);
				break;
			case HintTextPosition.Middle:
				_floatingHintText.LocalizedText = hintText;
				_floatingHintText.rectTransform.anchoredPosition = new Vector2(480f, CanvasSize.y / 2f + relativePos);
				break;
			case HintTextPosition.Relative:
				_floatingHintText.LocalizedText = hintText;
				_floatingHintText.rectTransform.anchoredPosition = new Vector2(480f, _maskedPanel.anchoredPosition.y + relativePos);
				break;
		}
	}

	/// <summary>
	/// Early return keeps repeated calls from starting another fade. Clearing _maskEnabled before
	/// fading makes a pending delayed fade-in skip and lets completion deactivate.
	/// </summary>
	public void HideMask(float fadeDuration = 0.2f, float delay = 0f)
	{
		if (!_maskEnabled) return;
		DeleteAllHands();
		EnableSwipeTuto(false);
		_maskEnabled = false;
		FadeFromTo(PanelsColor, new Color(0f, 0f, 0f, 0f), fadeDuration, true, delay);
	}

	/// <summary>
	/// Fades the background from colorStart to another colorEnd.
	/// </summary>
	/// <param name="colorStart">Color start.</param>
	/// <param name="colorEnd">Color end.</param>
	/// <param name="duration">Duration.</param>
	/// <param name="FadeOut">If set to <c>true</c> fade out.</param>
	/// <param name="delay">Delay.</param>
	public void FadeFromTo(Color colorStart, Color colorEnd, float duration, bool FadeOut = false, float delay = 0f)
	{
		// Snaps to the start colour and activates the panels before the tween drives PanelsColor
		// toward the end colour.
		PanelsColor = colorStart;
		SetPanelsActive(true);
		var tmpTween = DOTween.To(() => PanelsColor, (Color val) => PanelsColor = val, colorEnd, duration)
			.SetEase(Ease.Linear)
			.SetDelay(delay);
		bool tmpFadeCtrl = FadeOut;
		tmpTween.OnComplete(() => FadeOutComplete(tmpTween, tmpFadeCtrl));
	}

	private void FadeOutComplete(Tween animation, bool doFadeOut)
	{
		animation.Complete();
		// Only a fade-out deactivates the overlay, and it does so after the tween completes,
		// unless the mask was shown again in the meantime.
		if (doFadeOut && !_maskEnabled)
		{
			gameObject.SetActive(false);
			SetPanelsActive(false);
		}
	}
	#endregion

	#region Geometry
	/// <summary>
	/// Updates the side panels.
	/// </summary>
	public void UpdateSidePanels()
	{
		// get the side size of the mask depending on the window size
		float x, y;
		x = _maskedPanel.localScale.x;
		y = _maskedPanel.localScale.y;
		// Left width is the masked panel's left edge, rect.xMin times scale plus local x; e.g. -50
		// + 400 = 350. Right width is canvas width minus the right edge: 960 - 450 = 510.
		_leftPanel.sizeDelta = new Vector2(_maskedPanel.rect.xMin * x + _maskedPanel.localPosition.x, CanvasSize.y + 2);
		_leftPanel.localPosition = new Vector2(0, -2);
		_rightPanel.sizeDelta = new Vector2((CanvasSize.x - (_maskedPanel.rect.xMax * x + _maskedPanel.localPosition.x)), CanvasSize.y + 2);
		_rightPanel.localPosition = new Vector2(960f, -2);
		// Top and bottom span the masked width and fill from its top edge to canvas top and from
		// its bottom edge down; side panels get 2 extra units.
		_topPanel.sizeDelta = new Vector2((_maskedPanel.sizeDelta.x) * x, CanvasSize.y - ((_maskedPanel.localPosition.y + _maskedPanel.rect.yMax * y)) + 2);
		_topPanel.localPosition = new Vector2(_maskedPanel.localPosition.x, CanvasSize.y + 2);
		_bottomPanel.sizeDelta = new Vector2((_maskedPanel.sizeDelta.x) * x, ((_maskedPanel.localPosition.y + _maskedPanel.rect.yMin * y)) + 2);
		_bottomPanel.localPosition = new Vector2(_maskedPanel.localPosition.x, -2);
	}
	#endregion

	#region Panels
	/// <summary>
	/// The getter reads the masked panel as the shared colour; the setter resolves components first
	/// because FadeFromTo may run before Start.
	/// </summary>
	public Color PanelsColor
	{
		get
		{
			return _maskedPanelImg.color;
		}
		set
		{
			ResolveComponent();
			_maskedPanelImg.color = value;
			_topPanelImg.color = value;
			_leftPanelImg.color = value;
			_rightPanelImg.color = value;
			_bottomPanelImg.color = value;
		}
	}

	public void SetPanelsActive(bool active)
	{
		_maskedPanel.gameObject.SetActive(active);
		_topPanel.gameObject.SetActive(active);
		_bottomPanel.gameObject.SetActive(active);
		_leftPanel.gameObject.SetActive(active);
		_rightPanel.gameObject.SetActive(active);
	}

	#endregion

	/// <summary>
	/// Index is capped at the last hand; with 2 hands, p = 5 returns index 1. Returns null when
	/// none exist.
	/// </summary>
	public GameObject GetClickHand(int p)
	{
		if (_clickTutoGO.Count > 0)
		{
			return _clickTutoGO[Mathf.Min(_clickTutoGO.Count - 1, p)];
		}
		return null;
	}

	/// <summary>
	/// Follows the masked panel, which stays active through a fade-out until its completion
	/// callback.
	/// </summary>
	public bool IsActive
	{
		get { return _maskedPanel.gameObject.activeSelf; }
	}
}

using UnityEngine;

/// <summary>
/// A gauge: its fill is scaled horizontally to Value (0 empty, 1 full). The fill is its own
/// transform unless another one is set; give it a left pivot so it empties toward the left.
/// </summary>
public class ProgressBar : MonoBehaviour
{
    [SerializeField]
    private RectTransform _fill;

    private float _value = 1f;
    private float _numDents = 0f;

    private RectTransform Fill
    {
        get
        {
            if (_fill == null)
            {
                _fill = transform as RectTransform;
            }
            return _fill;
        }
    }

    /// <summary>
    /// The filled part, clamped to 0..1; tweened by the callers with DOTween.To.
    /// </summary>
    public float Value
    {
        get { return _value; }
        set
        {
            _value = Mathf.Clamp01(value);
            Vector3 scale = Fill.localScale;
            Fill.localScale = new Vector3(_value, scale.y, scale.z);
        }
    }

    /// <summary>
    /// The number of graduations drawn along the gauge (0 for a plain gauge).
    /// </summary>
    public float NumDents
    {
        get { return _numDents; }
        set { _numDents = Mathf.Max(0f, value); }
    }
}

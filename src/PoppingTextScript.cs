using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A text popping over the maze or the arena (pooled prefab "PoppingText", its label in child
/// "Text"). It takes its colour, and blinks between it and white when asked, until the text goes
/// back to the pool.
/// </summary>
public class PoppingTextScript : PoolableMonoBehaviour
{
    /// <summary>
    /// Blinks per second.
    /// </summary>
    public float BlinkRate = 8f;

    private Text _label;
    private Color _color = Color.white;
    private bool _blink;
    private float _blinkTime;

    private Text Label
    {
        get
        {
            if (_label == null)
            {
                _label = Utils.FindComponent<Text>(gameObject, "Text");
            }
            return _label;
        }
    }

    public void SetColor(Color color, bool blink)
    {
        _color = color;
        _blink = blink;
        _blinkTime = 0f;
        if (Label != null)
        {
            Label.color = color;
        }
    }

    void Update()
    {
        if (!_blink || Label == null)
        {
            return;
        }
        _blinkTime += Time.deltaTime;
        bool lit = ((int)(_blinkTime * BlinkRate * 2f)) % 2 == 0;
        Label.color = lit ? _color : Color.white;
    }

    public override void BeginService()
    {
        _blink = false;
    }

    public override void EndService()
    {
        _blink = false;
    }
}

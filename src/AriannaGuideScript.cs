using UnityEngine;
using DG.Tweening;

/// <summary>
/// Arianna, the guide of the tutorial dungeon (prefab "AriannaGuide"). She glides to points of
/// the maze (x and y on the maze floor, 10 units a cell, z her height above it), can turn into a
/// translucent spirit, and teleports out at the end.
/// </summary>
public class AriannaGuideScript : MonoBehaviour
{
    /// <summary>
    /// Her opacity as a full spirit (SpiritFactor 1).
    /// </summary>
    public float SpiritAlpha = 0.35f;

    private float _spiritFactor = 0f;
    private Tween _moveTween;
    private Tween _spiritTween;

    /// <summary>
    /// 0 solid, 1 full spirit; tweened by the tutorial.
    /// </summary>
    public float SpiritFactor
    {
        get { return _spiritFactor; }
        set
        {
            _spiritFactor = Mathf.Clamp01(value);
            float alpha = Mathf.Lerp(1f, SpiritAlpha, _spiritFactor);
            foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>(true))
            {
                Color c = sr.color;
                sr.color = new Color(c.r, c.g, c.b, alpha);
            }
        }
    }

    /// <summary>
    /// Glides to (x, y) of the maze floor at height z in duration seconds, after delay; a zero
    /// duration puts her there at once. A later call does not stop an earlier one still waiting
    /// for its delay, so moves can be chained.
    /// </summary>
    public void Goto(float x, float y, float z, float duration, float delay = 0f)
    {
        Vector3 target = new Vector3(x, z, y);
        if (duration <= 0f && delay <= 0f)
        {
            if (_moveTween != null)
            {
                _moveTween.Kill();
                _moveTween = null;
            }
            transform.position = target;
            return;
        }
        _moveTween = transform.DOMove(target, duration).SetDelay(delay).SetEase(Ease.InOutQuad);
    }

    public void SetSpiritForm(bool spirit)
    {
        if (_spiritTween != null)
        {
            _spiritTween.Kill();
        }
        _spiritTween = DOTween.To(() => SpiritFactor, (float val) => { SpiritFactor = val; }, spirit ? 1f : 0f, 0.5f);
    }

    /// <summary>
    /// She spins away and vanishes.
    /// </summary>
    public void TeleportOut()
    {
        SoundManager.instance.PlaySound("Sound/SoundFX/pop_godess");
        transform.DOScale(Vector3.zero, 0.5f).SetEase(Ease.InBack).OnComplete(() => { gameObject.SetActive(false); });
    }

    void OnDestroy()
    {
        Utils.KillAllTweens(transform, false);
        if (_spiritTween != null)
        {
            _spiritTween.Kill();
        }
    }
}

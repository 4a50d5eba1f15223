/*
 * Plays a one-shot burst on two UI images: after an optional delay it raises OnExplode, shows both
 * images grey and scaled up, then fades them to black while the light shrinks and the halo grows.
 * Each image hides itself when its fade ends. Events are cleared after firing, so a subscription
 * runs once.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class ExplodingCardEffect : MonoBehaviour
{
    [SerializeField] private Image _halo;
    [SerializeField] private Image _light;

    public int invoker = 0;

    /// <summary>
    /// Fade times in seconds. Their order sets the controller flag passed to OpeningComplete.
    /// </summary>
    private float tLight = 0.9f;
    private float tRing = 0.95f;

    public event System.EventHandler OnExplode;
    public event System.EventHandler OnComplete;

    public void Explode(float delay = 0, System.EventHandler callback = null, System.EventHandler onCompleteCallBack = null)
    {
        if (callback != null)
        {
            this.OnExplode += callback;
        }
        if (onCompleteCallBack != null)
        {
            this.OnComplete += onCompleteCallBack;
        }


        // A zero-length tween on invoker works as a timer: it sets invoker to 0, then runs
        // DoExplode after delay seconds.
        DOTween.To(() => this.invoker, (val) => { this.invoker = val; }, 0, 0f).SetDelay(delay)
        .OnComplete(() => {
            DoExplode();
        });
    }

    private void DoExplode()
    {
        if (OnExplode != null)
        {
            OnExplode(this, null);
        }
        OnExplode = null;

        this._halo.gameObject.SetActive(true);
        _light.gameObject.SetActive(true);
        _light.rectTransform.localScale = new Vector3(5, 5, 1);
        _halo.rectTransform.localScale = new Vector3(2, 2, 1);
        _light.color = new Color(0.5f, 0.5f, 0.5f, 1);
        _halo.color = new Color(0.5f, 0.5f, 0.5f, 1);

        var tmpGo = this._light.gameObject;
        _light.DOColor(new Color(0f, 0f, 0f), tLight).OnComplete(() =>
        {
            // Since 0.9 is not above 0.95, both fades pass true. The light ends first at 0.9s and
            // raises OnComplete, which is cleared before the halo ends.
            OpeningComplete(tmpGo, !(tLight > tRing));
        });
        _light.rectTransform.DOScale(new Vector3(2f, 2f, 1), tLight);

        var tmpHaloGo = this._halo.gameObject;
        _halo.DOColor(new Color(0f, 0f, 0f), tRing).OnComplete(() =>
        {
            OpeningComplete(tmpHaloGo, !(tLight > tRing));
        });
        _halo.rectTransform.DOScale(new Vector3(6, 6, 1), tRing);
    }

    public void OpeningComplete(GameObject target, bool controller)
    {
        target.SetActive(false);

        if (controller && OnComplete != null)
        {
            OnComplete(this, null);
            OnComplete = null;
        }
    }
}

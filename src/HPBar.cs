/*
 * Moves a main and a sub progress bar toward a health value with DOTween. The sub bar follows
 * slower, after a delay, so lost health stays visible briefly.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class HPBar : MonoBehaviour
{    
    public ProgressBar Bar;
    public ProgressBar SubBar;

    public Sprite[] BarSprites;
    /// <summary>
    /// -1 marks no value yet, so a first call with any other value applies.
    /// </summary>
    private float _HP = -1f;

    // Update is called once per frame
    private void Update()
    {
    }

    public MonsterElement Element
    {
        set
        {
            // Indexed by the enum's integer value, so BarSprites needs one entry per element in
            // enum order.
            Bar.GetComponent<Image>().sprite = BarSprites[(int)value];
        }

    }

    public void SetHP(float value, bool anim = true)
    {
        if (_HP != value)
        {
            _HP = value;


            if (anim)
            {
                DOTween.To(() => Bar.Value, val => Bar.Value = val, _HP, 0.15f).SetEase(Ease.Linear).SetTarget(this);

                DOTween.To(() => SubBar.Value, val => SubBar.Value = val, _HP, 0.3f).SetEase(Ease.OutQuad).SetDelay(0.4f).SetTarget(this);
            }
            else
            {
                // Stops running tweens on this bar so they cannot overwrite the instant values.
                DOTween.Kill(this);
                Bar.Value = value;
                SubBar.Value = value;
            }


        }

    }

}

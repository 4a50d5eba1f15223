/*
 * Shows a reward with three spinning ray images, a localized title and caption, and a Valuable
 * rendered by the OfferDisplay on the same object. The popup stays not ready until Reward is set;
 * the setter lays out the label and image and then marks it ready. OkAction validates and then
 * closes.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class RewardPopup : PopUpGeneric
{
    private Image _ray1;
    private Image _ray2;
    private Image _ray3;
    public Text TitleText;
    public Text CaptionText;

    [SerializeField]
    private bool _autoLayout = true;

	public RewardPopup()
		: base()
    {
        // Not ready at construction; the Reward setter flips this once content is laid out.
        _isReady = false;
    }

    void Start()
    {
        _ray1 = Utils.FindComponent<Image>(gameObject, "Ray1");
        _ray2 = Utils.FindComponent<Image>(gameObject, "Ray2");
        _ray3 = Utils.FindComponent<Image>(gameObject, "Ray3");
    }

    void Update()
    {
        // Rays turn clockwise at 2.5, about 5.8 and about 8.3 degrees per second, so they drift
        // apart; this needs Start to have found all three children.
        _ray1.transform.localEulerAngles += new Vector3(0, 0, -UnityEngine.Time.deltaTime * 2.5f);
        _ray2.transform.localEulerAngles += new Vector3(0, 0, -UnityEngine.Time.deltaTime * 2.321f * 2.5f);
        _ray3.transform.localEulerAngles += new Vector3(0, 0, -UnityEngine.Time.deltaTime * 3.321f * 2.5f);
    }

    public string Title
    {
        set
        {
            TitleText.text = LocalizationManager.Instance.Localize(value);
        }
    }

    public string Caption
    {
        set
        {
            CaptionText.text = LocalizationManager.Instance.Localize(value);
        }
    }

    public void OkAction()
    {
        OnPopUpValidated();
        OnPopUpClosed();
    }

    public override void OnPopUpOpened()
    {
        base.OnPopUpOpened();
    }

    public Valuable Reward
    {
        set
        {
            OfferDisplay offerDisplay = this.gameObject.GetComponent<OfferDisplay>();
            offerDisplay.InitWithValuable(value);

            if (_autoLayout)
            {
                // The label height is capped at 245, and the image becomes a square of side 497
                // minus that height, raised by half its side plus 10. For example, a 100-high
                // label gives a 397-sided image at y 208.5.
                float yText = Mathf.Min(245.0f, offerDisplay.Label.preferredHeight);
                offerDisplay.Label.rectTransform.sizeDelta = new Vector2(offerDisplay.Label.rectTransform.sizeDelta.x, yText);
                float dim = 497 - yText;
                offerDisplay.Image.rectTransform.sizeDelta = new Vector2(dim, dim);
                offerDisplay.Image.rectTransform.anchoredPosition = new Vector2(0, dim / 2 + 10);
            }

            updateReadystate(true);
        }
    }
}

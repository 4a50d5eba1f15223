/*
 * Fills one pooled daily-challenge row from a DailyChallenge: localized title and body, a
 * counter/goal progress text, a check mark once completed, and the first reward item with its
 * amount. Rows are taken from the PoolManager by the static Instantiate and report deletion back
 * to the ChallengeMenuScript that created them.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class DailyChallengeMenuItemScript : PoolableMonoBehaviour
{
    [SerializeField]
    private LocalizedTextField _body;
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private Text _progression;
    [SerializeField]
    private GameObject _picto;
    [SerializeField]
    private Image _chekedSlot;
    [SerializeField]
    private LocalizedTextField _amount;
    public Sprite NotCheked;
    public Sprite ChekedSprite;
    public Color NotChekedColor;
    public Color ChekedColor;
    DailyChallenge _challenge;
    ChallengeMenuScript _menu;

    public static DailyChallengeMenuItemScript Instantiate(DailyChallenge dc, ChallengeMenuScript menu)
    {
        DailyChallengeMenuItemScript _itemScript = PoolManager.Instance.Instantiate("ScreenPrefabs/DailyChallengeMenuItem").GetComponent<DailyChallengeMenuItemScript>();
        _itemScript.SetChallenge(dc, menu);

        return _itemScript;
    }

    private void SetChallenge(DailyChallenge dc, ChallengeMenuScript menu)
    {
        _challenge = dc;
        _menu = menu;
        // The body is a localized format string with the goal in slot {0}, whereas the title field
        // is given the key itself.
        _body.LocalizedText = string.Format(LocalizationManager.Instance.Localize("daily_challenge_" + dc.Id + "_body"), (dc.Goal));
        _title.LocalizedText = "daily_challenge_" + dc.Id + "_title";

        _progression.text = string.Format("{0}/{1}",
            ProgressionManager.Instance.PlayerData.Challenges.GetDailyValueOfChallengeCounter(dc.Signal),
            dc.Goal
            );
        BestFitStaticFont.UpdateFontSize(_progression);

        // A completed challenge shows the check sprite and colour and hides the progress counter.
        if (ProgressionManager.Instance.PlayerData.Challenges.IsChallengeCompleted(dc.Id))
        {
            _chekedSlot.sprite = ChekedSprite;
            _chekedSlot.color = ChekedColor;
            _progression.gameObject.SetActive(false);

        }
        else
        {
            _chekedSlot.sprite = NotCheked;
            _chekedSlot.color = NotChekedColor;
            _progression.gameObject.SetActive(true);
        }

        // Cleared and hidden first, so a pooled row reused for a challenge without a reward shows
        // no old amount.
        _amount.text = string.Empty;
        _amount.gameObject.SetActive(false);
        if (dc.Reward != null)
        {
            OfferDisplay _od = gameObject.GetComponent<OfferDisplay>();
            _od.InitWithValuable(dc.Reward.Items[0]);

            // The amount is shown only for a single reward item whose amount is not 1.
            if (dc.Reward.Items.Count > 1 || dc.Reward.Items[0].Amount.Value == 1)
            {
                _amount.gameObject.SetActive(false);
            }
            else
            {
                _amount.gameObject.SetActive(true);
                float _tempAmount = dc.Reward.Items[0].Amount.Value;
                // From 10000 up, the amount is shortened to thousands with at most one decimal:
                // 12500 gives 12.5K and 10000 gives 10K.
                if (_tempAmount >= 10000f)
                {
                    _amount.text = (_tempAmount / 1000f).ToString("#.#") + "K";
                }
                else
                {
                    _amount.text = dc.Reward.Items[0].Amount.ToString();
                }

            }
            if (dc.Reward.Items[0].MonsterValuable == null)
            {
                // need to be bigger
                _picto.transform.localScale = new Vector3(1.2f, 1.2f, 1f);
                _picto.transform.localPosition = new Vector3(-7f, 1f, 0f);
            }
        }


    }

    /// <summary>
    /// Forwards a delete to the menu, which removes the challenge and destroys this row.
    /// </summary>
    void OnMessageDelete(object sender)
    {
        _menu.DeleteMessage(_challenge, this);
    }

    public override void BeginService()
    {
    }

    public override void EndService()
    {
    }
}

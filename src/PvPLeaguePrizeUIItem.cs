/*
 * Configures one league prize row. The icon and name come from the league index, the caption from
 * the league's gift, and a highlighted row gets an opaque white background.
 */
using UnityEngine;
using UnityEngine.UI;

public class PvPLeaguePrizeUIItem : MonoBehaviour {

    [SerializeField]
    private ContentImage _leagueIcon;

    [SerializeField]
    private Image _itemBg;

    [SerializeField]
    private Text _giftText;

    [SerializeField]
    private Text _leagueNameText;

    public void Configure(PvPLeague league, int index, bool doHighlight)
    {
        _leagueIcon.LoadImage("PvP/league_" + index + ".png");
        _giftText.text = league.LeagueGift.GiftContentCaption;
        _leagueNameText.text = LocalizationManager.Instance.Localize("league_" + index);

        if (doHighlight)
        {
            // Only the highlighted case writes a colour; otherwise the background keeps whatever
            // colour it already has.
            _itemBg.color = new Color(1f, 1f, 1f, 1f);
        }

		BestFitStaticFont.UpdateFontSize(_giftText);
		BestFitStaticFont.UpdateFontSize(_leagueNameText);	
	}

}

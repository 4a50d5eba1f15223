/*
 * Fills a ranking row with a player's score, rank and nickname, then recolours all four texts: the
 * player colour when highlighted, else a separate colour for ranks above 3.
 */
using UnityEngine;
using UnityEngine.UI;

public class RankedPlayerMenuItem : MonoBehaviour {


	[SerializeField]
	private Text _nickname;

	[SerializeField]
	private Text _rank;

	[SerializeField]
	private Text _score;

	[SerializeField]
	private Text _separator;

    public Color ColorPlayer;
    public Color ColorLowees;

	public void Configure(RankedPlayer player, bool highlight = false)
	{
		_score.text = player.Score + " " + LocalizationManager.Instance.Localize("pvp_points_short");
		_rank.text = player.Rank.ToString();
		_nickname.text = LocalizationManager.AutoCaps(player.Nickname);
        // Highlight takes priority over rank. An unhighlighted player ranked 1 to 3 keeps the
        // existing text colours, while rank 5 gets ColorLowees.
        if (highlight)
        {
            _score.color = ColorPlayer;
            _rank.color = ColorPlayer;
            _nickname.color = ColorPlayer;
            _separator.color = ColorPlayer;
        }
        else if(player.Rank > 3)
        {
            _score.color = ColorLowees;
            _rank.color = ColorLowees;
            _nickname.color = ColorLowees;
            _separator.color = ColorLowees;
        }
        // Runs after any colour change, refitting every text under the row together.
        BestFitStaticFont.UpdateFontSizes(gameObject);		
	}
}

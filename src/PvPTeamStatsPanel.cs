/*
 * Writes six attack and defence numbers for three rows, plus a force value, into the team stats
 * panel, then refits every font under it.
 */
using UnityEngine;

public class PvPTeamStatsPanel : MonoBehaviour {

    [SerializeField]
    LocalizedTextField _atkR1;

    [SerializeField]
    LocalizedTextField _defR1;

    [SerializeField]
    LocalizedTextField _atkR2;

    [SerializeField]
    LocalizedTextField _defR2;

    [SerializeField]
    LocalizedTextField _atkR3;

    [SerializeField]
    LocalizedTextField _defR3;

    [SerializeField]
    LocalizedTextField _force;

    public void UpdateStats(int[] newVals, float force)
    {
        // newVals must hold at least six entries, read in pairs as attack then defence for rows 1,
        // 2 and 3.
        _atkR1.text = newVals[0].ToString();
        _defR1.text = newVals[1].ToString();
        _atkR2.text = newVals[2].ToString();
        _defR2.text = newVals[3].ToString();
        _atkR3.text = newVals[4].ToString();
        _defR3.text = newVals[5].ToString();
        _force.text = force.ToString();
        BestFitStaticFont.UpdateFontSizes(gameObject);
    }
}

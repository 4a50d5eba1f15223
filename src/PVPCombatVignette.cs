/*
 * Fills a PvP combat vignette with a monster's stars, level and a coloured status line, then
 * refits the status and level fonts.
 */
using UnityEngine;
using UnityEngine.UI;

public class PVPCombatVignette : CombatVignette
{
    public GameObject[] Stars;
    public Text StatusText;
    public Text LevelText;

    public void SetAdvancedUI(PlayerMonster monster, string statusText, Color statusColor)
    {
        for(int i = 0; i < Stars.Length; i++)
        {
            // Star i shows only while i is below the monster's star count, so 2 stars over 5
            // objects shows indices 0 and 1.
            Stars[i].SetActive(i < monster.Stars);
        }

        LevelText.text = monster.Level.ToString();
        StatusText.text = statusText;
        StatusText.color = statusColor;

        BestFitStaticFont.UpdateFontSize(StatusText);
        BestFitStaticFont.UpdateFontSize(LevelText);
    }
}

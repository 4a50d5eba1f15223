/*
 * Fills an ally panel with a header showing the ally's nickname and localized rank, a monster card
 * for the ally's leader monster, and two lines describing that monster's normal and leader
 * abilities. SetAlly is the entry point: it makes sure the card exists, then writes the header,
 * the card and the ability texts in that order.
 */
using UnityEngine;
using UnityEngine.UI;

public class AllyDisplay : MonoBehaviour
{
    /// <summary>
    /// Not set in the inspector; ResolveGameObjects creates it on first use.
    /// </summary>
    private MenuMonsterCardScript _card;
    [SerializeField]
    private Text _name;
    [SerializeField]
    private LocalizedTextField _ability;
    [SerializeField]
    private LocalizedTextField _leaderAbility;
    [SerializeField]
    private GameObject _cardAnchor;

    public void SetAlly(Ally ally)
    {
        // Has to run before the card is used, because _card starts out null.
        ResolveGameObjects();
        PlayerMonster playerMonster = ally.leaderMonster;
        string str = string.Format(LocalizationManager.Instance.Localize("ally_rank"), ally.level);

        // The rank part is wrapped in a rich-text colour tag so it shows apart from the nickname.
        _name.text = string.Format("{0}<color=#6ba9e7> - {1}</color>", LocalizationManager.AutoCaps(ally.nickname), str);

        _card.SetMonster(playerMonster, false, false, MonsterFusability.Available, true);
        ConfigureSkillText(playerMonster);
    }

    private void ResolveGameObjects()
    {
        // Only the first call creates and reparents the card; later calls reuse it.
        if (_card == null)
        {
            _card = MenuMonsterCardScript.Instantiate(null);
            Utils.KeepSizeButChangeParent(_card.transform, _cardAnchor.transform, Vector3.zero);
        }
    }

    private void ConfigureSkillText(PlayerMonster pm)
    {
        var normalAbility = AbilityDefinitionsManager.Instance.GetAbility(pm.Definition.Ability);
        var leaderAbility = AbilityDefinitionsManager.Instance.GetAbility(pm.Definition.LeaderAbility);

        string skillText = string.Empty;

        // When the ability exists, the line shows its localized name and the current level out of
        // the definition's maxLevel, so level 3 of 5 reads "3 / 5". When it is missing, the line
        // shows a grey no-skill label.
        if (normalAbility != null)
        {
            int maxLevel = AbilityDefinitionsManager.Instance.GetAbility(pm.Definition.Ability).maxLevel;
            skillText = string.Format("<color=#6394a1>{0} : </color><color=#314c53>{1} {2} / {3}</color>", LocalizationManager.Instance.Localize("monstercard_skill"), LocalizationManager.Instance.Localize(pm.Definition.Ability), pm.AbilityLevel, maxLevel);
        }
        else
        {
            skillText = string.Format("<color=#6394a1>{0} : </color><color=#C0C0C0>{1}</color>", LocalizationManager.Instance.Localize("monstercard_skill"), LocalizationManager.Instance.Localize("monstercard_noskill"));
        }

        _ability.text = skillText;

        skillText = string.Empty;
        // A leader ability shows only its localized name, with no level.
        if (leaderAbility != null)
        {
            skillText = string.Format("<color=#6394a1>{0} : </color><color=#314c53>{1}</color>", LocalizationManager.Instance.Localize("monstercard_leader_skill"), LocalizationManager.Instance.Localize(pm.Definition.LeaderAbility));
        }
        else
        {
            skillText = string.Format("<color=#6394a1>{0} : </color><color=#C0C0C0>{1}</color>", LocalizationManager.Instance.Localize("monstercard_leader_skill"), LocalizationManager.Instance.Localize("monstercard_noskill"));
        }

        _leaderAbility.text = skillText;
    }
}

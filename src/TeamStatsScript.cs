/*
 * Shows summed team stats: cost, attack, HP, and attack per element, each on a RateTextScript
 * label. ResolveComponents runs its lookups once, finding the three stat panels and spawning one
 * element label per MonsterElement value in a row. UpdateStats calls it as well, so stats can be
 * pushed before Start. Null monsters are skipped in every sum.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class TeamStatsScript : MonoBehaviour {
    
    /// <summary>
    /// The first element label sits at x = -360 and each next one is 180 further right, so the
    /// fourth is at 180, all at y = -18.
    /// </summary>
    const float _elemVerticalOffset = -18f;
    const float _elemsOffset = 180.0f;
    RateTextScript _statsCost;
    RateTextScript _statsAtk;
    RateTextScript _statsHP;
    GameObject _atkElemPrefab;
    /// <summary>
    /// Filled with one label per enum value, keyed by element.
    /// </summary>
    Dictionary<MonsterElement,RateTextScript> _atkElems = new Dictionary<MonsterElement,RateTextScript>();
    /// <summary>
    /// Indexed by the element's integer value, so it needs a sprite for every MonsterElement value.
    /// </summary>
    public List<Sprite> ElementsSprites = new List<Sprite>();

    /// <summary>
    /// Sums Dp only for monsters whose definition element matches, giving that element's share of
    /// team attack.
    /// </summary>
    private int ElementAtk(List<PlayerMonster> team, MonsterElement elem) {
        int elem_atk_sum = 0;
        for (int i=0; i<team.Count; i++) {
            if (team[i]!=null && team[i].Definition.Element==elem) {
                elem_atk_sum += team[i].Dp;
            }
        }    
        return elem_atk_sum;
    }

    public int TeamCost(List<PlayerMonster> team) {
        int cost_sum = 0;
        for (int i=0; i<team.Count; i++) {
            if (team[i]!=null) {
                // Cost is the sum of each monster's Power.
                cost_sum += team[i].Power;
            }
        }
        return cost_sum;
    }
    
    private int TeamAttack(List<PlayerMonster> team) {
        int atk_sum = 0;
        for (int i=0; i<team.Count; i++) {
            if (team[i]!=null) {
                atk_sum += team[i].Dp;
            }
        }
        return atk_sum;
    }

    private int TeamHP(List<PlayerMonster> team) {
        int hp_sum = 0;
        for (int i=0; i<team.Count; i++) {
            if (team[i]!=null) {
                hp_sum += team[i].Hp;
            }
        }
        return hp_sum;
    }
    
    private void ResolveComponents()
    {
        // _statsCost doubles as the done flag, so labels are not spawned twice.
        if(_statsCost != null)
            return;

        _statsCost = transform.FindChild("CostPanel").GetComponent<RateTextScript>();
        // The denominator is read from MaxCost only once, at setup.
        _statsCost.Denominator = ProgressionManager.Instance.PlayerData.MaxCost;
        _statsAtk = transform.FindChild("AttackPanel").GetComponent<RateTextScript>();
        _statsHP = transform.FindChild("HPPanel").GetComponent<RateTextScript>();


        if (_atkElemPrefab == null) {
            _atkElemPrefab = Resources.Load<GameObject>("AttackElementLabel");
        }    
        float elem_x_init = -360.0f;
        foreach (MonsterElement e in Enum.GetValues(typeof(MonsterElement))) {
            GameObject go = Instantiate(_atkElemPrefab, new Vector2(elem_x_init, _elemVerticalOffset), default(Quaternion)) as GameObject;  
            RateTextScript rts = go.GetComponent<RateTextScript>();
            go.name = e.ToString();
            var image = go.transform.FindChild("Logo").GetComponent<Image>();
            image.sprite = ElementsSprites[(int)e];
            // Spawned at its row position, then reparented under this object with its size kept.
            Utils.KeepSizeButChangeParent(go.transform, transform);
            _atkElems.Add(e, rts);
            elem_x_init += _elemsOffset;
        }    
    }

    void Start () {
        ResolveComponents();
    }
    
    public void UpdateStats(TeamDefinition team, bool showDelta = true) {
        ResolveComponents();
        // A null team leaves every label unchanged.
        if(team != null)
        {
            List<PlayerMonster> monsterTeam = team.GetMonstersTeam();
            // Cost is always set without a delta, while the other labels follow showDelta.
            _statsCost.SetValue(TeamCost(monsterTeam), false);
            _statsAtk.SetValue(TeamAttack(monsterTeam), showDelta);
            _statsHP.SetValue(TeamHP(monsterTeam), showDelta);

            foreach (KeyValuePair<MonsterElement,RateTextScript> entry in _atkElems) {
                entry.Value.SetValue(ElementAtk(monsterTeam, entry.Key), showDelta);
            }
        }
    }
}

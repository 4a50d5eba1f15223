/*
 * Shows every monster in the game, each at maximum XP and ability level, in a MonsterBox with a
 * back button. Start resolves the scene objects and places a new MonsterBox in the box slot, sized
 * to the content area. It then builds a throwaway PlayerMonster for each monster id, hands the
 * list to the box sorted by index, and marks the menu ready.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BestiaryMenu : MenuMonoBehaviour
{
    [SerializeField]
    private Button _backButton;
    [SerializeField]
    private GameObject _boxSlot;
    [SerializeField]
    private GameObject _monsterBoxPrefab;

    private MonsterBox _boxes;

    #region button

    public override void GoBackAction()
    {
        base.GoBackAction();
    }

    #endregion

    #region monobehaviour

    void Start()
    {
        ResolveGameObject();

        GameObject boxes = Instantiate(_monsterBoxPrefab) as GameObject;
        _boxes = boxes.GetComponent<MonsterBox>();

        _backButton.onClick.AddListener(GoBackAction);

        Utils.KeepSizeButChangeParent(boxes.transform, _boxSlot.transform);

        // Fits the box into the content height in unscaled units minus 150; for example, 1500 /
        // 1.5 - 150 = 850.
        float height = ContentHeight / MenuManager.ReScaleFactor - 150;
        _boxes.InitializeAndFitIn(height, 5);

        List<PlayerMonster> monsters = new List<PlayerMonster>();
        foreach (string id in MonsterDefinitionManager.Instance.AllMonstersId)
        {
            PlayerMonster monster = new PlayerMonster();
            monster.MonsterId = id;
            // Each monster gets maximum XP and, when it has an ability, that ability's maximum
            // level; monsters without an ability keep the default ability level.
            monster.Xp = monster.Definition.XpMax;

            if (!string.IsNullOrEmpty(monster.Definition.Ability))
            {
                AbilityDefinition ability = AbilityDefinitionsManager.Instance.GetAbility(monster.Definition.Ability);
                monster.AbilityLevel = ability.maxLevel;
            }

            monsters.Add(monster);
        }

        _boxes.UpdateCardList(monsters, MonsterSortingType.index, true, false, true, false, false);

        AllowMonsterLinker = true;
        updateReadystate(true);
    }

    void ResolveGameObject()
    {
        // Objects are looked up by name only when no prefab was assigned; this must run before
        // Start instantiates the prefab.
        if (_monsterBoxPrefab == null)
        {
            _monsterBoxPrefab = Resources.Load<GameObject>("MonsterBox");
            _backButton = transform.FindChild("BackButton").GetComponent<Button>();
            _boxSlot = transform.FindChild("BoxSlot").gameObject;
        }
    }

    #endregion

    public override bool NeedHeader
    {
        get { return false; }
    }

    public override bool NeedFooter
    {
        get { return true; }
    }
}

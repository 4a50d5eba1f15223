/*
 * Shows the monsters that a loot pool can give, as a read-only list. Configure puts a MonsterBox
 * in the anchor and fits it to the anchor height. It then builds a temporary PlayerMonster for
 * each loot entry, with its stars and the XP for its level, and gives the list to the box sorted
 * by rarity. Last, it sizes the anchor to the box and marks the pop-up ready.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class MonsterListPopUp : PopUpGeneric
{
	private List<NPCMonster> _monsters;

	[SerializeField] private LocalizedTextField _title;
	[SerializeField] private LocalizedTextField _description;
	[SerializeField] private RectTransform _boxAnchor;

	private MonsterBox _monsterBox;

	public MonsterListPopUp()
	{
		_isReady = false;
	}

	public MonsterListPopUp Configure(List<GachaLoot> pool, string title, string desc = null)
	{
		_monsterBox = Utils.InstantiatePrefab("MonsterBox", _boxAnchor, Vector3.zero).GetComponent<MonsterBox>();
		_monsterBox.InitializeAndFitIn(_boxAnchor.rect.height, 6, false);
		_monsterBox.ShowMonstersCount = false;
		_monsterBox.AllowMonsterPopUpSwipe = true;
		_title.LocalizedText = title;
		// A null description leaves the existing text in place.
		if(desc != null)
			_description.LocalizedText = desc;

		List<PlayerMonster> playerMonsters = new List<PlayerMonster>();

		foreach (GachaLoot loot in pool)
		{
			PlayerMonster playerMonster = new PlayerMonster( loot.monsterId, 0, 1, 0, MonsterStarGrowthModel.HPAndDP);
			playerMonster.Stars = loot.stars;
			playerMonster.Xp = playerMonster.Definition.XPForLevel(loot.level);
			playerMonsters.Add(playerMonster);
		}

		_monsterBox.UpdateCardList(playerMonsters, MonsterSortingType.rarity, false, false, false, true, false, true);
		// The anchor takes the size of the filled box, so the layout follows the list size.
		_boxAnchor.sizeDelta = (_monsterBox.transform as RectTransform).sizeDelta;

		updateReadystate(true);


		return this;
	}
	
	/// <summary>
	/// Other open pop-ups are not scaled when this one opens.
	/// </summary>
	public override bool NeedScalePreviousPopUps
	{
		get
		{
			return false;
		}
	}
}

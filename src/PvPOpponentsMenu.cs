/*
 * Builds the PvP opponent list screen from PvPManager's opponents, one prefab item per fighter,
 * passes the items to the base list with no animation, and wires a back button that pops this
 * menu. On ReInit, each item refreshes its button.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PvPOpponentsMenu : MenuListScript
{
	private List<GameObject> _opponentsList;

	[SerializeField]
	private Button _backButton;

	[SerializeField]
	private Sprite[] _buttonSpriteList = new Sprite[4];

	private void Start()
	{
		_backButton.onClick.AddListener(GoBackMisc);
		_opponentsList = new List<GameObject>();
		// With no opponents, the list stays empty, but the menu is still marked ready below.
		if (PvPManager.Instance.Opponents != null && PvPManager.Instance.Opponents.Count > 0)
		{
			for (int i = 0; i < PvPManager.Instance.Opponents.Count; i++)
			{
				PvpFighter opponent = PvPManager.Instance.Opponents[i];
				_opponentsList.Add(CreateOpponentItem(opponent));
			}
			ChangeList(_opponentsList, MenuListScript.ChangeListAnim.None, false);
		}
		updateReadystate(true);
	}

	private GameObject CreateOpponentItem(PvpFighter opponent)
	{
		GameObject gameObject = Utils.InstantiatePrefab("ScreenPrefabs/PvPOpponentMenuItem");
		gameObject.GetComponent<PvPOpponentMenuItem>().Init(opponent);
		return gameObject;
	}

	private void GoBackMisc()
	{
		// Listeners are removed before popping, so repeated taps can't pop twice.
		_backButton.onClick.RemoveAllListeners();
		MenuManager.Instance.PopMenu();
	}

	public override void ReInit()
	{
		base.ReInit();
		foreach (GameObject opponents in _opponentsList)
		{
			// Each item in _opponentsList must carry a PvPOpponentMenuItem component, which
			// CreateOpponentItem's prefab provides.
			opponents.GetComponent<PvPOpponentMenuItem>().RefreshButton();
		}
	}

	public override bool NeedHeader
	{
		get
		{
			return false;
		}
	}

	public override bool NeedFooter
	{
		get
		{
			return false;
		}
	}
}

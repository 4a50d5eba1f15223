/*
 * Builds one pooled list item for each PvP history entry held by PvPManager, which fills that list
 * before pushing this menu. A sub-header instance lives from Awake until OnDestroy. An empty
 * history shows the no-message panel in place of items.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This class defines the PvP history menu.
/// </summary>
public class PvPHistoryMenu : MenuListScript
{
	[SerializeField]
	private GameObject _noMessagePanel;
	[SerializeField]
	private LocalizedTextField _noMessagePanelText;

	private void Awake()
	{
		GameObject subHeaderPrefab = Resources.Load("ScreenPrefabs/PvPHistorySubHeader") as GameObject;
		_subHeader = Instantiate(subHeaderPrefab);
	}

	private void OnDestroy()
	{
		if (_subHeader != null)
		{
			// The instance is destroyed and the field nulled, so nothing keeps referring to the
			// destroyed sub-header.
			Destroy(_subHeader);
			_subHeader = null;
		}
	}

	void Start()
	{
		List<GameObject> buttons = new List<GameObject>();

		List<PvpHistoric> opponentList = PvPManager.Instance.PvPHistory;

		foreach (PvpHistoric history in opponentList)
		{
			PvPHistoryItemScript component = PoolManager.Instance.Instantiate("ScreenPrefabs/PvPHistoryItem").GetComponent<PvPHistoryItemScript>();
			component.Init(history);
			component.name = "HistoryItem";
			buttons.Add(component.gameObject);
		}

		// The panel shows only when the history produced zero items.
		_noMessagePanel.SetActive(buttons.Count == 0);

		ChangeList(buttons, ChangeListAnim.None, false);

		updateReadystate(true);
	}

	#region MenuListScript abstract members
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
	#endregion
}

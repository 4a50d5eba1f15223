/*
 * Explains enlisting and lists the players the current player has enlisted. Configure fills the
 * title, the body and a comma-separated list of names, and the exit cross declines and closes.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnlistExplanationPopUp : PopUpGeneric
{
	#region explicitFields

	[SerializeField]
	private LocalizedTextField _title;

	[SerializeField]
	private LocalizedTextField _body;

	[SerializeField]
	private Button _exitButton;

	[SerializeField]
	private Text _enlistedList;

	#endregion

	#region Popup setup

	public EnlistExplanationPopUp()
		: base()
	{

	}

	void Start()
	{
		ResolveObjects();
		_exitButton.onClick.AddListener(QuitAction);
	}

	void ResolveObjects()
	{
		// Lookups run only when the title is unset, so inspector references are kept.
		if (_title == null)
		{
			_title = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Title");
			_body = Utils.FindComponent<LocalizedTextField>(gameObject, "PopUp/Description");
			_enlistedList = Utils.FindComponent<Text>(gameObject, "PopUp/EnlistedPlayerZone/EnlistedList");
			_exitButton = Utils.FindComponent<Button>(gameObject, "PopUp/ExitCross");
		}
	}
	#endregion

	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}


	public EnlistExplanationPopUp Configure( string altTitle = null, string altBody = null)
	{
		ResolveObjects();
		_title.LocalizedText = altTitle ?? "enlistexplanation_title";
		_body.LocalizedText = altBody ?? "enlistexplanation_body";
		_enlistedList.text = string.Empty;
		var players = ProgressionManager.Instance.PlayerData.EnlistedPlayers;
		// Names are joined with a comma and a space, so A, B and C give "A, B, C", and an empty
		// list leaves the text empty.
		for ( int i = 0; i < players.Count; ++i)
		{
			if (i == 0)
			{
				_enlistedList.text += players[i].name;
			}
			else
			{
				_enlistedList.text += ", " + players[i].name;
			}
		}


		updateReadystate(true);
		return this;
	}
}

/*
 * Back control that pops the current menu.
 */
using UnityEngine;
using UnityEngine.UI;

public class pvpSubHeaderScript : MonoBehaviour {
	public Button BackButton;
	
	public void OnBack () {
		// Disabled first so further clicks can't pop again.
		BackButton.enabled = false;
		MenuManager.Instance.PopMenu ();
	}
}

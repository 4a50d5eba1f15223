/*
 * Clicking this popup's Button validates it; no background fade is requested.
 */
using UnityEngine;
using UnityEngine.UI;

public class WinPopupScript : PopUpGeneric {
    public override bool NeedBackgroundFade => false;

	void Start()
	{
		// Needs a Button on the same GameObject, or this throws on start.
		base.GetComponent<Button>().onClick.AddListener(Clicked);
	}


	void Clicked()
	{
		OnPopUpValidated();
	}
}

/*
 * Shows the player's VIP status with a title and a perk description, and lets them quit, buy VIP
 * points or open the VIP table. Start picks a numbered title for level 1 and up, and a no-VIP
 * title at level 0. It builds the description by replacing placeholders in a localized template
 * with the current level's perks. Configure only marks the popup ready.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class VIPLowStatusPopUp : PopUpGeneric
{
	#region Attributes

	/// <summary>
	/// Both are written by Start, so they must be set before the popup starts.
	/// </summary>
	public Text Title;
	public Text Description;

	#endregion Attributes

	#region Constructors

	#endregion Constructors

	#region Properties

	#endregion Properties

	#region MonoBehaviour

	// Use this for initialization
	private void Start()
	{
		long vipLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;
		VIPLevel[] vipLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
		// Title case depending of vip level

		if (vipLevel > 0)
		{
			string titleStr = LocalizationManager.Instance.Localize("viplowstatuspopup_title");
			Title.text = String.Format(titleStr, vipLevel);
		}
		else
		{
			Title.text = LocalizationManager.Instance.Localize("viplowstatuspopup_title_novip");
		}

		// The description is filled only when the config holds an entry for the current level;
		// otherwise it stays empty.
		if (vipLevels != null && vipLevels.Length > vipLevel)
		{
			string descTmpl = LocalizationManager.Instance.Localize("viplowstatuspopup_body2");
			// Counts of 0 or 1 take the singular key and higher counts the plural, so 1 refill is
			// singular and 3 is plural; tokens always use one key.
			string refillTmpl = LocalizationManager.Instance.Localize(vipLevels[vipLevel].FoodRefillPerDay <= 1 ? "vippopup_refillbonus" : "vippopup_refillbonus_plural");
			string ticketTmpl = LocalizationManager.Instance.Localize(vipLevels[vipLevel].RaidTicketsPerDay <= 1 ? "vippopup_raidticketbonus" : "vippopup_raidticketbonus_plural");
			string tokenTmpl = LocalizationManager.Instance.Localize("vippopup_pvptokensmax");

			// Each perk phrase is formatted with its value before replacing its literal
			// parenthesised marker.
			descTmpl = descTmpl.Replace("(food_refill)", String.Format(refillTmpl, vipLevels[vipLevel].FoodRefillPerDay));
			descTmpl = descTmpl.Replace("(raid_ticket)", String.Format(ticketTmpl, vipLevels[vipLevel].RaidTicketsPerDay));
			descTmpl = descTmpl.Replace("(pvp_tokens)", String.Format(tokenTmpl, vipLevels[vipLevel].MaxFightToken));
			Description.text = descTmpl;
		}
		else
		{
			Description.text = String.Empty;
		}
	}

	#endregion MonoBehaviour

	#region Methods

	/// <summary>
	/// Returns itself so a caller can chain after pushing the popup.
	/// </summary>
	public VIPLowStatusPopUp Configure()
	{
		updateReadystate(true);
		return this;
	}

	public void QuitAction()
	{
		OnPopUpDeclined();
		OnPopUpClosed();
	}

	public void ValidateAction()
	{
		OnPopUpValidated();
		OnPopUpClosed();
		// The mini shop opens after this popup has closed.
		PopUpManager.Instance.ShowMiniShop(
			"vip_buyvippoints_title",
			"vip_buyvippoints_body",
			"DiamondMiniShop",
			"BuyVIPPoints");
	}

	public void ClickOnDetailsButton()
	{
		VIPPopUp popup = PopUpManager.Instance.PushPopup("VIPPopup", 0, PopUpManager.EPopUpAnimation.ScaleUp) as VIPPopUp;
		popup.Configure();
	}

	#endregion Methods
}

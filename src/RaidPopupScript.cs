/*
 * Lets the player pick how many raids (1 to 5) to run on a dungeon and shows the matching food
 * cost and raid-ticket count. Configure sets the per-raid food cost and the localized texts, then
 * puts the buttons in their starting state: decrement off, increment on. Increment and Decrement
 * each move NumRaids one step. Each re-enables the other's button by wiring its click handler
 * again, because disabling a button strips its listeners. The NumRaids setter is the one place
 * that refreshes the count and food total.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RaidPopupScript : PopUpGeneric
{
    public Text _numRaidText;
    public Text _foodText;
    public Text _titleText;
    public Text _bodyText;
    public Text _ticketTotalText;
    public Button _incrementButton;
    public Button _decrementButton;

    /// <summary>
    /// Food cost of one raid, replaced by Configure; the displayed total is this times NumRaids.
    /// </summary>
    private int _foodNeed = 1;

    private int _numRaids = 1;

    public int NumRaids
    {
        get
        {
            return _numRaids;
        }
        set
        {
            // Only a real change updates the texts and plays the bump animation, so a clamped step
            // that lands on the same value stays silent.
            if (_numRaids != value)
            {
                _numRaids = value;
                _numRaidText.text = _numRaids.ToString();
                Utils.BumpAnim(_numRaidText.gameObject.transform, 0f);
                // Example: with _foodNeed 6 and three raids, the food label shows 18.
                _foodText.text = (_numRaids * _foodNeed).ToString();
            }
        }
    }

    #region Public

    public void Increment()
    {
        // Capped at 5. The step is taken only if the player owns at least that many raid tickets
        // and has energy for next * _foodNeed; with too little energy the refill popup is pushed
        // instead.
        int next = Math.Min(5, NumRaids + 1);
        if (next <= ProgressionManager.Instance.PlayerData.GetSpecialItemCount("RaidTicket"))
        {
            if (ProgressionManager.Instance.PlayerData.CurrentEnergy < next * _foodNeed)
            {
                PopUpManager.Instance.PushPopup("RefillPopUp");
            }
            else
            {
                NumRaids = next;
            }
        }
        // These button checks use next rather than NumRaids, so they run even when the step above
        // was refused.
        if (!_decrementButton.enabled && next > 1)
        {
            EnableButton(_decrementButton, Decrement);
        }
        // Disables increment at the cap or when one more raid would exceed the energy maximum.
        // Example: _foodNeed 30 and maximum 100 with next 3 gives 4 * 30 = 120 > 100.
        if (next == 5 || (next + 1) * _foodNeed > ProgressionManager.Instance.PlayerData.EnergyMaximum)
        {
            DisableButton(_incrementButton);
        }
    }

    public void Decrement()
    {
        // Clamped so the count never drops below 1.
        NumRaids = Math.Max(1, NumRaids - 1);
        if (NumRaids == 1)
        {
            DisableButton(_decrementButton);
        }
        if (!_incrementButton.enabled && NumRaids < 5)
        {
            EnableButton(_incrementButton, Increment);
        }
    }

    private void DisableButton(Button btn)
    {
        // Listeners are removed so the greyed button cannot fire; EnableButton must add the
        // handler back.
        btn.onClick.RemoveAllListeners();
        var buttonFX = btn.GetComponent<ButtonFXScript>();
        if (buttonFX != null)
        {
            buttonFX.enabled = false;
        }
        btn.enabled = false;
        Image image = btn.GetComponent<Image>();
        if (image != null)
        {
            image.color = new Color(0.74f, 0.62f, 0.62f);
        }
    }

    private void EnableButton(Button btn, UnityAction action = null)
    {
        // Clearing first keeps the handler from being added twice when an already enabled button
        // is enabled again.
        btn.onClick.RemoveAllListeners();
        btn.onClick.AddListener(action);
        Image image = btn.GetComponent<Image>();
        if (image != null)
        {
            image.color = new Color(1f, 1f, 1f);
        }
        btn.enabled = true;
        var buttonFX = btn.GetComponent<ButtonFXScript>();
        if (buttonFX != null)
        {
            buttonFX.enabled = true;
        }
    }

    #endregion

    #region re strange

    private void Start()
    {
        // Shows the one-raid cost from whatever _foodNeed holds at Start.
        _foodText.text = _foodNeed.ToString();
    }

    internal RaidPopupScript Configure(int foodNeed, string dungeonName)
    {
        _foodNeed = foodNeed;
        string title = LocalizationManager.Instance.Localize("raid_popup_title");
        string titleLevel = LocalizationManager.Instance.Localize(dungeonName);
        _titleText.text = string.Format(title, titleLevel);
        _bodyText.text = LocalizationManager.Instance.Localize("raid_popup_body");
        BestFitStaticFont.UpdateFontSize(_titleText);
        BestFitStaticFont.UpdateFontSize(_bodyText);
        var vipLevels = GlobalGameConfigManager.Instance.GameConfig.VIPLevels;
        int currentVIPLevel = ProgressionManager.Instance.PlayerData.CurrentVIPLevel;
        // Without a VIP entry for the player's level, only the ticket count is shown, with no
        // daily maximum.
        if (vipLevels != null && vipLevels.Length > currentVIPLevel)
        {
            int max = vipLevels[currentVIPLevel].RaidTicketsPerDay;
            _ticketTotalText.text = ProgressionManager.Instance.PlayerData.GetSpecialItemCount("RaidTicket") + "/" + max;
        }
        else
        {
            _ticketTotalText.text = ProgressionManager.Instance.PlayerData.GetSpecialItemCount("RaidTicket").ToString();
        }
        DisableButton(_decrementButton);
        EnableButton(_incrementButton, Increment);
        // The popup is marked ready only after its texts and buttons are set.
        updateReadystate(true);
        return this;
    }

    public void Close()
    {
        OnPopUpClosed();
    }

    #endregion
}

/*
 * Collects a promotional code from the player, checks its characters locally and sends it to the
 * server as the RedeemPromotionalCode game command. Start wires the validate button and a
 * per-keystroke filter. Configure can prefill the field and, for a prefilled code, swap the texts
 * and lock the input. ValidateAction either shows a shaking error or calls CheckCode, which shows
 * a loading popup held in _loadingPopUp and runs the command. RedeemCodeCallBack closes that
 * loading popup, then shows the gift popup, an invalid-code message or a not-connected message;
 * when the gift popup closes, this one closes too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RedeemCodePopUp : PopUpGeneric
{
    [SerializeField]
    private LocalizedTextField _title;
    [SerializeField]
    private LocalizedTextField explanationText;
    [SerializeField]
    private Text _errorText;
    [SerializeField]
    private InputField _inputField;
    [SerializeField]
    private Button _validateButton;

    /// <summary>
    /// Set to true once a gift is accepted.
    /// </summary>
    private bool _codeIsValid;

    /// <summary>
    /// Loading popup shown during the server request; the callback clears it after closing it.
    /// </summary>
    private LoadingPopUp _loadingPopUp;

    // Use this for initialization
    private void Start()
    {
        _codeIsValid = false;
        _validateButton.onClick.AddListener(ValidateAction);
        // Every typed character passes through ValidateInput before it reaches the field.
        _inputField.onValidateInput = ValidateInput;

        _errorText.gameObject.SetActive(false);
        _validateButton.GetComponentInChildren<LocalizedTextField>().LocalizedText = "ok_button";
    }

    #region API

    public RedeemCodePopUp Configure(string prefilledText, bool isPreffiled = false)
    {
        _inputField.text = prefilledText;

        // For a prefilled code, the title and explanation switch to their deep-link texts and the
        // field is disabled so the code cannot be edited.
        if (isPreffiled)
        {
            _title.text = LocalizationManager.Instance.Localize("redeemcode_deeplink_title");
            explanationText.text= LocalizationManager.Instance.Localize("redeemcode_deeplink_explanation");
            _inputField.enabled = false;
        }

        return this;
    }

    #endregion

    #region PopUp Events

    public void QuitAction()
    {
        OnPopUpDeclined();

        OnPopUpClosed();
    }

    public void ValidateAction()
    {
        ValidateAction(_inputField.text);
    }

    public void ValidateAction(string inputed)
    {
        // The text checked is always the field's current content.
        string inputedText = _inputField.text;

        // Accepts only letters, digits and hyphens, and an empty field shows the error. The code
        // is upper-cased before sending, so "ab-12" goes out as "AB-12".
        if (!string.IsNullOrEmpty(inputedText) && isValid(inputedText))
        {
            _errorText.gameObject.SetActive(false);
            CheckCode(inputedText.ToUpper());
        }
        else
        {
            _errorText.text = "<color=#FF584D>" + LocalizationManager.Instance.Localize("redeemcode_notvalidcode") + "</color>";
            _errorText.gameObject.SetActive(true);
            Utils.ShakeAnim(_errorText.transform, 10f, true);
        }
    }

    private bool isValid(string inputedText)
    {
        // Returns false at the first character that is not a letter, digit or hyphen; an empty
        // string would pass, so the caller checks for emptiness first.
        bool isValid = true;
        for (int i = 0; i < inputedText.Length; i++)
        {
            if (!char.IsLetterOrDigit(inputedText[i]) && inputedText[i] != '-')
            {
                return false;
            }
        }
        return isValid;
    }

    private char ValidateInput(string text, int charIndex, char addedChar)
    {
        // Returning '\0' drops the keystroke, so the field stops growing at 32 characters.
        if (text.Length >= 32)
        {
            return '\0';
        }
        if (char.IsLetterOrDigit(addedChar) ||
            addedChar == '-')
        {
            return addedChar;
        }
        return '\0';
    }

    private void CheckCode(string inputedText)
    {
        _loadingPopUp = PopUpManager.Instance.PushPopup("LoadingPopUp", 0, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp;
        _loadingPopUp.Configure("redeemcode_checkingcodevalidity");

        Dictionary<string, object> commandArgs = new Dictionary<string, object>();
        commandArgs.Add("clientTime", DateTime.UtcNow);
        commandArgs.Add("promotionalCode", inputedText);

        var registry = UpdateManager.GetLocalRegistry();
        // A 10-second timeout is the default. The server-configured validation timeout replaces it
        // when boot data and its config are loaded.
        float timeout = 10f;
        if (registry.ServerBootData != null && registry.ServerBootData.config != null)
        {
            timeout = registry.ServerBootData.config.RequestsValidationTimeOut;
        }

        GameCommandManager.RunGameCommand<PromotionalGiftModel>(
            "RedeemPromotionalCode",
            commandArgs,
            RedeemCodeCallBack,
            false,
            timeout);
    }

    private void RedeemCodeCallBack(object response, RequestResultType status, string error)
    {
        if (_loadingPopUp != null)
        {
            _loadingPopUp.ValidateAndClose();
        }
        _loadingPopUp = null;

        // Any error string is handled as a connection failure, whatever the response holds.
        if (!string.IsNullOrEmpty(error))
        {
            HandleFailure(null);
        }
        else
        {
            PromotionalGiftModel response1 = response as PromotionalGiftModel;
            // A response that is not a PromotionalGiftModel is reported as an invalid code.
            if (response1 != null)
            {
                _codeIsValid = true;

                var popup = PopUpManager.Instance.PushPopup("PromotionalGiftPopUp") as PromotionalGiftPopUp;

                popup.Configure(response1);
                // Chains this popup's close to the gift popup's close.
                popup.PopUpClosed += Close;
            }
            else
            {
                PopUpManager.Instance.ShowMessage("redeemcode_notvalidcode_title", "redeemcode_notvalidcode_body");
            }
        }

    }

    private void Close(object sender)
    {
        OnPopUpClosed();
    }

    /// <summary>
    /// Rejects a missing gift and one whose end time has passed in UTC. Otherwise it closes this
    /// popup and opens the gift popup, then tracks whether the code was accepted.
    /// </summary>
    private void HandleSuccess(object param)
    {
        PromotionalGiftModel gift = param as PromotionalGiftModel;

        if (_loadingPopUp != null)
        {
            _loadingPopUp.ValidateAndClose();
        }
        _loadingPopUp = null;

        if (gift == null)
        {
            PopUpManager.Instance.ShowMessage("redeemcode_notvalidcode_title", "redeemcode_notvalidcode_body");
        }
        else if (gift.endAt < DateTime.UtcNow)
        {
            PopUpManager.Instance.ShowMessage("redeemcode_notvalidcode_title", "redeemcode_notvalidcode_body");
        }
        else
        {
            ValidateAndClose();
            _codeIsValid = true;

            var popup = PopUpManager.Instance.PushPopup("PromotionalGiftPopUp") as PromotionalGiftPopUp;

            popup.Configure(gift);
        }
        AnalyticsManager.Instance.TrackDesign("RedeemCode", new [] { "Success", _codeIsValid.ToString()});
    }

    private void HandleFailure(object param)
    {
        if (_loadingPopUp != null)
        {
            _loadingPopUp.ValidateAndClose();
        }

        // Any open loading popup is closed first, then the not-connected message is shown.
        PopUpManager.Instance.ShowMessage("redeemcode_notconnected_title", "redeemcode_notconnected_body");
    }

    #endregion
}

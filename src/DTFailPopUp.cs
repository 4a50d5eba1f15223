using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tells the player that the device transfer did not go through (pushed by
/// DeviceTransferManager.FailProceedFeature, which ends the feature when it is validated). Its
/// button, and the back key, validate and close it.
/// </summary>
public class DTFailPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private LocalizedTextField _body;
    [SerializeField] private Button _okButton;

    private void Start()
    {
        _title.LocalizedText = "devicetransfer_fail_title";
        _body.LocalizedText = "devicetransfer_fail_body";
        _okButton.onClick.AddListener(ValidateAndClose);
    }

    public override void CloseWithNoValidation(CallbackInvoker.EventCallback callBack = null)
    {
        _backButtonCallBack = callBack;
        ValidateAndClose();
    }
}

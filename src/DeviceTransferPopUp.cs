using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The first page of the device transfer (pushed by DeviceTransferManager.LaunchFeature over its
/// waiting pop-up): it explains the transfer. Going on signs in and looks for the player's games
/// (DeviceTransferManager.IdentifyUser); closing it, or the back key, ends the feature
/// (DeviceTransferManager.EndFeature).
/// </summary>
public class DeviceTransferPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private LocalizedTextField _body;
    [SerializeField] private Button _connectButton;
    [SerializeField] private Button _closeButton;

    private void Start()
    {
        _title.LocalizedText = "devicetransfer_title";
        _body.LocalizedText = "devicetransfer_body";
        _connectButton.onClick.AddListener(ConnectAction);
        _closeButton.onClick.AddListener(QuitAction);
    }

    public void ConnectAction()
    {
        OnPopUpValidated();
        OnPopUpClosed();
        DeviceTransferManager.Instance.IdentifyUser();
    }

    public void QuitAction()
    {
        OnPopUpDeclined();
        OnPopUpClosed();
        DeviceTransferManager.Instance.EndFeature();
    }

    public override void CloseWithNoValidation(CallbackInvoker.EventCallback callBack = null)
    {
        _backButtonCallBack = callBack;
        QuitAction();
    }
}

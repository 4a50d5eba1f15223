using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Confirms the device transfer of the chosen game: it shows the game and warns that the game of
/// this device is replaced. Confirming transfers it (DeviceTransferManager.ExecuteTransfer; the
/// game reboots on success); cancelling, or the back key, ends the device transfer.
/// </summary>
public class DTDoTransferPopUp : PopUpGeneric
{
    [SerializeField] private GameDisplay _gameDisplay;
    [SerializeField] private LocalizedTextField _warning;
    [SerializeField] private Button _confirmButton;
    [SerializeField] private Button _cancelButton;

    private DungeonMonstersGame _game;

    public DTDoTransferPopUp()
    {
        _isReady = false;
    }

    public DTDoTransferPopUp Configure(DungeonMonstersGame game)
    {
        _game = game;
        _gameDisplay.Config(game);
        _warning.LocalizedText = "devicetransfer_warning";

        _confirmButton.onClick.RemoveAllListeners();
        _confirmButton.onClick.AddListener(ConfirmAction);
        _cancelButton.onClick.RemoveAllListeners();
        _cancelButton.onClick.AddListener(QuitAction);

        updateReadystate(true);
        return this;
    }

    public void ConfirmAction()
    {
        OnPopUpValidated();
        OnPopUpClosed();
        DeviceTransferManager.Instance.ExecuteTransfer(_game);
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

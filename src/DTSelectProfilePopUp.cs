using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The games found for the signed-in player, one GameDisplay each: picking one shows it for
/// confirmation (DeviceTransferManager.ShowSelected); closing, or the back key, ends the device
/// transfer.
/// </summary>
public class DTSelectProfilePopUp : PopUpGeneric
{
    /// <summary>
    /// One entry, kept inactive: a Button with a GameDisplay.
    /// </summary>
    [SerializeField] private GameObject _gameTemplate;
    [SerializeField] private Transform _list;
    [SerializeField] private Button _closeButton;

    public DTSelectProfilePopUp()
    {
        _isReady = false;
    }

    public DTSelectProfilePopUp Configure(List<DungeonMonstersGame> games)
    {
        _gameTemplate.SetActive(false);
        foreach (DungeonMonstersGame game in games)
        {
            GameObject entry = (GameObject)Instantiate(_gameTemplate);
            entry.transform.SetParent(_list, false);
            entry.transform.localScale = Vector3.one;
            entry.SetActive(true);
            entry.GetComponent<GameDisplay>().Config(game);

            DungeonMonstersGame picked = game;
            entry.GetComponent<Button>().onClick.AddListener(() => { SelectAction(picked); });
        }

        _closeButton.onClick.RemoveAllListeners();
        _closeButton.onClick.AddListener(QuitAction);

        updateReadystate(true);
        return this;
    }

    private void SelectAction(DungeonMonstersGame game)
    {
        OnPopUpValidated();
        OnPopUpClosed();
        DeviceTransferManager.Instance.ShowSelected(game);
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

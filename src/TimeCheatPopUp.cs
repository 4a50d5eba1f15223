using System;
using UnityEngine;
using UnityEngine.UI;
using JALTAREL.Core;

/// <summary>
/// Tells the player that the device's clock disagrees with the server (prefab
/// "TimeCheatErrorPopUp"): the body shows the server's time, kept running, in place of its
/// "(ServerTime)" token. Its button closes it; the callers then check the time again or reboot.
/// </summary>
public class TimeCheatPopUp : PopUpGeneric
{
    [SerializeField] private LocalizedTextField _title;
    [SerializeField] private LocalizedTextField _body;
    [SerializeField] private Button _button;

    private UpdatedTimeFromAReference _serverTime;
    private string _originalBody;

    public TimeCheatPopUp()
    {
        _isReady = false;
    }

    /// <summary>
    /// The server's time (UTC) when it answered.
    /// </summary>
    public void SetRefTime(DateTime serverTime)
    {
        _serverTime = new UpdatedTimeFromAReference();
        _serverTime.SetReferenceTime = serverTime.Kind == DateTimeKind.Local ? serverTime.ToUniversalTime() : serverTime;

        _title.LocalizedText = "timecheat_title";
        _originalBody = LocalizationManager.Instance.Localize("timecheat_body");
        RefreshBody();

        _button.onClick.RemoveAllListeners();
        _button.onClick.AddListener(ValidateAndClose);

        updateReadystate(true);
    }

    private void RefreshBody()
    {
        _body.text = _originalBody.Replace("(ServerTime)", string.Format("{0:T}", _serverTime.ReferenceTime));
    }

    void FixedUpdate()
    {
        if (_serverTime != null)
        {
            RefreshBody();
        }
    }
}

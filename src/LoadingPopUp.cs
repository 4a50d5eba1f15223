/*
 * Loading overlay that shows one localized message set through Configure, with no background fade
 * and no scaling of earlier pop-ups; Close dismisses it through the base class.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingPopUp : PopUpGeneric
{
    [SerializeField]
    private LocalizedTextField _info;

    public LoadingPopUp()
    {
        this._isReady = false;
    }

    public void Close()
    {
        base.OnPopUpClosed();
    }

    private void Start()
    {
        this.ResolveObjects();
    }

    public override bool NeedBackgroundFade
    {
        get
        {
            return false;
        }
    }

    public override bool NeedScalePreviousPopUps
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up the info text by path only when it was not set, so Configure works even before
    /// Start.
    /// </summary>
    private void ResolveObjects()
    {
        if (this._info == null)
        {
            this._info = Utils.FindComponent<LocalizedTextField>(base.gameObject, "FullScreenButton/InfoText");
        }
    }

    public LoadingPopUp Configure(string info)
    {
        this.ResolveObjects();
        this._info.LocalizedText = info;
        this.updateReadystate(true);
        return this;
    }
}

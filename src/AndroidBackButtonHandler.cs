/*
 * Turns an Escape key release (the Android back button) into one back step across the game. An
 * active tutorial mask blocks it; otherwise the open popup closes, or the current menu goes back,
 * or the dungeon HUD handles it. _allowBackAction works as a lock, so later presses are ignored
 * until the previous back step calls ReleaseBackAction.
 */
using UnityEngine;

public class AndroidBackButtonHandler : MonoBehaviour 
{
    public bool _allowBackAction;

    private static AndroidBackButtonHandler _instance;

    public AndroidBackButtonHandler Instance
    {
        get { return _instance; }
    }
    // Use this for initialization
    void Awake () 
    {
        // The first instance survives scene loads and any later copy destroys itself, so only one
        // handler reacts to Escape.
        if(_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
            _allowBackAction = true;
        }
        else
        {
            Destroy(gameObject);
        }
    }
	
	// Update is called once per frame
	void Update () 
    {
        if(_allowBackAction && Input.GetKeyUp(KeyCode.Escape))
        {
            // Back presses are ignored in the scene named "Update".
            if (Application.loadedLevelName == "Update") return;

            // The lock is taken here. Each branch below either releases it at once or passes
            // ReleaseBackAction so it is released when the close or back step finishes.
            _allowBackAction = false;
            //	>^.^<	Tuto Masking
            if (TutorialManager.Instance.TutoMask.MaskEnabled)
                _allowBackAction = true;
            //	>^.^<	Tuto Masking
            else if(PopUpManager.Instance.CurrentPopUp != null)
            {
                // These popup types are not closed by the back button. A dialog is skipped
                // instead, and the others ignore the press.
                if (PopUpManager.Instance.CurrentPopUp.GetType() != typeof(LoadingPopUp) 
                    && PopUpManager.Instance.CurrentPopUp.GetType() != typeof(EnterNamePopUp)
                    && PopUpManager.Instance.CurrentPopUp.GetType() != typeof(DialogPopupScript)
                    && PopUpManager.Instance.CurrentPopUp.GetType() != typeof(WinPopupScript)
                    && PopUpManager.Instance.CurrentPopUp.GetType() != typeof(PromotionalGiftPopUp))
                {
                    PopUpManager.Instance.CurrentPopUp.CloseWithNoValidation(ReleaseBackAction);
                }
                else if (PopUpManager.Instance.CurrentPopUp.GetType() == typeof(DialogPopupScript))
                {
                    ((DialogPopupScript)PopUpManager.Instance.CurrentPopUp).Skip();
                    _allowBackAction = true;
                }
                else
                    _allowBackAction = true;
            } 
            else if(MenuManager.Instance.CurrentMenu != null)
            {
                MenuManager.Instance.CurrentMenu.GoBackAction(ReleaseBackAction);
            }
            else if (MenuManager.Instance.ContextViewIsDungeons)
            {
                InGameHudView.Instance.HandleAndroidBackButton(ReleaseBackAction);
            }
            else
                _allowBackAction = true;
        }
    }

    void ReleaseBackAction(object obj)
    {
        _allowBackAction = true;
    }
}

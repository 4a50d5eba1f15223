/*
 * Boots the menu scene. Canvas input is disabled and the screen faded to black while content
 * loads. When loading completes, the tutorial state is checked, the menu, popup and notification
 * managers are bound to this scene's objects, and input is re-enabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using DG.Tweening;

public class MenuControllerScript : MonoBehaviour {
    [SerializeField]
    private GameObject _canvas;
    [SerializeField]
    private GameObject _popUpSlot;
    [SerializeField]
    private GameObject _notificationSlot;

    [SerializeField]
    private ContextSwitcherScript _contextSwitcher;

    private List<InitialLoadable> listToLoad;

    void Start()
    {
        // Input stays off until HandleLoadingComplete turns it back on.
        Utils.SetInputEventsEnables(_canvas, false);
		UIComponentManager.Instance.AlphaFading.SetColor(new Color(0, 0, 0, 1));
        BootLoaderManager.Instance.LoadContent(HandleLoadingComplete);

        DOTween.SetTweensCapacity(400, 200);
    }

    void HandleLoadingComplete (object sender, EventArgs se)
    {
        // Unsubscribes itself so the completion handler runs only once.
        BootLoaderManager.Instance.LoadingComplete -= HandleLoadingComplete;

        _contextSwitcher.CheckTutorialState();

        MenuManager.Instance.BindToScene(gameObject);
        PopUpManager.Instance.BindToScene(_canvas, _popUpSlot);
        InGameNotificationsManager.Instance.BindToScene(_notificationSlot);

        // Prompts for a nickname when none is set and the tutorial is past the first dungeon.
        if (string.IsNullOrEmpty(ProgressionManager.Instance.PlayerProgression.nickName) && TutorialManager.Instance.StateIsHigherThan(TutorialStep.FirstDungeon))
        {
            PopUpManager.Instance.PushPopup("EnterNamePopUp");
        }

        MenuManager.Instance.HeaderPanel.UpdateHeader(0);
        Utils.SetInputEventsEnables(_canvas, true);
    }


}

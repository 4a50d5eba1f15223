using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SocialPlatforms;



/// <summary>
/// The empty menu does nothing but starting a fade transition to the Appartment.
/// It is used to trigger [on menu leaving] things when going back to the appartment or
/// simply waiting for fame resources to load.
/// </summary>
public class EmptyContextMenu : MenuListScript
{
    /// <summary>
    /// Set when a news popup was pushed. Closing it then shows a loading popup before going home.
    /// </summary>
    private bool didDisplayNews = false;

    /// <summary>
    /// Static so another screen can request a forced display before switching here. The next forced
    /// handling resets it.
    /// </summary>
    public static bool forceNewsDisplay = false;

    private LoadingPopUp _loadingPopup = null;

    public override bool NeedHeader
    {
        get
        {
            return false;
        }
    }

    public override bool NeedFooter
    {
        get
        {
            return false;
        }
    }

    // Use this for initialization
    private void Start()
    {
        updateReadystate(true);
    }

    public override void OnDisplayed()
    {
        // Until the tutorial is past FirstDungeon, no handler runs, so this menu itself never
        // calls GotoMenu.
        if ( TutorialManager.Instance.StateIsHigherThan( TutorialStep.FirstDungeon ) )
        {
            // If news is whitelisted to be displayed
            if ( forceNewsDisplay )
            {
                // Trigger DNA.
                DeepLinkManager.Instance.ExecuteStandByLinkers( this.HandleForcedDailyNews );
            }
            else
            {
                // Trigger DNA.
                DeepLinkManager.Instance.ExecuteStandByLinkers( this.HandleDailyNews );
            }
        }
    }

    // Called after the last binded deep link has been triggered.
    private void HandleDailyNews(object s)
    {
        if ( TutorialManager.Instance.StateIs( TutorialStep.TutorialComplete ) )
        {
            // Calculate time between now and last news display.
            TimeSpan _chalDiff = DateTime.Now - ProgressionManager.Instance.PlayerData.LastNewsAppeared;

            List<NewsModel> _news = NewsManager.Instance.GetCurrentDailyNews();

            float _hours = (float)_chalDiff.TotalHours;

            // If there is at least one new to display
            // and player has not been seen any news yet (either because they launch their game for the first time,
            // or because of latest MW sync discrepancies)
            // or last seen news is expired
            if ( _news != null && _news.Count > 0 && 
                ( _hours > GlobalGameConfigManager.Instance.GameConfig.HourBetweenNewsDisplay 
                || ProgressionManager.Instance.PlayerData.UnseenNewsNumber() != "0" ) )
            {
                AnalyticsManager.Instance.TrackDesign("OpenDailyNews", "Auto", "true");
                
                didDisplayNews = true;

                UIComponentManager.Instance.AlphaFading.FadeTo( new Color( 0f, 0f, 0f, 0f ), 0.5f, true, null);

                // The display time is stored when the popup opens, not when it closes.
                ProgressionManager.Instance.PlayerData.LastNewsAppeared = DateTime.Now;
                DailyNewsPopup popup = PopUpManager.Instance.PushPopup("DailyNewsPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as DailyNewsPopup;

                popup.Configure(_news);

                // Declining the popup is how this path leaves the menu.
                popup.PopUpDeclined += this.ClosedDailyPopUp;
            }
            // Else leave the context menu
            else
            {
                // Delayed tween call to leave (not critical but fixes some issues in current implementation).
                DOVirtual.DelayedCall( 0.03f, () => { this.ClosedDailyPopUp( null ); }, true );
            }
        }
        // Do not display daily news yet, eg. Tutorial is not complete.
        else
        {
            // Delayed tween call to leave (not critical but fixes some issues in current implementation).
            DOVirtual.DelayedCall( 0.03f, () => { this.ClosedDailyPopUp(null); }, true );
        }
    }

    // Called after the last binded deep link has been triggered, when news display is forced.
    private void HandleForcedDailyNews( object s )
    {
        // Cleared first, so one request forces at most one display, whatever the outcome.
        forceNewsDisplay = false;

         if ( TutorialManager.Instance.StateIs( TutorialStep.TutorialComplete ) )
         {
             List<NewsModel> _news = NewsManager.Instance.GetCurrentDailyNews();

             // If there is at least one new to display
             if ( _news != null && _news.Count > 0 )
             {
                 // A forced display skips the interval and unseen checks and leaves
                 // LastNewsAppeared unchanged.
                 didDisplayNews = true;

                 UIComponentManager.Instance.AlphaFading.FadeTo( new Color( 0f, 0f, 0f, 0f ), 0.5f, true, null );

                 DailyNewsPopup popup = PopUpManager.Instance.PushPopup( "DailyNewsPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp ) as DailyNewsPopup;

                 popup.Configure( _news );

                 popup.PopUpDeclined += this.ClosedDailyPopUp;
             }
             // Else leave the context menu
             else
             {
                 // Delayed tween call to leave (not critical but fixes some issues in current implementation).
                 DOVirtual.DelayedCall( 0.03f, () => { this.ClosedDailyPopUp( null ); }, true );
             }
         }
         // Do not display daily news yet, eg. Tutorial is not complete.
         else
         {
             // Delayed tween call to leave (not critical but fixes some issues in current implementation).
             DOVirtual.DelayedCall( 0.03f, () => { this.ClosedDailyPopUp( null ); }, true );
         }
    }

    private void ClosedDailyPopUp( object sender )
    {
        if ( didDisplayNews )
        {
            //comme le EmptyContextMenu bouge de position en context menu, il y a possibilités d'avoir des problèmes de pointeur avec popup
            //du coup on transform le fake bouton en loading et on ouvre en cas de redirection
            //ATTENTION, il s'agit d'un cas precis, pour un nouveau context menu déplace aussi en context, faire un refacto plus global
            _loadingPopup = PopUpManager.Instance.PushPopup("LoadingPopUp", 0f, PopUpManager.EPopUpAnimation.ScaleUp) as LoadingPopUp;
            _loadingPopup.Configure("loading_screen");
        }

        // Every path ends here. OnMenuLeaving then closes the loading popup if one was opened.
        MenuManager.Instance.GotoMenu( MenuManager.HomeMenuName, MenuManager.EMenuAnimation.OLDLEFTNEWUP );
    }

    public override void OnMenuLeaving()
    {
        PopUpManager.Instance.ClosePopup(_loadingPopup);
        _loadingPopup = null;
        base.OnMenuLeaving();
    }
}

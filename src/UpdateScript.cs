/*
 * Runs the boot scene. It finds out whether content updates are needed, downloads and installs
 * them, checks the result, and then switches to the "Game" scene. Start resets runtime state,
 * starts the SDKs and analytics, and requests the bootloader localization. Once that localization
 * has loaded and the background image has faded in, CheckForUpdate logs in, or refreshes the login
 * once, and asks UpdateManager for the content packs. The InstallUpdates coroutine then downloads
 * each pack into a tmp folder and installs each one through InstallPackageAsync. It records the
 * new version in the local registry, verifies the Content folder against Manifest.json and hands
 * control to BootLoaderManager. The download and install callbacks write shared progress and
 * completion fields, and the coroutine loops poll those fields. Any failure goes through
 * UpdatesFailedCallback to a popup, and closing that popup runs CheckForUpdate again.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using DG.Tweening;
using UnityEngine.UI;
using Facebook.Unity;
using com.adjust.sdk;

public class UpdateScript : MonoBehaviour 
{
	/// <summary>
	/// Time.time of the last random tip shown. It starts at MinValue so the first call passes
	/// UpdateTips' 15-second throttle.
	/// </summary>
	private float _lastTipUpdate = float.MinValue;
	/// <summary>
	/// Cleared when UpdatesRecievedCallback reports a failure, and sent as "uptoDate" in the
	/// GameStart analytics event.
	/// </summary>
	private bool _upToDate = true;

	public ContentImage				BackgroundImageHandler;
	public GameObject 				DeviceTransferButton;
	public LocalizedTextField		DeviceTransferText;
	public GameObject				DTLoadingUI;
	public GameObject 				TopElement;
	public GameObject				BottomElement;
	public Text						VersionText;
	public GameObject 				CNCImage;
	
	private ProgressBar 			progressBar;
	public GameObject				ProgressBarGameObject;
	public Text						UpdateInfo;
	public Text						UpdateInfoDetail;

    public GameObject               ProgressBarPanel;
    public Sprite                   DownloadingBar;
    public Sprite                   InstallingBar;

    // New PopUp/InGameNotif Setup
    public GameObject CanvasContext;
    public GameObject PopupSlot;
    public GameObject NotificationSlot;

	/// <summary>
	/// Static, so a value set before this scene loads is still there when it starts. When false,
	/// OnBackgroundImageLoaded installs the packs stored in UpdateManager instead of contacting the
	/// server. It is then set back to true.
	/// </summary>
	public static bool CheckUpdateOnLoad = true;

    /// <summary>
    /// Start sets this to false when it disables screen sleep, and SwitchScene sets it to true.
    /// AllowSleep restores the system sleep setting only while it is true.
    /// </summary>
    private static bool _canSleep = true;

    public bool ApplicationIsInBackGround = false;

    /// <summary>
    /// Static, so the secondary-pack download started in SwitchScene outlives this scene. The next
    /// Start cancels it if it is still set.
    /// </summary>
    private static HTTPDownloader _backgroundDownloader = null;
    /// <summary>
    /// Limits CheckForUpdate to one login refresh per boot, so its refresh branch cannot repeat
    /// forever.
    /// </summary>
    private bool _triedRefreshLogin = false;
    /// <summary>
    /// Stays false until TurnOffCNC runs, 5 seconds after localization loads, so tips cannot
    /// overwrite the credit text shown first.
    /// </summary>
    private bool _allowTipsUpdate = false;

    /// <summary>
    /// True while the device transfer feature is open. HandleLoadingComplete then postpones the
    /// scene switch and EndUpdateSceneLoading performs it.
    /// </summary>
    private bool _EnabledDeviceTransfer;
    /// <summary>
    /// Set once content loading completes. Together with _EnabledDeviceTransfer, it tells
    /// EndUpdateSceneLoading whether to switch scenes.
    /// </summary>
    private bool _readyToSwapScene;
    private DateTime _bootStart;
    private bool _alreadyReseted;

    private static UpdateScript _instance;

    /// <summary>
    /// Percentage from 0 to 100 written by UpdateDownloadProgress and read by the download loop in
    /// InstallUpdates.
    /// </summary>
    private float _currentDownloadProgress;
    private bool _currentDownloadComplete;
    private float _currentInstallProgress;
    private bool _currentInstallComplete;
    /// <summary>
    /// Set by InstallPackageAsync on any install error or timeout. It is checked after all packs
    /// are processed, which forces the content to be uninstalled.
    /// </summary>
    private bool _installFailed;
    /// <summary>
    /// Time of the last change in download progress. The download loop uses it to detect a stalled
    /// transfer.
    /// </summary>
    private DateTime _lastDowloadProgress;
    private long _currentLengthFile;
    private long _totalLengthFile;

    public bool ShowServerInfoPopUp;

    public static UpdateScript Instance
    {
        get
        {
            return _instance;
        }
    }

    /// <summary>
    /// Returns the static and instance flags to their initial boot values. This lets the next boot
    /// start from a clean state, including CheckUpdateOnLoad and the tip throttle.
    /// </summary>
    public void ResetForReboot()
    {
        ApplicationIsInBackGround = false;
        DeviceTransferButton = null;
        _backgroundDownloader = null;
        _triedRefreshLogin = false;
        _EnabledDeviceTransfer = false;
        _readyToSwapScene = false;
        CheckUpdateOnLoad = true;
        _canSleep = true;
        _lastTipUpdate = float.MinValue;
        _upToDate = true;
        _alreadyReseted = false;
        _allowTipsUpdate = false;
    }

    void Awake()
    {
		// Clears the stored "retryServerET" preference each time this scene object awakes.
		PlayerPrefs.SetString("retryServerET", string.Empty);
        ApplicationIsInBackGround = false;
    }

    private void CallFBInit()
    {
        // Starts the Facebook SDK. OnInitComplete activates the app once initialization finishes.
        FB.Init(OnInitComplete, OnHideUnity);
    }

    private void OnInitComplete()
    {
        FB.ActivateApp();

        Debug.Log("Facebook init completed");
    }


    private void OnHideUnity(bool isGameShown)
    {
        Debug.Log("Is game showing? " + isGameShown);
    }

    /// <summary>
    /// Runs once per fade because it unsubscribes first. It either performs a full server check or
    /// resumes installing the packs stored in UpdateManager.
    /// </summary>
    private void OnBackgroundImageLoaded()
    {
        BackgroundImageHandler.OnImageFinishedFading -= OnBackgroundImageLoaded;

        if ( CheckUpdateOnLoad )
        {
            CheckForUpdate();
        }
        else
        {
            try
            {
                // InstallUpdates receives the list and URL as arguments, so clearing the stored
                // fields on the next lines does not affect the running coroutine.
                StartCoroutine( InstallUpdates( UpdateManager.Instance.PersistentPackToInstall, UpdateManager.Instance.PersistentCDNUrl ) ) ;
                UpdateManager.Instance.PersistentPackToInstall = null;
                UpdateManager.Instance.PersistentCDNUrl = null;
            }
            catch ( Exception ex )
            {
                Debug.LogWarning( "Error Occured during updates : '" + ex.Message + "'" );
            }
        }

        // We use a static bool here as this script is kept insiad of starting alwayss
        CheckUpdateOnLoad = true;
    }

    // Use this for initialization
	void Start ()
    {
        // Start tears down leftovers from any earlier game session before the update flow begins.
        MazeScript.UnloadMaze();

        ImageManager.Instance.Reset(); // MAKE SURE THIS IS CALLED AFTER THE UPDATEMANAGER'S INIT SEQUENCE!

        _EnabledDeviceTransfer = false;
        _readyToSwapScene = false;
        DeviceTransferButton.SetActive(false);

        HeapManager.HeapRoots.Clear();

        // Cancels a secondary-pack download left running by an earlier SwitchScene, so it does not
        // write into tmp while packs are installed.
        if ( _backgroundDownloader != null )
        {
            _backgroundDownloader.CancelAsync();
            _backgroundDownloader = null;
        }

		// Scales the bottom bar by the height/width ratio. A ratio of 4:3 or less gives 0.6, 16:9
		// or more gives 1, and values between interpolate. For example, a ratio of 1.5 gives t ≈
		// 0.375 and a scale of 0.75.
		float aspectRatio = (float)Screen.height / (float)Screen.width;
		float minAspectRatio = (4f/3f);
		float maxAspectRatio = (16f/9f);
		float t = (aspectRatio - minAspectRatio) / (maxAspectRatio - minAspectRatio);
		float barScale = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(t));
        NotificationsHandler.Instance.ResetBadgesOnIcon();
        BottomElement.transform.localScale = new Vector3(barScale, barScale, 1f);

        // Setup version text
        int contentVersion = UpdateManager.Instance.CurrentContentVersion;
		// Produces text such as "v<client version>/<content version>/P".
		VersionText.text = "v" + UpdateManager.CLIENT_VERSION.Trim() + "/" + contentVersion + "/P";

        // Keeps the boot screen at 10 fps. The rate is raised to 60 while a download runs and
        // dropped back when it completes.
        FrameRateController.Instance.Mode = FrameRateMode.Fixed;
        FrameRateController.Instance.FrameRateTarget = 10;

        _instance = this;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        _canSleep = false;
		
        // Subscribes before loading, so the callback cannot fire before a handler is attached.
        LocalizationManager.Instance.BootLoaderLocLoadedCallback += this.BootLoaderLocLoaded;
        LocalizationManager.Instance.LoadBootLoaderLoc();

        CallFBInit();

        Adjust.start( new AdjustConfig("YOUR_ADJUST_APP_TOKEN", AdjustEnvironment.Production) );

        PoolManager.Instance.DestroyAll(true, true);
        AnalyticsManager.Instance.InitAnalytics();
        AnalyticsManager.Instance.BeginTimedEvent("GameBoot");
		// A device status of 1 is reported as rooted.
		int rootStatus = DeviceChecker.DeviceStatus();
		AnalyticsManager.Instance.TrackDesign("DeviceCheck", new string[]{"rooted", (rootStatus == 1).ToString() });
        // Player signed up
        if(!File.Exists(Application.persistentDataPath + "/GameSave.wtf"))
        {
            AnalyticsManager.Instance.TrackDesign("FirstBoot");
        }

        progressBar = ProgressBarGameObject.GetComponent<ProgressBar>();

        // Binds popups and in-game notifications to this scene's canvas slots, so error popups
        // shown later have somewhere to appear.
        PopUpManager.Instance.BindToScene(CanvasContext, PopupSlot);
        InGameNotificationsManager.Instance.BindToScene(NotificationSlot);

        GSSManager.Instance.Init();
        AnalyticsManager.Instance.LogAdjust("StartGame", null, -1);
        AnalyticsManager.Instance.TrackDesign("AppStart");
    }

    /// <summary>
    /// The Google Play handlers below only log connection and player events.
    /// </summary>
    private void GoolgePlayerConnect()
    {
        Debug.Log("GPGS :: player connected");
    }

    private void GoogleStatusChanged(GPConnectionState obj)
    {
        Debug.Log("GPGS STATUS :: " + obj);
    }

    private void GooglePlayerLoaded(GooglePlayerTemplate obj)
    {
        if (obj != null)
        {
            Debug.Log("Loaded player :: " + obj.name);   
        }
        else
        {
            Debug.Log("Loaded null player"); 
        }
    }

    private void ConnectedToGooglePlay(GooglePlayConnectionResult obj)
    {
        Debug.Log("GPGS : on connection result");
         
        if (obj.code == GooglePlayConnectionResult.CommonStatusCodes.SUCCESS)
        {
            Debug.Log("Connection success to google play");
        }
        else
        {
            Debug.Log("Connection fail to GP :: " + obj.code);
        }
    }

    /// <summary>
    /// Marks the transfer feature as open and hides its button. EndUpdateSceneLoading is passed as
    /// the callback for when the feature ends.
    /// </summary>
    public void OpenDeviceTransfer()
    {
        _EnabledDeviceTransfer = true;
        DeviceTransferButton.SetActive(false);
		DeviceTransferManager.Instance.LaunchFeature(EndUpdateSceneLoading);
    }

	/// <summary>
	/// If content finished loading while the transfer was open, HandleLoadingComplete skipped the
	/// scene switch, so the switch happens here. Otherwise the button is shown again. Both flags
	/// are reset in either case.
	/// </summary>
	private void EndUpdateSceneLoading(object obj)
	{
        if ( _readyToSwapScene && _EnabledDeviceTransfer )
        {
            InitializeSceneSwitch();
        }
        else if ( DeviceTransferButton != null )
        {
            DeviceTransferButton.SetActive(true);
        }

        _EnabledDeviceTransfer = false;
        _readyToSwapScene = false;
	}

    void OnDestroy()
    {
        _instance = null;
    }
	
	/// <summary>
	/// Displays tips under three gates: tips must be allowed, 15 seconds must have passed since the
	/// last tip, and the text field must exist.
	/// </summary>
	public void UpdateTips()
	{
        if (!_allowTipsUpdate)
        {
            return;
        }

		if ( Time.time - _lastTipUpdate < 15f )
		{
			return;
		}

        if (UIComponentManager.Instance.TipsText == null )
        {
            return; 
        }

        // Without a save file, the install message is shown. The throttle timestamp is not
        // updated, so this message is rewritten on every call.
        if (!File.Exists(Application.persistentDataPath + "/GameSave.wtf"))
        {
            UIComponentManager.Instance.TipsText.text = LocalizationManager.Instance.Localize("install_message");                              
            UIComponentManager.Instance.TipsText.GetComponent<BestFitStaticFont>().UpdateSize();
        }
        else
        {
            _lastTipUpdate = Time.time;
            // Lookup tips randomly
            int maxTipTest = 26;

            // Random.Range with integers excludes the upper bound, so the key is one of "tip_0" to
            // "tip_25".
            int tip = UnityEngine.Random.Range(0, maxTipTest);  
            string tipsText = string.Format("<color=#948143>{0}</color>\n\n{1}",LocalizationManager.Instance.Localize("tips"),LocalizationManager.Instance.Localize("tip_"+tip));
            UIComponentManager.Instance.TipsText.text = LocalizationManager.Instance.PrettyPrint(tipsText);                              
            UIComponentManager.Instance.TipsText.GetComponent<BestFitStaticFont>().UpdateSize();
        }

        UIComponentManager.Instance.TipsText.gameObject.SetActive(true);
	}

	void HandleOnUserFailedToLogInEvent (string err)
	{
        AnalyticsManager.Instance.TrackDesign("SocialConnectGPGS", new string[]{"success", "false"});
        MenuManager.Instance.PlayMenuMusic(true);
	}

    /// <summary>
    /// Unsubscribes so it runs once. It then waits for the background fade before starting the
    /// update check.
    /// </summary>
    private void BootLoaderLocLoaded(object obj, EventArgs e)
    {
        LocalizationManager.Instance.BootLoaderLocLoadedCallback -= this.BootLoaderLocLoaded;

		// Hook to BackgroundImageLoad,
		if (!BackgroundImageHandler.ImageLoadedAndFaded)
		{
			BackgroundImageHandler.OnImageFinishedFading += this.OnBackgroundImageLoaded;
		}
		else
		{
			OnBackgroundImageLoaded();
		}

        // These labels are set after OnBackgroundImageLoaded. If the image had already faded, that
        // call may already have started CheckForUpdate, so these lines then overwrite the status
        // text.
        DeviceTransferText.LocalizedText = "updatescene_devicetransfer_button";

        progressBar.Value = 0.0f;
        UpdateInfo.text = LocalizationManager.Instance.Localize("check_update_connection_info");
        UpdateInfoDetail.text = string.Empty;

        if ( CNCImage != null ) CNCImage.SetActive(true);
        PrettyPrintCNCText();
        // The credit image stays visible for 5 seconds, after which TurnOffCNC hides it and
        // enables tips.
        DOVirtual.DelayedCall(5f, TurnOffCNC);
    }

    /// <summary>
    /// Writes the credit lines into TipsText. UpdateTips replaces them once tips are allowed.
    /// </summary>
    private void PrettyPrintCNCText()
    {
        string tipsText = string.Format("\n<color=#948143>{0}</color>\n{1}", LocalizationManager.Instance.Localize("$credits_friendly_support :"),
                                                                                LocalizationManager.Instance.Localize("Centre National du Cinéma et de l’Image Animée."));
        UIComponentManager.Instance.TipsText.text = LocalizationManager.Instance.PrettyPrint(tipsText);
        UIComponentManager.Instance.TipsText.GetComponent<BestFitStaticFont>().UpdateSize();
    }

    private void TurnOffCNC()
    {
        if (CNCImage != null) CNCImage.SetActive(false);
        _allowTipsUpdate = true;
        UpdateTips();
    }

    /// <summary>
    /// Chooses one of three steps. Without a session token it logs in. If the device login needs
    /// syncing and no refresh has been tried, it refreshes the login. Otherwise it checks for
    /// updates. The login callbacks call this method again, so one boot can pass through it more
    /// than once.
    /// </summary>
    public void CheckForUpdate()
    {
        // Reset on every call, so the duration reported at GameStart counts from the last call.
        _bootStart = DateTime.UtcNow;
		UpdateTips();
      
        ConfigRegistry reg = UpdateManager.GetLocalRegistry();

        if ( reg.Session == null || string.IsNullOrEmpty( reg.Session.SessionToken ) )
        {
            Debug.Log( "Run Login" );
            ServerCommandManager.Instance.Login( UserLoginCallback_NewBackend );
        }         
        else if (Utils.IsLoginSynchedWithDevice() && !_triedRefreshLogin )
        {
            string login = Utils.GetDeviceLogin();
            Debug.Log( "Update login from : " + reg.UserId + " to : " + login );
            ServerCommandManager.Instance.UpdateLogin(UpdateLoginComplete);
        }
        else
        {
            Debug.Log( "Run Syncs" );
            AnalyticsManager.Instance.TrackUser(UpdateManager.GetLocalRegistry().UserId);
            UpdateManager.Instance.CheckUpdates(UpdatesRecievedCallback, UpdatesFailedCallback, false);
        }
    }

    /// <summary>
    /// Ignores the result. Setting the flag makes the next CheckForUpdate go on to the update check
    /// even if the refresh failed.
    /// </summary>
    void UpdateLoginComplete( RequestResultType status, string error )
    {
        _triedRefreshLogin = true;
        CheckForUpdate();
    }

    /// <summary>
    /// After a successful login, CheckForUpdate runs again and now finds a session. A failure is
    /// shown through the normal error popup.
    /// </summary>
    void UserLoginCallback_NewBackend( RequestResultType status, string error )
    {
        if ( status == RequestResultType.Success )
        {
            CheckForUpdate();
            AnalyticsManager.Instance.TrackUser(Utils.GetLogin());
        }
        else
        {
            UpdatesFailedCallback(error, false);
        }
    }

    /// <summary>
    /// Also called with success false and null packs when a download stalls but the boot data is
    /// still recent. The &amp;&amp; below skips the Count check in that case, and InstallUpdates
    /// goes straight to verifying content.
    /// </summary>
    void UpdatesRecievedCallback(bool success, List<KeyValuePair<int, string>> packsToInstall, string CDNUrl)
    {
        if ( UpdateManager.GetLocalRegistry().ServerBootData.version.DeviceTransferEnabled )
        {
            DeviceTransferButton.SetActive(true);
        }

        if ( !success )
        {
            _upToDate = false;
        }

        // A successful check with nothing to install still stamps LastUpdate in the registry.
        if ( success && packsToInstall.Count == 0 )
        {
            ConfigRegistry reg = UpdateManager.GetLocalRegistry();
            reg.LastUpdate = DateTime.UtcNow;
            UpdateManager.UpdateLocalRegistry( reg );
        }
        
        StartCoroutine( InstallUpdates( packsToInstall, CDNUrl ) );
    }

    /// <summary>
    /// Expects reasons of the form "code:message". For example, "5:Connection Timeout" gives
    /// errCode "5" and formats it into the localized error text. A reason without a colon keeps
    /// errCode "0", shows the raw reason and falls to the default popup.
    /// </summary>
    void UpdatesFailedCallback(string reason, bool needClientUpdate)
    {
        int colonIndex = reason.IndexOf( ":" );
        string errCode = "0";

        if ( colonIndex != -1 )
        {
            errCode = reason.Substring( 0, colonIndex );
            UpdateInfo.text = String.Format( LocalizationManager.Instance.Localize( "bootloader_errcode" ), errCode );
        }
        else
        {
            UpdateInfo.text = reason;
        }

        // if code is 14 (TimeCheat), display TimeCheat Popup instead of regular one
        if( errCode == "14" ) 
        { 
            ShowErrorPopUp( int.Parse( errCode ) );
            AnalyticsManager.Instance.TrackErrorEvent( GameAnalyticsSDK.GAErrorSeverity.Info, errCode, reason );
            return;
        }
        else
        {
            // When the client itself needs updating, UpdateManager's popup replaces the retry
            // popup.
            if ( needClientUpdate )
            {
                UpdateManager.Instance.ShowClientUpdatePopUp();
            }
            else
            {
                ShowErrorPopUp( int.Parse( errCode ) );
            }
			
			AnalyticsManager.Instance.TrackErrorEvent( GameAnalyticsSDK.GAErrorSeverity.Critical, errCode, reason );
		}

		AnalyticsManager.Instance.TrackDesign("UpdateFailed", new string[]{"errCode", errCode.ToString(), "reason", reason});
    }

    /// <summary>
    /// Maps an error code to a localization key prefix. The message popup adds "_title" and
    /// "_body", so code 6 shows "error_corrupt_content_title" with an OK button. Closing either
    /// popup calls CheckForUpdate, which makes every error popup a retry.
    /// </summary>
    private void ShowErrorPopUp( int errCode )
    {
        string title = string.Empty;
        string button = "retry_button";

        switch( errCode )
        {
            case 5: // Timeout error
			case 105: // Timeout on fetch
                title = "error_connection_timeout";
                break;
            case 6: // Corrupt Content
                title = "error_corrupt_content";
                button = "ok_button";
                break;
            case 13: // Could not download file. Needs special retry button if bootdata is too old to update from.
                title = "error_download_failed";
                break;
            case 14: // TimeCheat Error
                title = "TimeCheat";
                break;
            case 1000: // Signups Disabled
                title = "signup_notallowed";
                break;
            default:
                title = "need_connection";
                break;
        }

        MessagePopUp popUp = null;
        TimeCheatPopUp tcPopUp = null;

        if( title == "TimeCheat" )
        {
            tcPopUp = PopUpManager.Instance.PushPopup( "TimeCheatErrorPopUp", 0.0f, PopUpManager.EPopUpAnimation.ScaleUp ) as TimeCheatPopUp;
            tcPopUp.SetRefTime( UpdateManager.serverTime );
            tcPopUp.PopUpClosed += HandlePopUpClosed;
        }
        else
        {
            popUp = PopUpManager.Instance.ShowMessage( title + "_title", title + "_body", button, -1, PopUpManager.EPopUpAnimation.ScaleUp );
            popUp.PopUpClosed += HandlePopUpClosed;
        }
    }

    /// <summary>
    /// Retries the whole flow from login and the update check.
    /// </summary>
    public void HandlePopUpClosed( object sender )
    {
        CheckForUpdate();
    }

    /// <summary>
    /// Downloads every pack, then installs every pack, then verifies the Content folder. Every
    /// failure path ends with UpdatesFailedCallback and yield break. The success path starts
    /// BootLoaderManager.LoadContent.
    /// </summary>
    public IEnumerator InstallUpdates( List<KeyValuePair<int, string>> packsToInstall, string CDNUrl )
    {
        yield return null; // this is just to avoid compiler warnings

        // installFolder is relative and used with FileManager.SaveTextFile. downloadFolder is its
        // absolute form under persistentDataPath and used with File and Directory calls.
        string installFolder = "tmp";
        string downloadFolder = Path.Combine( Application.persistentDataPath, installFolder );
		string contentFolder = Path.Combine( Application.persistentDataPath, "Content" );

        LoadingAnimScript loadingAnim = UIComponentManager.Instance.LoadingAnim.GetComponent<LoadingAnimScript>();

        // With no packs, both loops are skipped, but the manifest check below still runs.
        if ( packsToInstall != null && packsToInstall.Count > 0 )
        {
            if ( string.IsNullOrEmpty( CDNUrl ) )
            {
                Debug.Log( "ERROR : CDN URL not valid." );
            }

            // Preset progress bar so we dont see a pop
            progressBar.Value = 0;
            progressBar.gameObject.GetComponent<Image>().sprite = DownloadingBar;
            UpdateInfoDetail.text = string.Empty;
            // Show progress bar
            ProgressBarPanel.SetActive(true);

            int downloadedFiles = 0;

            // Create temp download folder if necessary
            if ( !Directory.Exists( downloadFolder ) )
            {
                Directory.CreateDirectory( downloadFolder );
            }

            // start download loading anim
            loadingAnim.ManualMode = true;

            // The version written to the registry after install is the key of the last entry in
            // the list.
            KeyValuePair<int, string> latest = packsToInstall[packsToInstall.Count-1];
            int installedVersion = latest.Key;
            
            foreach ( KeyValuePair<int, string> kvp in packsToInstall )
            {
                _currentDownloadComplete = false;
                _currentDownloadProgress = 0f;

                int version = kvp.Key;
                string file = kvp.Value;  

                DateTime dlStartTime = DateTime.UtcNow;

                // A ".ready" marker is written after a pack downloads fully. If both the marker
                // and the pack exist, the download is skipped, which lets an interrupted boot
                // resume.
                string checkFile = file.Replace(".jnk", ".ready");

                if (!File.Exists(downloadFolder+checkFile) || !File.Exists(downloadFolder+file))
                {
                    // Removes a marker whose pack is missing, so it cannot vouch for a pack that
                    // is about to be downloaded again.
                    if(File.Exists(downloadFolder+checkFile))
                    {
                        File.Delete(downloadFolder+checkFile);
                    }

                    using ( HTTPDownloader hd = new HTTPDownloader() )
                    {
                        _currentLengthFile = 0;
                        _totalLengthFile = 0;

                        hd.DownloadFileCompleted += UpdateDownloadComplete;
                        hd.DownloadProgressChanged += UpdateDownloadProgress;

                        Debug.Log("Downloading file: " + CDNUrl+file);

                        _lastDowloadProgress = DateTime.UtcNow;

                        try 
                        {
                            // The "fullInstall" tag is true when the first pack's name contains
                            // "Snapshot".
                            AnalyticsManager.Instance.BeginTimedEvent("ContentUpdate", new string[]{"version", installedVersion.ToString(), "fullInstall",packsToInstall[0].Value.Contains("Snapshot").ToString()});                              
                            FrameRateController.Instance.Mode = FrameRateMode.Fixed;
                            FrameRateController.Instance.FrameRateTarget = 60; 
                            // Only synchronous start errors reach the catch. Completion is
                            // signalled through UpdateDownloadComplete, which the loop below waits
                            // for.
                            hd.StartDownloadAsync( CDNUrl + file, downloadFolder + file, 1);
                        }
                        catch ( Exception ex )
                        {
                            AnalyticsManager.Instance.TrackErrorEvent(GameAnalyticsSDK.GAErrorSeverity.Error, "FailContentDownload", ex.Message);
                            Debug.LogWarning( "DownloadFileAsync Failed : " + ex.Message );
                        }

                        // Polls every 0.1 s, animating the loader and updating tips, overall
                        // progress and the stall timeout.
                        while ( _currentDownloadComplete == false )
                        {
                            yield return new WaitForSeconds(.1f);
                            loadingAnim.UpdateFrame();

                            UpdateTips();

                            // Completed files plus the current file's fraction, divided by the
                            // pack count. For example, 2 of 4 done with the current file at 50%
                            // gives (2 + 0.5) / 4 = 0.625.
                            float percent = ( downloadedFiles + ( _currentDownloadProgress * 0.01f ) ) / packsToInstall.Count;
                            progressBar.Value = percent;


                            DateTime tUTCnow = DateTime.UtcNow;
                            TimeSpan elapsedSinceLastProgress = new TimeSpan( tUTCnow.Ticks - _lastDowloadProgress.Ticks );

                            // After 10 s without progress, a countdown of 15 minus the elapsed
                            // seconds is shown. At 12 s it shows 3. The int cast truncates, so
                            // cancellation happens once about 16 s have passed and remaining
                            // reaches -1.
                            if ( elapsedSinceLastProgress.TotalSeconds >= 10 )
                            {
                                int remaining = (int)(15.0 - elapsedSinceLastProgress.TotalSeconds);
                                UpdateInfo.text = String.Format( LocalizationManager.Instance.Localize( "bootloader_timeout" ), Mathf.Max( 0, remaining ) );

                                // Cancel because of timeout
                                if ( remaining <= -1 )
                                {
                                    ProgressBarPanel.SetActive( false );
                                    hd.DownloadFileCompleted -= UpdateDownloadComplete;
                                    hd.DownloadProgressChanged -= UpdateDownloadProgress;
                                    hd.CancelAsync();

                                    // If the stored boot data is recent enough, the stall is
                                    // reported as a failed update and the game boots with its
                                    // existing content. Otherwise error 5 shows the timeout popup.
                                    if ( UpdateManager.IsBootDataRecentEnough() )
                                    {
                                        UpdatesRecievedCallback( false, null , null );
                                    }
                                    else
                                    {
                                        UpdatesFailedCallback( "5:Connection Timeout", false);
                                    }
                                    yield break;
                                }
                            }
                            else
                            {
                                UpdateInfo.text = String.Format( LocalizationManager.Instance.Localize( "bootloader_loading_percent" ), (int)(percent * 100f) );
                                // Sizes are converted from bytes to MB by dividing by 1048576. The
                                // file counter shows the file in progress, numbered from 1.
                                UpdateInfoDetail.text = string.Format( "v{0} - ({1:0.00} / {2:0.00} Mb) - {3}/{4}", version, (_currentLengthFile / 1048576.0f), (_totalLengthFile / 1048576.0f),  downloadedFiles+1, packsToInstall.Count );
                            }
                        }

                        hd.DownloadFileCompleted -= UpdateDownloadComplete;
                        hd.DownloadProgressChanged -= UpdateDownloadProgress;

                        FileInfo info = new FileInfo( downloadFolder + file );

                        // If the target file is missing or empty, the same path with ".0" appended
                        // is checked instead.
                        if ( !info.Exists || info.Length == 0 )
                        {
                            info = new FileInfo( downloadFolder + file +".0" );
                        }

                        if (!info.Exists || info.Length == 0)
                        {
                            UpdatesFailedCallback( "13: Could not download file :" + file, false);
                            yield break;
                        }
                        else 
                        {
                            // The marker is written only after a non-empty file is confirmed, so
                            // the skip check above trusts only complete downloads.
                            FileManager.Instance.SaveTextFile(installFolder+checkFile, "Dowloaded " + DateTime.UtcNow.ToString());
                        }
                    }
                }

                // Packs skipped because of their marker also count, which keeps the progress
                // fraction correct.
                ++downloadedFiles;

                Debug.Log( string.Format( "{0} downloaded in {1:0.00} seconds", file, (DateTime.UtcNow - dlStartTime).TotalSeconds ) );
            }
            
            progressBar.Value = 1.0f;

            yield return new WaitForSeconds( 0.1f );
            
            int installedFiles = 0;

            // Preset progress bar so we dont see a pop
            progressBar.Value = 0;
            progressBar.gameObject.GetComponent<Image>().sprite = InstallingBar;

            // Make sure Content folder exists
            if (!Directory.Exists(contentFolder))
            {
                Directory.CreateDirectory(contentFolder);
            }

            // Reset before the install loop. Any pack that fails sets it, but the loop still
            // installs the remaining packs.
            _installFailed = false;
            bool isOutOfFTU = false;

            foreach ( KeyValuePair<int, string> kvp in packsToInstall )
            {
                int version = kvp.Key;
                string file = kvp.Value;

                UpdateInfoDetail.text = String.Format( "(v{0} - {1}/{2})" , version, installedFiles+1, packsToInstall.Count );
                Debug.Log("Installing file: " + downloadFolder+file);

                _currentInstallProgress = 0.0f;
                _currentInstallComplete = false;
                try 
                {
                    // The try only catches errors raised when the coroutine starts. Later errors
                    // are recorded in _installFailed.
                    StartCoroutine(InstallPackageAsync(downloadFolder+file));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("Error Installing Package In Coroutine: " + ex.Message);
                }

                // Waits until InstallPackageAsync sets _currentInstallComplete, which it does on
                // success, failure and timeout alike.
                while ( _currentInstallComplete == false )
                {
                    yield return new WaitForSeconds(.0066f);
                    loadingAnim.UpdateFrame();

                    UpdateTips();

                    float percent = ( installedFiles + Mathf.Clamp01( _currentInstallProgress ) ) / packsToInstall.Count;
                    progressBar.Value = percent;
                    UpdateInfo.text = String.Format( LocalizationManager.Instance.Localize( "bootloader_installing_percent" ), (int)(percent * 100f) );
                }

                // Becomes true if any pack name contains "Snapshot", "Secondary" or "Update". The
                // registry stores the negation as IsFTUVersion, which makes SwitchScene fetch the
                // secondary pack in the background.
                isOutOfFTU |= kvp.Value.Contains( "Snapshot" ) || kvp.Value.Contains( "Secondary" ) || kvp.Value.Contains("Update");

                ++installedFiles;
            }    

            // stop download loading anim and go back to standard mode
            loadingAnim.ManualMode = false;

            // Deletes the downloaded packs and their markers once all are installed.
            CleanupFolder(downloadFolder);   
            
            progressBar.Value = 1.0f;
            UpdateInfo.text = LocalizationManager.Instance.Localize( "bootloader_checking" );
            yield return null;
            
            ConfigRegistry reg = UpdateManager.GetLocalRegistry();

            // The registry is updated even if an install failed. The check below then uninstalls
            // all content when a failure occurred.
            reg.InstalledContentVersion = installedVersion;
            reg.IsFTUVersion = isOutOfFTU == false;
            reg.LastUpdate = DateTime.UtcNow;
            UpdateManager.UpdateLocalRegistry( reg );

            ProgressBarPanel.SetActive( false );
        }

        // Runs on every boot, with or without packs. On a failure it removes all content and the
        // temporary files and reports error 6. Closing that popup runs CheckForUpdate again, which
        // can then reinstall the content.
        if (_installFailed || !CheckManifestAndCleanContentFolder())
        {
            UpdateInfo.text = LocalizationManager.Instance.Localize("bootloader_clean_up");
			yield return null;			
			UpdateManager.UninstallAllContent();
			CleanupFolder(downloadFolder);
			UpdatesFailedCallback("6:Corrupt Content", false);
			yield break;
        }   
		else
		{
			UpdateInfo.text = LocalizationManager.Instance.Localize("bootloader_loading");
            yield return null;
			
			AnalyticsManager.Instance.LogAdjust("InstallGameContentSuccess");
			
			// begin loading now
			BootLoaderManager.Instance.LoadContent( HandleLoadingComplete, true );
		}
    }

	
	/// <summary>
	/// Deletes only the files directly inside the folder, not those in subfolders. A file that
	/// cannot be deleted is logged and skipped.
	/// </summary>
	static private void CleanupFolder(string downloadFolder)
	{
		// delete update files if needed
		if (Directory.Exists(downloadFolder))
		{
			foreach (string file in Directory.GetFiles(downloadFolder))
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception e)
				{
					Debug.LogWarning("Error trying to erase \"" + file + "\" : " + e.Message);
				}
			}
		}
	}

    /// <summary>
    /// Returns false if Manifest.json is missing or any listed file is absent or has a size
    /// different from the entry's l value. Every entry is checked, so all mismatches are logged.
    /// </summary>
    private bool CheckManifestAndCleanContentFolder()
    {
        var manifest = FileManager.Instance.GetJSONObject<ManifestGenerator.Manifest>("Manifest.json");

        bool result = true;

        if ( manifest != null )
        {
            HashSet<string> compareFiles = new HashSet<string>();

            // Manifest.wtf is kept even though it is not size-checked. The expected paths use "/"
            // so they match the normalized paths in DetroyAllFilesNotInManifest.
            compareFiles.Add( Application.persistentDataPath + "/Content/Manifest.wtf" );

            foreach ( var entry in manifest.entries )
            {
                if ( entry.file == "Manifest.wtf" ) continue;

                string pathTocheck = Application.persistentDataPath + "/Content/" + entry.file;
                FileInfo info = new FileInfo( pathTocheck );

                if ( !info.Exists || info.Length != entry.l )
                {
                    Debug.LogWarning( "Manifest inconsitency : " + pathTocheck );

                    if ( !info.Exists )
                    {
                        Debug.LogWarning( "file doesn't exist" );
                    }
                    else
                    {
                        Debug.LogWarning( "file length is different : " );
                    }
                    result = false;
                }

                compareFiles.Add( pathTocheck );
            }

            // DOUBLE CHECK THAT THERE ARE NO ADDITIONAL FILE FROM OLD INSTALLS			
            DetroyAllFilesNotInManifest(compareFiles, Application.persistentDataPath + "/Content");
        }
        else
        {
            Debug.LogWarning("Manifest missing");
            result = false;
        }


        return result;        
    }

    /// <summary>
    /// Recurses into every subfolder and deletes the files whose paths are not in the set.
    /// Backslashes are turned into "/" before the lookup. Directories themselves are never removed.
    /// </summary>
    void DetroyAllFilesNotInManifest(HashSet<string> files, string folder)
    {
        foreach (string f in Directory.GetFiles(folder))
        {
            string fPath = f.Replace("\\", "/");
            if (!files.Contains(fPath))
            {
                Debug.Log("File removed : " + fPath);
                File.Delete(f);
            }
        }

        foreach (string f in Directory.GetDirectories(folder))
        {
            DetroyAllFilesNotInManifest(files, f);
        }
    }

    /// <summary>
    /// Installs a single pack. It reports progress through _currentInstallProgress and failure
    /// through _installFailed, and always sets _currentInstallComplete at the end.
    /// </summary>
    private IEnumerator InstallPackageAsync(string filepath)
    {
        Installer inst = new Installer();
        Exception ex = null;
        bool ended = false;

        // Allows 300 s before the first progress report. After that, each change in progress
        // pushes the deadline to 60 s later, so only a stalled install times out.
        long timeOutTick = DateTime.UtcNow.AddSeconds(300).Ticks;

        inst.InstallCompleteEvent += (sender, res, e) =>
                                     {
                                         if (res != Installer.ActionResult.Success)
                                         {
                                             _installFailed = true;
                                             Debug.LogWarning("Install Failed :" + res.ToString());
                                         }
                                         ended = true;
                                     };

        inst.ProgressEvent += (sender, val) =>
                              {
                                  if(_currentInstallProgress != val)
                                  {
                                      timeOutTick = DateTime.UtcNow.AddSeconds(60).Ticks;
                                  }
                                  _currentInstallProgress = val;
                              };
        // The handler returns true for every trigger the installer raises.
        inst.TriggerEvent    += (sender, e) => true;

        // A random name under the temporary cache gives each install its own scratch path.
        string tempPath = Application.temporaryCachePath + "/" + Path.GetRandomFileName();
        try
        {
            try
            {
                // A failure to open the bundle or start the install ends the wait at once and
                // marks the install as failed.
                inst.openBundle(filepath, tempPath, false, "", false);
                inst.startInstall();
            }
            catch(Exception e)
            {
                _installFailed = true;
                Debug.LogWarning("installer exeception: " + e.Message);
                ex = e;
                ended = true;
            }

            // Checks the deadline once per frame until the completion event sets ended.
            while (!ended)
            {
                yield return null;

                if (DateTime.UtcNow.Ticks > timeOutTick)
                {
                    _installFailed = true;
                    Debug.LogWarning("installer timed out");
                    break;
                }
            }
        }
        finally
        {
            // Because this is a finally block, the bundle file is closed after success, failure,
            // timeout or the coroutine being stopped.
            inst.closeFile();
            inst = null;
        }

        _currentInstallComplete = true;
    }

    /// <summary>
    /// Converts bytes to a percentage from 0 to 100: 512 of 2048 gives 25. The timestamp moves only
    /// when the value changes, so repeated identical reports still count toward the stall timeout.
    /// </summary>
    public void UpdateDownloadProgress( object sender, long read, long total )
    {
        float percent = ( ( float )read / ( float )total ) * 100;

        if ( _currentDownloadProgress != percent )
        {
            _currentDownloadProgress = percent;
            _lastDowloadProgress = DateTime.UtcNow;

            _currentLengthFile = read;
            _totalLengthFile = total;
        }
    }

    /// <summary>
    /// Drops the frame rate back to the boot setting of 10 and releases the download loop.
    /// </summary>
    public void UpdateDownloadComplete( object sender )
    {
        FrameRateController.Instance.Mode = FrameRateMode.Fixed;
        FrameRateController.Instance.FrameRateTarget = 10; 
        _currentDownloadComplete = true;
        AnalyticsManager.Instance.EndTimedEvent("ContentUpdate");                            
    }

    /// <summary>
    /// The scene switches immediately only when no transfer is open and no popup is showing. During
    /// a transfer, EndUpdateSceneLoading switches later because _readyToSwapScene is now true.
    /// </summary>
    private void HandleLoadingComplete( object sender, EventArgs e )
    {
        if ( DeviceTransferButton != null )
        {
            DeviceTransferButton.SetActive(false);
        }

        _readyToSwapScene = true;

        BootLoaderManager.Instance.LoadingComplete -= this.HandleLoadingComplete;

        if ( !_EnabledDeviceTransfer && PopUpManager.Instance.CurrentPopUp == null )
        {
            InitializeSceneSwitch();
        }
    }

    /// <summary>
    /// When ShowServerInfoPopUp is set, an info popup is shown first and closing it calls this
    /// method again with the flag cleared. Otherwise the screen fades to black over 0.4 s and
    /// SwitchScene runs.
    /// </summary>
    private void InitializeSceneSwitch()
    {
        if ( ShowServerInfoPopUp )
        {
            MessagePopUp popUp = PopUpManager.Instance.ShowMessage( "parseisgoingdown_title", "parseisgoingdown_body", "ok", -1, PopUpManager.EPopUpAnimation.ScaleUp );
            popUp.ValidateButtonCloses = true;
            popUp.PopUpClosed += CallSwitchScene;
        }
        else
        {
            UIComponentManager.Instance.AlphaFading.FadeFromTo( new Color( 0.0f, 0.0f, 0.0f, 0.0f ), new Color( 0.0f, 0.0f, 0.0f, 1.2f ), 0.4f, SwitchScene, false );
        }
    }

    private void CallSwitchScene( object sender )
    {
        ShowServerInfoPopUp = false;

        InitializeSceneSwitch();
    }

    /// <summary>
    /// Static so the progress handler is created once, on first use, and the same delegate is
    /// attached on every later boot.
    /// </summary>
    private static HTTPDownloader.ProgressChangedHandler ddq;

    /// <summary>
    /// Re-enables sleep after a 5 s delay and loads the "Game" scene. For an FTU install, it first
    /// starts a background download of the matching secondary pack unless its ready marker already
    /// exists.
    /// </summary>
    private void SwitchScene()
    {     
        AnalyticsManager.Instance.EndTimedEvent("GameBoot");

        _canSleep = true;

        if ( UpdateManager.GetLocalRegistry().IsFTUVersion )
        {
            ConfigRegistry reg = UpdateManager.GetLocalRegistry();
            string secondaryFile = string.Format( "/Secondary{0}_{1}.jnk", reg.InstalledContentVersion, UpdateManager.Instance.PlatformString );

			// Uses the same ".jnk" to ".ready" naming as InstallUpdates. The marker written by
			// OnDownloadFileCompleted lets a later install skip downloading this pack again.
			if (!File.Exists(Application.persistentDataPath + "/tmp" + secondaryFile.Replace(".jnk", ".ready")))
			{
				DateTime dlStart = DateTime.MinValue;

				_backgroundDownloader = new HTTPDownloader();
				_backgroundDownloader.ProgressionReportFrequency = 5;
				_backgroundDownloader.DownloadProgressChanged += ddq 
					?? (ddq = (sender, currentLength, totalLength ) =>
					   {
						  // Integer percentage: currentLength * 100 / totalLength.
						  Debug.Log("Download progress : " + currentLength * 100L / totalLength + "%");
					   });
				_backgroundDownloader.DownloadFileCompleted += ( sender ) =>
				{
					Debug.Log(string.Format("Download complete in {0:0.00} seconds", (DateTime.UtcNow - dlStart).TotalSeconds));
					OnDownloadFileCompleted(sender);
				};
				// Set just before the download starts. The completion lambda captures dlStart and
				// reads this value.
				dlStart = DateTime.UtcNow;
				_backgroundDownloader.StartDownloadAsync( reg.ServerBootData.version.ContentCDNRoot + secondaryFile, Application.persistentDataPath + "/tmp" + secondaryFile, 1 );
			}
        }

        DOVirtual.DelayedCall(5f, AllowSleep);

        Debug.Log("Switching from Update to Game Scene");

        Application.LoadLevel("Game");

        // Reports whether this boot's update succeeded, along with the time elapsed since the last
        // CheckForUpdate.
        AnalyticsManager.Instance.TrackDesign("GameStart", new string[]{"uptoDate=" + _upToDate,"duration="+Utils.ElapsedSince(_bootStart, 5, 60)});
    }

    /// <summary>
    /// Static, so it can run after this scene has been unloaded. It writes the secondary pack's
    /// ready marker into tmp.
    /// </summary>
    public static void OnDownloadFileCompleted( object sender )
    {
        ConfigRegistry reg = UpdateManager.GetLocalRegistry();
        string secondaryFile = string.Format("tmp/Secondary{0}_{1}.ready", reg.InstalledContentVersion, UpdateManager.Instance.PlatformString );
        FileManager.Instance.SaveTextFile(secondaryFile, "Dowloaded " + DateTime.UtcNow.ToString());
    }

    /// <summary>
    /// Runs on a 5 s delay after SwitchScene and restores system sleep only if _canSleep is still
    /// true.
    /// </summary>
    public static void AllowSleep() 
    {
        if (_canSleep)
        {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }
    }

    /// <summary>
    /// Stores whether the app is paused so other code can read ApplicationIsInBackGround.
    /// </summary>
    void OnApplicationPause ( bool pauseStatus )
    {
        ApplicationIsInBackGround = pauseStatus;
    }
}

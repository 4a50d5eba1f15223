/*
 * Shows one quest thread as a pooled list row: portrait, objective text, progress counter, reward,
 * and either a go-to button or a claim button. Instantiate takes a row from the pool and stores
 * its progression, then ConfigureQuest looks up the thread and quest in the game config and
 * switches widgets on for the current state. Claiming sends an inbox message that carries the
 * reward and slides the row out. The row then advances the progression, reconfigures with a forced
 * reward-image load, slides back in and saves. Button listeners are attached in BeginService and
 * removed in EndService.
 */
using UnityEngine;
using UnityEngine.UI;
using AssemblyCSharp;
using DG.Tweening;

public class QuestThreadMenuItemScript : PoolableMonoBehaviour
{
    
    #region editor variables
    
    [SerializeField]ContentImage Portrait = null;
    [SerializeField]Image PortraitImage = null;
    [SerializeField]LocalizedTextField Description = null;
    [SerializeField]Button ShowButton = null;
    [SerializeField]Button ClaimButton = null;
    [SerializeField]Text ProgressionCounter = null;
    [SerializeField]Image Separator = null;
    [SerializeField]LocalizedTextField LockedText = null;
    [SerializeField]ContentImage RewardImage = null;
    [SerializeField]LocalizedTextField RewardText = null;
    [SerializeField]GameObject RootObject = null;
    
    #endregion
    
    /// <summary>
    /// Set by SetQuestProgression; _thread and _quest are looked up again on every ConfigureQuest,
    /// so they follow the progression after AdvanceInThread.
    /// </summary>
    QuestProgression _questProgression = null;
    QuestThread _thread = null;
    QuestDefinition _quest = null;
    
    
    /// <summary>
    /// Write-only; the list hides it on its last row, and a missing Separator is simply ignored.
    /// </summary>
    public bool ShowSeparator {
        set {
            if( Separator != null ) {
                Separator.gameObject.SetActive(value);
            }
        }
    }    
    
    private void SetQuestProgression(QuestProgression progression) {
        _questProgression = progression;
        ConfigureQuest(false);
    }
    
    /// <summary>
    /// Every optional widget is hidden first, so a reused row never keeps controls from an earlier
    /// state; only the widgets for locked, completed or in-progress are then turned back on.
    /// </summary>
    private void ConfigureQuest(bool forceImageLoad = false) {
        _thread = GlobalGameConfigManager.Instance.GetThreadFromID(_questProgression.ThreadID);
        _quest = GlobalGameConfigManager.Instance.GetQuestFromID( _questProgression.ThreadID, _questProgression.QuestID);
        
        ShowButton.gameObject.SetActive(false);
        ClaimButton.gameObject.SetActive(false);
        ProgressionCounter.gameObject.SetActive(false);
        LockedText.gameObject.SetActive(false);        
        Description.gameObject.SetActive(false);
        RewardImage.gameObject.SetActive(false);
        RewardText.gameObject.SetActive(false);        
        
        if( _thread != null ) {
            string imagePath = null;
            if( _thread.IsLocked ) {
                LockedText.gameObject.SetActive(true);
                // The key is built from the lowercased thread id plus "_locked".
                LockedText.LocalizedText = LocalizationManager.Instance.Localize(_thread.Id.ToLower() + "_locked");
                // Dims a locked thread's portrait to a quarter brightness; the unlocked branch
                // resets it to white because pooled rows are reused.
                PortraitImage.color = new Color( 0.25f, 0.25f, 0.25f );
            } else {
                PortraitImage.color = Color.white;
                if( _questProgression.ThreadComplete ) {
                    LockedText.gameObject.SetActive(true);
                    LockedText.LocalizedText = LocalizationManager.Instance.Localize("questthread_threadcomplete");                
                } else {                    
                    Description.gameObject.SetActive(true);
                    ProgressionCounter.gameObject.SetActive(true);                    
                    
                    if( _quest != null ) {
                        // For example, CurrentValue 3 and Goal 10 show "3/10".
                        ProgressionCounter.text = string.Format("{0}/{1}", _questProgression.CurrentValue, _quest.Goal);                        
                        string description = LocalizedQuestObjective(_quest);                        
                        Description.LocalizedText = description;
                    }
                    
                    if( _questProgression.IsClaimable ) {
                        ClaimButton.gameObject.SetActive(true);
                        // Re-enables the button, which ClaimQuest disables while the row animates.
                        ClaimButton.enabled = true;                    
                    } else {
                        ShowButton.gameObject.SetActive(true);
                    }
                    
                    RewardImage.gameObject.SetActive(true);
                    RewardText.gameObject.SetActive(true);
                    RewardText.LocalizedText = _quest.Reward.CaptionWithAmount;
                    
                    if( _quest.Reward.ItemType == ValuableType.Monster ) {
                        imagePath = Utils.MonterTextureFromId(_quest.Reward.MonsterValuable.MonsterId);
                    } else {
                        imagePath = _quest.Reward.ImageTexturePath;
                    }
                    
                    // True only on the post-claim path, where the row is already on screen and the
                    // new reward image is loaded immediately rather than through ImagePath.
                    if( forceImageLoad ) {
                        RewardImage.LoadImage(imagePath, null, true);
                    } else {
                        RewardImage.ImagePath = imagePath;
                    }
                }
            }
            
            // Without a configured portrait it falls back to "Portraits/<id>.png"; a missing
            // extension is appended, so "Portraits/knight" becomes "Portraits/knight.png".
            string threadImage = _thread.Portrait ?? "Portraits/" + _thread.Id + ".png";
            if( !threadImage.EndsWith(".png") ) {
                threadImage += ".png";
            }
            
            Portrait.ImagePath = threadImage;
        }
    }
    
    /// <summary>
    /// A caption is used as a format string with the goal at {0} and then localized; otherwise the
    /// key is the lowercased quest id plus "_caption". The tokens are then filled from the stored
    /// _quest: "(campaign)" becomes the campaign name at index Goal - 1 (goal 3 gives index 2) and
    /// "(goal)" becomes the goal number.
    /// </summary>
    private string LocalizedQuestObjective( QuestDefinition quest ) {
        string result;
        if( quest.Caption != null ) {
            result = LocalizationManager.Instance.Localize( string.Format(_quest.Caption, _quest.Goal) );
        } else {
            result = LocalizationManager.Instance.Localize(_quest.Id.ToLower() + "_caption");        
        }
        
        if( result.Contains("(campaign)") ) {
            result = result.Replace("(campaign)", CampaignsDefinitionManager.Instance.GetCampaignName(_quest.Goal - 1) );
        }
        
        result = result.Replace("(goal)", _quest.Goal.ToString());
        return result;
    }
    
    public static QuestThreadMenuItemScript Instantiate(QuestProgression qp) {
        // Takes the row from the pool by prefab path and configures it before returning.
        QuestThreadMenuItemScript result = PoolManager.Instance.Instantiate("ScreenPrefabs/QuestThreadMenuItem").GetComponent<QuestThreadMenuItemScript>() as QuestThreadMenuItemScript;
        result.SetQuestProgression(qp);
        return result;
    }
    
    private void OpenLink() {
        if( _quest != null ) {
            // If the quest has a tutorial dialog, it is shown half a second after travelling
            // begins.
            DeepLinkManager.Instance.TravelTo( _quest.Link, MenuManager.EMenuAnimation.OLDLEFTNEWUP );
            
            if( _quest.TutoDialog != null ) {
                DOVirtual.DelayedCall(0.5f, delegate() {
                    PopUpManager.Instance.ShowDialog(_quest.TutoDialog, null, null, true );
                });
            }
        }
    }
    
    void ClaimQuest() {
        // Does nothing unless the row holds a progression, a quest and a claimable state.
        if( _questProgression != null && _quest != null ) {
            if( _questProgression.IsClaimable ) {
                AnalyticsManager.Instance.TrackDesign("ClaimMission", "ThreadId", _questProgression.ThreadID, "QuestId", _quest.Id );
                
                MessageModel msg = new MessageModel();
                msg.Title = "questthread_msg_title";
                msg.Body = "questthread_msg_body";
                msg.Summary = "questthread_msg_summary";                
                // The reward is not granted here; it travels as a gift attached to the inbox
                // message, with the objective text as the message parameter.
                msg.Gift = new Gift("questthread_reward", _quest.Reward, null);
                msg.sentDate = System.DateTime.UtcNow;
                msg.Params = new string[]{LocalizedQuestObjective(_quest)};
                
                msg.MsgType = InboxMessageType.Message;
                InboxManager.Instance.SendGameplayMessage(msg);

                // Disabling the button stops repeat claims while the row slides out to x -980 over
                // 0.25 seconds.
                ClaimButton.enabled = false;
                RootObject.transform.DOLocalMoveX(-980, 0.25f).SetEase(Ease.InQuad).OnComplete( CompleteClaimQuest );
                SoundManager.instance.PlaySound("Sound/SoundFX/sell_item");
            }
        }
    }
    
    void CompleteClaimQuest() {
        SoundManager.instance.PlaySound("Sound/SoundFX/swoosh");
        // Jumps to the opposite edge (x 980) so the refreshed row slides in from the right.
        RootObject.transform.localPosition = new Vector3(980, 0, 0);
        UIComponentManager.Instance.AddFading.FadeFromTo(new Color(1f,1f,1f,1f), new Color(1f,1f,0f,0f), 0.5f, null, true);
        // The progression must advance before ConfigureQuest so the row shows the next quest in
        // the thread.
        _questProgression.AdvanceInThread();
        ConfigureQuest(true);
        ProgressionManager.Instance.PlayerData.NotifyQuestCompletion();        
        // Saving to disk waits until the slide-in finishes.
        RootObject.transform.DOLocalMoveX(0, 0.25f).SetEase(Ease.OutBack).OnComplete( ClaimSave );
    }
    
    void ClaimSave() {
        ProgressionManager.Instance.SaveProgressionToDisk( false);
    }
    
    /// <summary>
    /// Listeners are added each time the row comes out of the pool and removed in EndService.
    /// </summary>
    public override void BeginService() {
        ShowButton.onClick.AddListener( OpenLink );
        ClaimButton.onClick.AddListener( ClaimQuest );
    }
    
    /// <summary>
    /// Mirrors BeginService so a reused row never stacks duplicate click handlers.
    /// </summary>
    public override void EndService() {
        ShowButton.onClick.RemoveListener( OpenLink );
        ClaimButton.onClick.RemoveListener( ClaimQuest );
    }
}

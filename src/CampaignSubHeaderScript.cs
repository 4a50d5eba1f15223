using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// Sub header of the campaign screen: the story and special-events tabs, and the chapter panel
/// (title, cleared count, arrows to the previous and next chapters). In the events tab the
/// chapter panel is folded away (minimized).
/// </summary>
public class CampaignSubHeaderScript : MonoBehaviour
{
    public Button PreviousArrow;
    public Button NextArrow;
    public Button StoryTab;
    public Button SpecialTab;

    /// <summary>
    /// The part folded away when minimized.
    /// </summary>
    public RectTransform ChapterPanel;
    public Text ChapterTitle;
    public Text ChapterNumber;
    public Text ClearedCount;
    /// <summary>
    /// Shown over the next arrow while the next chapter is locked; it breaks away in the release
    /// animation.
    /// </summary>
    public GameObject NextChapterLock;

    public float FoldDuration = 0.25f;

    private bool _isMinimized = false;

    public bool IsMinimized
    {
        get { return _isMinimized; }
        set
        {
            if (_isMinimized == value)
            {
                return;
            }
            _isMinimized = value;
            Fold(FoldDuration);
        }
    }

    public void SetMinimizedWithoutAnim(bool minimized)
    {
        _isMinimized = minimized;
        Fold(0f);
    }

    private void Fold(float duration)
    {
        if (StoryTab != null)
        {
            StoryTab.transform.localScale = _isMinimized ? Vector3.one * 0.9f : Vector3.one;
        }
        if (SpecialTab != null)
        {
            SpecialTab.transform.localScale = _isMinimized ? Vector3.one : Vector3.one * 0.9f;
        }
        if (ChapterPanel == null)
        {
            return;
        }

        Utils.KillAllTweens(ChapterPanel, false);
        Vector3 target = new Vector3(1f, _isMinimized ? 0f : 1f, 1f);
        if (duration <= 0f)
        {
            ChapterPanel.localScale = target;
            ChapterPanel.gameObject.SetActive(!_isMinimized);
            return;
        }

        ChapterPanel.gameObject.SetActive(true);
        GameObject panel = ChapterPanel.gameObject;
        bool minimized = _isMinimized;
        ChapterPanel.DOScale(target, duration).SetEase(Ease.OutQuad).OnComplete(() => { panel.SetActive(!minimized); });
    }

    /// <summary>
    /// Shows the chapter chapterIdx (0-based) of the selected difficulty: its title, its cleared
    /// dungeons, and the arrows to the chapters the player has unlocked.
    /// </summary>
    public void UpdateSubHeader(int chapterIdx, string chapterId, int cleared, int total)
    {
        if (ChapterTitle != null)
        {
            ChapterTitle.text = LocalizationManager.Instance.Localize(chapterId);
            BestFitStaticFont.UpdateFontSize(ChapterTitle);
        }
        if (ChapterNumber != null)
        {
            ChapterNumber.text = LocalizationManager.Instance.Format("campaignmenu_chapter", (chapterIdx + 1).ToString());
        }
        if (ClearedCount != null)
        {
            ClearedCount.text = cleared + "/" + total;
        }

        int unlocked = ProgressionManager.Instance.PlayerData.GetSelectedChapterProgression().Count;
        bool hasPrevious = chapterIdx > 0;
        bool hasNext = chapterIdx < unlocked - 1;
        PreviousArrow.gameObject.SetActive(hasPrevious);
        NextArrow.gameObject.SetActive(hasNext);
    }

    /// <summary>
    /// The unlocking of the next chapter: after delay, its lock pops off the next arrow and the
    /// arrow bumps. Returns when it ends, so the list can follow.
    /// </summary>
    public float StartReleaseAnimation(float delay)
    {
        const float duration = 0.6f;

        NextArrow.gameObject.SetActive(true);
        if (NextChapterLock != null)
        {
            NextChapterLock.SetActive(true);
            NextChapterLock.transform.localScale = Vector3.one;
            GameObject chapterLock = NextChapterLock;
            chapterLock.transform.DOScale(Vector3.zero, duration * 0.5f).SetDelay(delay).SetEase(Ease.InBack)
                .OnStart(() => { SoundManager.instance.PlaySound("Sound/SoundFX/open_chest_key"); })
                .OnComplete(() => { chapterLock.SetActive(false); });
        }
        DOVirtual.DelayedCall(delay + duration * 0.5f, () =>
        {
            if (NextArrow != null)
            {
                Utils.BumpAnim(NextArrow.transform);
            }
        });
        return delay + duration;
    }
}

/*
 * Popup that lists the PvP league prizes. Start sets up the next-reward timer and fills the grid
 * with one item per league, from the last league down to the first, marking the player's league.
 * It marks the popup ready once the loading block completes. After the open animation the scroll
 * view starts at the bottom and, for leagues above 2, tweens to the top. ScrollTo and
 * ComputeNewVerticalScrollPosition move to a chosen grid item using the same tween id, so a new
 * scroll cancels the previous one.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System;
using UnityEngine.UI;

public class PvpPrizesPopupScript : PopUpGeneric {
    [SerializeField]
    private GridLayoutGroup _grid;
    [SerializeField]
    private TimerText _nextPrize;
    public GameObject LeagueGiftItem;
    [SerializeField]
    private ScrollRect _scroll;
    private List<GameObject> _gridItems = new List<GameObject>();

    private void Start() {
        // IsReady stays false until LoadingComplete fires after EndLoadingBlock.
        IsReady = false;

        // DateTime.MinValue means no reward date is known, so the timer only shows the "season not
        // started" text.
        if (ProgressionManager.Instance.PlayerData.DateOfNextReward != DateTime.MinValue) {
            _nextPrize.TextAtTimeUp = "pvp_waitingforrewarding";
            _nextPrize.ReferenceDate = ProgressionManager.Instance.PlayerData.DateOfNextReward;
        }
        else {
            _nextPrize.TextAtTimeUp = "pvp_seasonnotstarted";
        } 

        PvPLeague[] leagues = GlobalGameConfigManager.Instance.GameConfig.PvPLeagues;
        // leagueLevel 0 is used when the player has no PvP profile.
        int currentLeague = ProgressionManager.Instance.PlayerData.PlayerPVPProfile == null ? 0 : ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel;

        LoadingManager.Instance.BeginLoadingBlock();
        LoadingManager.Instance.LoadingComplete += LoadingComplete;

        // The grid height fits every cell plus spacing: 5 leagues with 100-unit cells and 10-unit
        // spacing give 550.
        if (leagues != null && leagues.Length > 0) {
            (_grid.transform as RectTransform).sizeDelta = new Vector2(_grid.cellSize.x, (_grid.cellSize.y+ _grid.spacing.y) * leagues.Length);

            GameObject pvpLeagueDisplayItem;
            // Iterating backwards puts the last league first in the grid; the item whose index
            // equals the player's league is configured as current.
            for (int index = leagues.Length - 1; index >= 0; index--) {
                pvpLeagueDisplayItem = Instantiate(LeagueGiftItem) as GameObject;
                pvpLeagueDisplayItem.GetComponent<PvPLeaguePrizeUIItem>().Configure(leagues[index], index, index == currentLeague);
                pvpLeagueDisplayItem.transform.SetParent(_grid.transform);
                pvpLeagueDisplayItem.transform.localScale = Vector3.one;
                _gridItems.Add(pvpLeagueDisplayItem);
            }
        }

        LoadingManager.Instance.EndLoadingBlock();
    }

    public override void OnPopUpAnimationEnded() {
        int currentLeague = ProgressionManager.Instance.PlayerData.PlayerPVPProfile == null ? 0 : ProgressionManager.Instance.PlayerData.PlayerPVPProfile.leagueLevel;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.verticalNormalizedPosition = 0;
        // Movement is clamped while the tween runs; ScrollAnimationCompleted restores elastic
        // movement, immediately when no tween is needed.
        float target = currentLeague > 2 ? 1 : 0;

        if (target == 0) {
            ScrollAnimationCompleted();
        } else {
            _scroll.DOVerticalNormalizedPos(target, 1).SetId("ScrollingTween").SetEase(Ease.InOutQuad).SetDelay(0.2f).OnComplete(ScrollAnimationCompleted);
        }
    }

    private void ScrollAnimationCompleted() {
        _scroll.movementType = ScrollRect.MovementType.Elastic;
    }

    private void LoadingComplete() {
        LoadingManager.Instance.LoadingComplete -= LoadingComplete;
        updateReadystate(true);
    }

    public void QuitAction() {
        OnPopUpDeclined();
        OnPopUpClosed();
    }

    public override void OnPopUpOpened() {
        BestFitStaticFont.UpdateFontSizes(_nextPrize.gameObject);
    }

    public float ScrollPosition {
        get { return _scroll.verticalNormalizedPosition; }
        set { Debug.Log("Having value set to : " + value.ToString()); _scroll.verticalNormalizedPosition = value; }
    }

    public void ScrollTo(int indexTo, float duration, float delay, Utils.CallbackHandler onComplete = null) {
        if (_gridItems == null || _gridItems.Count == 0) {
            return;
        }
        // Stops any running tween with this id, including the one from the open animation, without
        // completing it.
        DOTween.Kill("ScrollingTween", false);
        indexTo = Mathf.Clamp(indexTo, 0, _gridItems.Count - 1);
        float target = ComputeNewVerticalScrollPosition(indexTo);
        DOTween.To(() => ScrollPosition, (x) => ScrollPosition = x, target, duration).SetId("ScrollingTween").SetEase(Ease.InOutQuad).SetDelay(delay).OnComplete(() => { if (onComplete != null) onComplete(this); });
    }

    public float ComputeNewVerticalScrollPosition(int index) {
        if (_gridItems == null || _gridItems.Count == 0) {
            return 0;
        }
        float viewportHeight = _maskOfScroll.rect.height;
        float contentSizeHeight = (_grid.transform as RectTransform).sizeDelta.y;
        float cellHeight = (_gridItems[0].transform as RectTransform).sizeDelta.y;
        float scrollableHeightAmount = contentSizeHeight - viewportHeight;
        // Position 1 is the top of the content. Example: content 550, viewport 300 and cells of
        // 100 give a scrollable height of 250, so index 2 yields 1 - 200/250 = 0.2. Larger indexes
        // clamp to 0.
        float newScrollRectPosition = 1 - ((index * cellHeight) / scrollableHeightAmount);
        return Mathf.Clamp01(newScrollRectPosition);

    }

    [SerializeField]
    private RectTransform _maskOfScroll;
}

using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A badge on a button showing a number (or a mark such as "!") that a source function gives.
/// It is hidden when the source gives nothing or "0". Its owner subscribes OnSourceUpdate to the
/// events that change the source, and unsubscribes it on destroy; UpdateWidget refreshes it by
/// hand.
/// </summary>
public class NumberedNotificationWidget : MonoBehaviour
{
    public const string PrefabPath = "ScreenPrefabs/NumberedNotificationWidget";

    /// <summary>
    /// The badge's visual (its first child unless set); hidden when there is nothing to show.
    /// </summary>
    [SerializeField]
    private GameObject _badge;
    [SerializeField]
    private Text _text;

    private Func<string> _source;
    private bool _animate = true;
    private string _shown = null;

    /// <summary>
    /// Creates the badge under parent at localPos. With animate, the badge bumps when its number
    /// changes.
    /// </summary>
    public static NumberedNotificationWidget Instantiate(Func<string> source, Vector2 localPos, Transform parent, bool animate = true)
    {
        GameObject go = (GameObject)UnityEngine.Object.Instantiate(Resources.Load<GameObject>(PrefabPath));
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(localPos.x, localPos.y, 0f);
        go.transform.localScale = Vector3.one;
        go.transform.SetAsLastSibling();

        NumberedNotificationWidget widget = go.GetComponent<NumberedNotificationWidget>();
        widget._source = source;
        widget._animate = animate;
        widget.UpdateWidget();
        return widget;
    }

    private void ResolveObjects()
    {
        if (_text == null)
        {
            _text = GetComponentInChildren<Text>(true);
        }
        if (_badge == null && transform.childCount > 0)
        {
            _badge = transform.GetChild(0).gameObject;
        }
    }

    void OnEnable()
    {
        if (_source != null)
        {
            UpdateWidget();
        }
    }

    /// <summary>
    /// Subscribed to the events of the source's owner (e.g. InboxManager.OnInboxUpdated).
    /// </summary>
    public void OnSourceUpdate(object sender)
    {
        UpdateWidget();
    }

    public void UpdateWidget()
    {
        // Events can still reach a badge destroyed with its screen.
        if (this == null || _source == null)
        {
            return;
        }
        ResolveObjects();

        string value = _source();
        bool visible = !string.IsNullOrEmpty(value) && value != "0";

        if (_text != null)
        {
            _text.text = visible ? value : string.Empty;
        }
        if (_badge != null)
        {
            _badge.SetActive(visible);
        }
        else if (_text != null)
        {
            _text.enabled = visible;
        }

        if (visible && _animate && _shown != null && _shown != value && _badge != null && _badge.activeInHierarchy)
        {
            Utils.KillAllTweens(_badge.transform, true);
            Utils.BumpAnim(_badge.transform);
        }
        _shown = visible ? value : string.Empty;
    }
}

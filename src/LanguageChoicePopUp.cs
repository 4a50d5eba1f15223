/*
 * Lets the player pick the game language from a snapping list. Configure builds the entries, with
 * the automatic choice first and then each supported locale under its native name. It sizes the
 * grid to one viewport height per entry and spawns one cell per entry. List position i maps to
 * SupportedLocales[i - 1], and 0 means automatic. OnLanguageSelected turns the chosen position
 * back into a locale, then saves it and reloads through the update scene when it changed.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

public class LanguageChoicePopUp : PopUpGeneric
{
    [SerializeField]
    private GameObject _cellPrefab;
    [SerializeField]
    private GameObject _grid;
    [SerializeField]
    private ScrollRectSnapping _scroll;
    [SerializeField]
    private Button _exitButton;
    [SerializeField]
    private Button _validateButton;
    /// <summary>
    /// Position to preselect on open. It is 0 when no locale is saved; otherwise it is the current
    /// suffix's index in SupportedLocales plus 1, which is also 0 when the suffix is not in the
    /// list.
    /// </summary>
    private int _languageIndex;

    public LanguageChoicePopUp()
    {
        this._isReady = false;
    }

    public int Result
    {
        get
        {
            return this._scroll.ChosenIndex;
        }
    }

    private void Start()
    {
        this._validateButton.onClick.AddListener(new UnityEngine.Events.UnityAction(this.OnLanguageSelected));
        this._exitButton.onClick.AddListener(new UnityEngine.Events.UnityAction(base.OnPopUpClosed));
    }

    public override void OnPopUpOpened()
    {
        base.OnPopUpOpened();
        // Runs after the base opening, so the list starts on the current language.
        this._scroll.SetCurrentIndex(this._languageIndex);
    }

    public LanguageChoicePopUp Configure()
    {
        string languageCodeSuffix = LocalizationManager.Instance.LanguageCodeSuffix;
        List<string> list = new List<string>();
        if (UserSettings.Instance.CurrentSettings.Locale == null)
        {
            this._languageIndex = 0;
        }
        else
        {
            this._languageIndex = LocalizationManager.SupportedLocales.IndexOf(LocalizationManager.Instance.LanguageCodeSuffix) + 1;
        }
        list.Add(LocalizationManager.Instance.Localize("miscmenu_language_auto"));
        using (List<string>.Enumerator enumerator = LocalizationManager.SupportedLocales.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                string current = enumerator.Current;
                CultureInfo cultureInfo = new CultureInfo(current);
                if (cultureInfo != null)
                {
                    list.Add(cultureInfo.TextInfo.ToTitleCase(cultureInfo.NativeName));
                }
            }
        }
        if (this._cellPrefab != null)
        {
            int count = list.Count;
            RectTransform rectTransform = this._grid.transform as RectTransform;
            RectTransform rectTransform2 = this._scroll.transform as RectTransform;
            // Each cell is the prefab's width and the viewport's height, and the grid is one
            // viewport tall per entry. For example, five entries in a 120 high viewport make a 600
            // high grid.
            this._grid.GetComponent<GridLayoutGroup>().cellSize = new Vector2((this._cellPrefab.transform as RectTransform).rect.width, rectTransform2.sizeDelta.y);
            rectTransform.sizeDelta = new Vector2(rectTransform2.sizeDelta.x, rectTransform2.sizeDelta.y * (float)count);
            rectTransform.localPosition = Vector2.zero;
            this._scroll.Configure(list.Count);
            using (List<string>.Enumerator enumerator2 = list.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    string current2 = enumerator2.Current;
                    GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this._cellPrefab);
                    LocalizedTextField componentInChildren = gameObject.GetComponentInChildren<LocalizedTextField>();
                    componentInChildren.text = current2;
                    // The parent is set with world position kept, so depth and scale are then
                    // reset to 0 and 1 by hand.
                    gameObject.transform.SetParent(this._grid.transform, true);
                    gameObject.transform.localPosition = new Vector3(gameObject.transform.localPosition.x, gameObject.transform.localPosition.y, 0f);
                    gameObject.transform.localScale = Vector3.one;
                }
            }
        }
        this.updateReadystate(true);
        return this;
    }

    public void OnLanguageSelected()
    {
        string text = string.Empty;
        if (this.Result == 0)
        {
            // Null stores no locale, which Configure reads back as the automatic entry.
            text = null;
        }
        else if (this.Result <= LocalizationManager.SupportedLocales.Count)
        {
            text = LocalizationManager.SupportedLocales[this.Result - 1];
        }
        // A position past the list leaves string.Empty, which just closes. Choosing the language
        // already stored also closes, without a reload.
        if (text != string.Empty && text != UserSettings.Instance.CurrentSettings.Locale)
        {
            UserSettings.Instance.CurrentSettings.Locale = text;
            UserSettings.Instance.SaveSettings();
            UpdateManager.Instance.GotoUpdateScene();
            return;
        }
        base.OnPopUpClosed();
    }

    public override bool NeedBackgroundFade
    {
        get
        {
            return true;
        }
    }
}

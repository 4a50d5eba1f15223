/*
 * Shows one ally in the selection list and starts team selection when tapped. Configure fills the
 * ally display, the friend marker and the friend coin bonus text. A click disables the button,
 * stores the ally as FriendManager.SelectedAlly and pushes TeamSelectionMenu. AllySelectionMenu
 * calls EnableClickable to re-enable the button when it is shown again.
 */
using UnityEngine;
using UnityEngine.UI;

public class AllySelectionMenuItem : MonoBehaviour
{
    [SerializeField] private Button _button;
    [SerializeField] private AllyDisplay _allyDisplay;
    [SerializeField] private GameObject _bgFriendHighlight;
    [SerializeField] private GameObject _friendIndicator;
    [SerializeField] private Text _friendCoinBonusText;
    [SerializeField] private ContentImage _friendCoinLabel;
    
    Ally _definition;

    #region MonoBehaviour

    private void Start()
    {
        ResolveGameObjects();
        _button.onClick.AddListener(OnItemClicked);
    }

    private void ResolveGameObjects()
    {
        _button.interactable = true;
    }

    public void Configure(Ally def, bool friend)
    {
        ResolveGameObjects();
        _definition = def;
        _allyDisplay.SetAlly(def);
        _friendIndicator.SetActive(friend);
        // The bonus is shown as a plus sign followed by the configured value, for example +50.
        _friendCoinBonusText.text = string.Format("+{0}", GlobalGameConfigManager.Instance.GameConfig.UseFriendSelfCoinBonus);
    }

    #endregion

    #region Button

    public void OnItemClicked()
    {
        // Disabled first so that repeated taps cannot push the next menu twice.
        _button.interactable = false;
        FriendManager.Instance.SelectedAlly = _definition;
        MenuManager.Instance.PushMenu("TeamSelectionMenu", MenuManager.EMenuAnimation.ALLSWIPELEFT );
    }

    public void EnableClickable()
    {
        if (_button != null)
        {
            _button.interactable = true;
        }        
    }
    #endregion
}

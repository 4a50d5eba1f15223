using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The feedback of a button: a click sound and a little bump when it is pressed. Disabling the
/// component silences a button that should not look pressable.
/// </summary>
[RequireComponent(typeof(Button))]
public class ButtonFXScript : MonoBehaviour
{
    /// <summary>
    /// The sound of Sound/SoundFX played on a click.
    /// </summary>
    public string ClickSound = "button_click";
    public bool Bump = true;

    void Awake()
    {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        // A disabled component still gets the button's listener.
        if (!enabled)
        {
            return;
        }
        PlaySound();
        if (Bump)
        {
            Utils.KillAllTweens(transform, true);
            Utils.BumpAnim(transform);
        }
    }

    public void PlaySound()
    {
        if (!string.IsNullOrEmpty(ClickSound))
        {
            SoundManager.instance.PlaySound("Sound/SoundFX/" + ClickSound);
        }
    }
}

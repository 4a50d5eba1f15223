/*
 * Fills a panel's text fields from a game record and from the shared device-transfer manager's
 * profile names, then rescales each font. The profile picture is set at once if it is already
 * loaded. Otherwise FBImageLoaded waits for the manager's load event. The handler is removed once
 * the picture is set or the object is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameDisplay : MonoBehaviour
{
    [SerializeField]
    private Text _playerName;

    [SerializeField]
    private Text _level;

    [SerializeField]
    private Text _gemCount;

    [SerializeField]
    private Text _coinsCount;

    [SerializeField]
    private Text _deviceModel;

    [SerializeField]
    private Text _fbName;
    [SerializeField]
    private Image _fbPic;

    public void Config(DungeonMonstersGame game)
    {
        this._playerName.text = game.playerName;
        this._level.text = game.level.ToString();
        this._gemCount.text = game.totalHC.ToString();
        this._coinsCount.text = game.totalSC.ToString();
        // The device name goes through localization instead of being shown as stored.
        this._deviceModel.text = LocalizationManager.Instance.Localize(game.deviceName);

        _fbName.text = DeviceTransferManager.Instance.Fb_firstName + "\n" + DeviceTransferManager.Instance.Fb_lastName;

        //Update Font size
        BestFitStaticFont.UpdateFontSize(_fbName);
        // The resizes come after every text is assigned, so each one sees its final string.
        BestFitStaticFont.UpdateFontSize(_playerName);
        BestFitStaticFont.UpdateFontSize(_level);
        BestFitStaticFont.UpdateFontSize(_gemCount);
        BestFitStaticFont.UpdateFontSize(_coinsCount);
        BestFitStaticFont.UpdateFontSize(_deviceModel);

        // fb image
        DeviceTransferManager.Instance.FacebookImageLoaded += FBImageLoaded;
        // If the picture is already there, the event is not needed, so the handler comes off and
        // the sprite is built now.
        if (DeviceTransferManager.Instance.FbPic != null)
        {
            DeviceTransferManager.Instance.FacebookImageLoaded -= FBImageLoaded;
            // Cuts a 200 by 200 region from the texture's corner, with the pivot at that corner.
            _fbPic.sprite = Sprite.Create(DeviceTransferManager.Instance.FbPic, new Rect(0f, 0f, 200, 200), Vector2.zero);
        }
    }

    private void OnDestroy()
    {
        // Removing a handler that was never added, or was already removed, does nothing in C#.
        DeviceTransferManager.Instance.FacebookImageLoaded -= FBImageLoaded;
    }

    private void FBImageLoaded()
    {
        if (DeviceTransferManager.Instance.FbPic != null)
        {
            DeviceTransferManager.Instance.FacebookImageLoaded -= FBImageLoaded;
            _fbPic.sprite = Sprite.Create(DeviceTransferManager.Instance.FbPic, new Rect(0f, 0f, 200, 200), Vector2.zero);
        }
    }
  
}

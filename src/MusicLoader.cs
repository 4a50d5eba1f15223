using UnityEngine;

/// <summary>
/// Loads a music that is not in the build's Resources from the downloaded content, where each
/// music is an asset bundle "Music/&lt;name&gt;.unity3d" holding a clip of the same name. Added to
/// SoundManager's listener.
/// </summary>
public class MusicLoader : MonoBehaviour
{
    /// <summary>
    /// Calls back with the request, its audioClip set, or with null when the music cannot be
    /// loaded.
    /// </summary>
    public void LoadMusic(MusicLoadingData loadData, CallbackInvoker.EventCallback onLoaded)
    {
        string name = loadData.musicPrefabName;
        MazeScript.LoadAssetBundle("Music/" + name + ".unity3d", (fileName, bundle) =>
        {
            AudioClip clip = bundle != null ? bundle.LoadAsset(name, typeof(AudioClip)) as AudioClip : null;
            if (clip == null)
            {
                Debug.LogWarning("Music not found: " + name);
                onLoaded(null);
                return;
            }
            loadData.audioClip = clip;
            onLoaded(loadData);
        });
    }
}

/*
 * Plays music and sound effects through a lazily created singleton that owns a persistent listener
 * object, under which all channels are parented. Music runs on one current channel: PlayMusic
 * swaps channels, fading the old one out, and finds the clip from the preload cache, Resources or
 * an asynchronous MusicLoader, all of which end in OnMusicLoaded. The music volume is the product
 * of the master volume, a fade factor and a control factor, and each property setter pushes that
 * product to the channel at once. Effects either use pooled channels that are released after the
 * clip ends or use named stop channels that are reused and restarted.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using AssemblyCSharp;

public class SoundManager
{
	private bool _initialized = false;
	
	/// <summary>
	/// Created eagerly, but the listener and loader are built only on the first Initialize call.
	/// </summary>
	private static SoundManager _instance = new SoundManager();
	
	public static SoundManager instance
	{
		get
		{
			return _instance;
		}
	}
	
	public static float MUSIC_MASTER_VOLUME = 0.7f;
	public static float SFX_MASTER_VOLUME = 1.0f;
	
	private GameObject _listener;

	private MusicLoader _musicLoader;
	private AudioSource _musicChannel;
	private AudioLowPassFilter _musicLowPassFilter;
	
	private Dictionary<string, AudioClip> _preloadedMusic = new Dictionary<string, AudioClip>();
	private string _currentPlayingMusic;
	private Tween _crossFadeTween;
	private bool _musicLoading = false;
	
	/// <summary>
	/// Multiplied with _musicFadeControl and MUSIC_MASTER_VOLUME in UpdateMusicVolume.
	/// </summary>
	public float _musicVolumeControl = 1.0f;
	private float _musicLowPass = 1.0f;
	public float _musicFadeControl = 1.0f;
	private Tweener _volumeControlTweener;
	private Tweener _musicLowPassTweener;
	
	/// <summary>
	/// Returns everything to its pre-Initialize state. Pooled channels go back to the pool, while
	/// stop channels, which were not pooled, are destroyed. Clearing _initialized makes the next
	/// play call build a new listener.
	/// </summary>
	public void ResetForReboot()
	{
		ReleaseChannel(_musicChannel);
		_currentPlayingMusic = null;
		_musicLoading = false;
		_musicLowPass = 1.0f;
		_musicFadeControl = 1.0f;
		
		GameObject.Destroy(_listener);
		GameObject.Destroy(_musicLoader);
		foreach (var stopChannel in _stopChannels.Values)
		{
			if (stopChannel.audioSource != null)
			{
				Object.Destroy(stopChannel.audioSource.gameObject);
			}
		}
		_stopChannels.Clear();
		
		_preloadedMusic.Clear();
		_soundTimingCache.Clear();
		
		_listener = null;
		_musicLoader = null;
		_musicChannel = null;
		_musicLowPassFilter = null;
		
		_initialized = false;
	}
	
	public float MusicVolumeControl
	{
		get
		{
			return _musicVolumeControl;
		}
		set
		{
			_musicVolumeControl = value;
			UpdateMusicVolume();
		}
	}
	
	public float MusicFadeControl
	{
		get
		{
			return _musicFadeControl;
		}
		set
		{
			_musicFadeControl = value;
			UpdateMusicVolume();
		}
	}	
	
	public float MusicLowPass
	{
		get
		{
			return _musicLowPass;
		}
		set
		{
			_musicLowPass = value;
			UpdateLowPassFilter();
		}
	}
	
	public const int MAXIMUM_FREQUENCY = 5000;
	
	/// <summary>
	/// Maps 0–1 onto the cutoff: 0.5 gives 2500 Hz. The filter is switched off at 0.99 and above,
	/// so a value of 1.0 leaves the music unfiltered.
	/// </summary>
	private void UpdateLowPassFilter()
	{
		if (_musicLowPassFilter != null)
		{
			_musicLowPassFilter.cutoffFrequency = (int)(_musicLowPass * MAXIMUM_FREQUENCY);
			_musicLowPassFilter.enabled = _musicLowPass < 0.99f;
		}
		
	}
	
	/// <summary>
	/// Example: with music on, fade 0.5 and control 1.0, the volume is 0.7 × 0.5 × 1.0 = 0.35. With
	/// music turned off in the settings, it is 0.
	/// </summary>
	public void UpdateMusicVolume()
	{
		if (_musicChannel != null)
		{
			_musicChannel.volume = (UserSettings.Instance.CurrentSettings.MusicActive ? MUSIC_MASTER_VOLUME : 0f) * _musicFadeControl * _musicVolumeControl;
		}
	}

	/// <summary>
	/// Caches the result even when Resources finds nothing, so a null entry can be stored.
	/// PlayMusic treats a null entry as missing.
	/// </summary>
	public void PreloadMusic(string musicPrefabName)
	{
		if (!_preloadedMusic.ContainsKey(musicPrefabName))
		{
			_preloadedMusic[musicPrefabName] = Resources.Load<AudioClip>("Sound/Music/" + musicPrefabName);
		}
	}
	
	/// <summary>
	/// Ignored while a previous request is still loading, and also when the same name is already
	/// current, unless forceRestart is set. A null or empty name only stops the current music.
	/// </summary>
	public void PlayMusic(string musicPrefabName, bool loop, float volume, float fadeOut, float fadeIn, bool forceRestart = false)
	{
		if (_musicLoading)
		{
			return;
		}
		
		if (_currentPlayingMusic == musicPrefabName && !forceRestart)
		{
			return;
		}
		
		_musicLoading = true;
		// Set before loading starts, so a repeat request for the same name is ignored even while
		// its load is still pending.
		_currentPlayingMusic = musicPrefabName;
		
		Initialize();
		
		if (_musicChannel != null)
		{
			if (fadeOut > 0f)
			{
				// The old source is captured so the fade-out callback releases that channel and
				// not whichever channel is current when the fade ends.
				AudioSource tmpClip = _musicChannel;
				_musicChannel.DOFade(0f, fadeOut)
					.OnComplete(() => ReleaseMusic(tmpClip));
			}
			else
			{
				ReleaseMusic(_musicChannel);
			}
			
			// The tweeners write through properties that target _musicChannel, so they are killed
			// here, or they would go on to drive the next track's channel.
			_musicChannel = null;
			_musicLowPassFilter = null;
			if (_volumeControlTweener != null)
			{
				_volumeControlTweener.Kill();
				_volumeControlTweener = null;
			}
			
			if (_musicLowPassTweener != null)
			{
				_musicLowPassTweener.Kill();
				_musicLowPassTweener = null;
			}
		}
		
		if (!string.IsNullOrEmpty(musicPrefabName))
		{
			MusicLoadingData loadData = new MusicLoadingData();

			loadData.musicPrefabName = musicPrefabName;
			loadData.loop = loop;
			loadData.volume = volume;
			loadData.fadeOut = fadeOut;
			loadData.fadeIn = fadeIn;
			loadData.forceRestart = forceRestart;
			
			// Falls back from the cache to a synchronous Resources load, and then to the
			// asynchronous loader. _musicLoading stays true until OnMusicLoaded runs.
			if (!_preloadedMusic.TryGetValue(musicPrefabName, out loadData.audioClip) || loadData.audioClip == null)
			{
				loadData.audioClip = Resources.Load<AudioClip>("Sound/Music/" + musicPrefabName);
	
				if (loadData.audioClip == null)
				{
					_musicLoader.LoadMusic(loadData, OnMusicLoaded);
				} 
				else
				{
					OnMusicLoaded(loadData);
				}
			}
			else
			{
				loadData.audioClip = _preloadedMusic[musicPrefabName];
				OnMusicLoaded(loadData);
			}
		}
		else
		{
			_musicLoading = false;
		}
	}
	
	/// <summary>
	/// A null argument clears the loading flag and plays nothing.
	/// </summary>
	private void OnMusicLoaded(object musicLoadData)
	{
		if (musicLoadData == null)
		{
			_musicLoading = false;
			return;
		}
		
		MusicLoadingData loadData = musicLoadData as MusicLoadingData;
		
		GameObject channelGO = PoolManager.Instance.Instantiate("Sound/SoundChannel");
		// Parented under the persistent listener so the music channel survives scene loads.
		channelGO.transform.SetParent(_listener.transform, false);
		
		_musicChannel = (AudioSource)channelGO.GetComponent<AudioSource>();
		_musicLowPassFilter = (AudioLowPassFilter)channelGO.GetComponent<AudioLowPassFilter>();
		
		_musicChannel.clip = loadData.audioClip;
		
		if (_crossFadeTween != null)
		{
			_crossFadeTween.Kill();
			_crossFadeTween = null;
		}
		
		// Fades in by tweening the fade factor from 0 up to the requested volume. Each step goes
		// through the setter, which updates the channel volume.
		if (loadData.fadeIn > 0)
		{
			MusicFadeControl = 0.0f;

			_crossFadeTween = DOTween.To(()=> MusicFadeControl, val => MusicFadeControl = val, loadData.volume, loadData.fadeIn);
		}
		else
		{
			MusicFadeControl = loadData.volume;
			
		}

		_musicChannel.panStereo = 0;
		_musicChannel.pitch = 1.0f;
		_musicChannel.loop = loadData.loop;
		
		// Resets any low-pass or volume-control fade left over from the previous track. The value
		// 1.0 also switches the filter off.
		MusicLowPass = 1.0f;
		MusicVolumeControl = 1.0f;

		_musicChannel.Play();
	
		_musicLoading = false;
	}
	
	private void ReleaseMusic(AudioSource audioS)
	{
		ReleaseChannel(audioS);
	}

	private void ReleaseAudioSource(AudioSource audioS)
	{
		try
		{
			ReleaseChannel(audioS);
		}
		catch (System.Exception e)
		{
			Debug.LogException(e);
		}
	}
	
	/// <summary>
	/// Stops and empties the source before handing its object back to the pool. A null channel is
	/// ignored.
	/// </summary>
	private void ReleaseChannel(AudioSource channel)
	{
		if (channel == null)
		{
			return;
		}

		channel.Stop();
		channel.clip = null;

		PoolManager.Instance.Release(channel.gameObject);

		AudioLowPassFilter filter = channel.GetComponent<AudioLowPassFilter>();
		filter.enabled = false;
	}
	
	private void DisableAudioSource(AudioSource channel)
	{
		try
		{
			channel.enabled = false;
			channel.gameObject.SetActive(false);
		}
		catch (System.Exception e)
		{
			Debug.LogException(e);
		}
	}
	
	/// <summary>
	/// Creates the listener once, keeps it across scene loads and attaches the MusicLoader to it.
	/// </summary>
	private void Initialize()
	{
		if (!_initialized)
		{
			_initialized = true;
			
			_listener = Object.Instantiate(Resources.Load("Sound/SoundListener")) as GameObject;
			_musicLoader = _listener.AddComponent<MusicLoader>();
			Object.DontDestroyOnLoad(_listener);
		}
	}

	private Dictionary<string, float> _soundTimingCache = new Dictionary<string, float>();

	/// <summary>
	/// The first call for a name always plays. Later calls play only once more than delay seconds
	/// have passed and the listener has fewer than limit children, which counts the active
	/// channels.
	/// </summary>
	public void PlaySoundOnce(string soundPrefabName, float volume = 1.0f, float pitch = 1.0f, float pan = 0.0f, float delay = 0.1f, int limit = 20)
	{
		float cTime = Time.time;
		float lastTime;
		bool delayElapsed;

		if (_soundTimingCache.TryGetValue(soundPrefabName, out lastTime))
		{
			delayElapsed = (cTime - lastTime) > delay && _listener.transform.childCount < limit;
		}
		else
		{
			delayElapsed = true;
		}
		
		if (delayElapsed)
		{
			// The timestamp is recorded only when the sound actually plays, so skipped calls do
			// not push the next allowed time further away.
			_soundTimingCache[soundPrefabName] = cTime;
			
			PlaySound(soundPrefabName, volume, pitch, pan);
		}
	}


	private Dictionary<string, StopChannel> _stopChannels = new Dictionary<string, StopChannel>();

	/// <summary>
	/// Each stopChannel name owns one reused channel, so starting a new sound on it cuts off the
	/// one still playing there.
	/// </summary>
	public void PlaySoundStop(string soundPrefabName, string stopChannel, float volume = 1.0f, float pitch = 1.0f, float pan = 0.0f)
	{
		if (!UserSettings.Instance.CurrentSettings.SfxActive)
		{
			return;
		}
		
		Initialize();

		StopChannel channel;

		if (!_stopChannels.TryGetValue(stopChannel, out channel))
		{
			GameObject soundChannelGO = Object.Instantiate(Resources.Load("Sound/SoundChannel")) as GameObject;
			soundChannelGO.name = "Channel_" + stopChannel;
			Object.DontDestroyOnLoad(soundChannelGO);

			soundChannelGO.transform.SetParent(_listener.transform, false);

			channel = new StopChannel();

			channel.audioSource = soundChannelGO.GetComponent<AudioSource>();

			_stopChannels[stopChannel] = channel;
		}

		// The pending disable from the previous sound is killed so it cannot switch off the sound
		// started now.
		if (channel.disableTween != null)
		{
			channel.disableTween.Kill();
			channel.disableTween = null;
		}

		channel.audioSource.Stop();
		channel.audioSource.time = 0.0f;
		channel.audioSource.enabled = true;
		channel.audioSource.gameObject.SetActive(true);

		float soundTime = PlaySoundOnChannel(soundPrefabName, volume, pitch, pan, channel.audioSource, false);
		if ( soundTime > 0f)
		{
			var tmp = channel.audioSource;
			// Disables the channel after the clip's duration. The third argument makes the timer
			// run on unscaled time.
			channel.disableTween = DOVirtual.DelayedCall(soundTime, () => DisableAudioSource(tmp), true);
		}
		else
		{
			// A missing clip returns 0, so the channel is switched off at once.
			channel.audioSource.enabled = false;
			channel.audioSource.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Each call takes a fresh channel from the pool, and PlaySoundOnChannel hands it back once the
	/// clip has finished.
	/// </summary>
	public void PlaySound(string soundPrefabName, float volume = 1.0f, float pitch = 1.0f, float pan = 0.0f)
	{
		if (!UserSettings.Instance.CurrentSettings.SfxActive)
		{
			return;
		}
		
		Initialize();
		
		GameObject soundChannelGO = PoolManager.Instance.Instantiate("Sound/SoundChannel");
		if (soundChannelGO != null)
		{
			soundChannelGO.transform.SetParent(_listener.transform, false);
		
			AudioSource audioSource = soundChannelGO.GetComponent<AudioSource>();

			PlaySoundOnChannel(soundPrefabName, volume, pitch, pan, audioSource, true);
		}
	}

	/// <summary>
	/// Returns the time the clip will take to finish, or 0 when there is no channel or no clip.
	/// </summary>
	private float PlaySoundOnChannel(string soundPrefabName, float volume, float pitch, float pan, AudioSource soundChannel, bool releaseAtEnd)
	{
		if (soundChannel == null)
		{
			return 0;
		}

		// load sound from resources
		AudioClip soundEffect = Resources.Load<AudioClip>(soundPrefabName);

		if (soundEffect == null)
		{
			Debug.LogWarning("SoundFX missing : " + soundPrefabName);

			// A missing clip still returns a pooled channel to the pool.
			if (releaseAtEnd)
				ReleaseAudioSource(soundChannel);

			return 0;
		}
		
		soundChannel.Stop();
		soundChannel.time = 0.0f;
		soundChannel.enabled = true;
		soundChannel.gameObject.SetActive(true);

		// set sound parameters
		soundChannel.clip = soundEffect;
		soundChannel.volume = SFX_MASTER_VOLUME * volume;
		soundChannel.panStereo = pan;
		soundChannel.pitch = pitch;
		soundChannel.loop = false;
		
		// play
		soundChannel.Play();

		// Playback time scales inversely with pitch, plus a 0.25 s margin. For example, a 2 s clip
		// at pitch 2 gives 1 + 0.25 = 1.25 s.
		float soundTime = (soundEffect.length / pitch) + 0.25f;

		if (releaseAtEnd)
		{
			// Guards against a zero or negative duration, which a negative pitch can produce.
			if (soundTime <= 0f)
			{
				ReleaseAudioSource(soundChannel);
			}
			else if (soundChannel != null)
			{
				var tmp = soundChannel;
				DOVirtual.DelayedCall(soundTime, () => ReleaseAudioSource(tmp), true);
			}
		}

		return soundTime;
	}
	
	public void StopSound(string soundPrefabName)
	{
		
	}
	
	/// <summary>
	/// Killing the previous tweener keeps two fades from fighting over the same property.
	/// </summary>
	public void FadeMusicVolumeControl(float volume, float fadeTime)
	{
		if (_volumeControlTweener != null)
		{
			_volumeControlTweener.Kill();
			_volumeControlTweener = null;
		}
		
		_volumeControlTweener = DOTween.To(()=> MusicVolumeControl, val => MusicVolumeControl = val, volume, fadeTime);
	}
	
	public void FadeMusicLowPass(float limit, float fadeTime)
	{
		if (_musicLowPassTweener != null)
		{
			_musicLowPassTweener.Kill();
			_musicLowPassTweener = null;
		}
		
		_musicLowPassTweener = DOTween.To(()=> MusicLowPass, val => MusicLowPass = val, limit, fadeTime);
	}
}

public class MusicLoadingData
{
	public string musicPrefabName;
	public bool loop;
	public float volume;
	public float fadeOut;
	public float fadeIn;
	public bool forceRestart;
	public AudioClip audioClip;
}

/// <summary>
/// Tracks the reused source for a named channel and its pending delayed disable.
/// </summary>
public class StopChannel
{
	public AudioSource audioSource;
	public Tween disableTween;
}

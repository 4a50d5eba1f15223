/*
 * Serializable description of one effect that an ability plays. It covers which target and anchor
 * to use, the spawn offset and delay, the prefab and its recolor, screen flash and shake, bounce,
 * monster flash and sound, and whether the effect stays grounded or follows its target.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

public class AbilityFXDescription
{
	[JsonProperty("spawnInCenter")]
	public bool SpawnInCenter;
	[JsonProperty("applyToFilter")]
	public AbilityTargetFilter applyToFilter = AbilityTargetFilter.all;
	[JsonProperty("applyTo")]
	public AbilityTarget ApplyTo;
	[JsonProperty("prefab")]
	public string Prefab;
	[JsonProperty("recolor")]
	public string Recolor;
	[JsonProperty("anchor")]
	public AbilityFXAnchor Anchor;
	[JsonProperty("offsetX")]
	public float OffsetX;
	[JsonProperty("offsetY")]
	public float OffsetY;
	[JsonProperty("offsetZ")]
	public float OffsetZ;
	[JsonProperty("delay")]
	public float Delay;
	[JsonProperty("flash")]
	public string Flash;
	/// <summary>
	/// The flash duration, shake amplitude, shake frequency and monster flash duration have
	/// non-zero defaults that apply whenever the JSON omits them.
	/// </summary>
	[JsonProperty("flashDuration")]
	public float FlashDuration = 0.1f;
	[JsonProperty("shakeDuration")]
	public float ShakeDuration;
	[JsonProperty("shakeAmplitude")]
	public float ShakeAmplitude = 0.6f;
	[JsonProperty("shakeFrequency")]
	public float ShakeFrequency = 50;
	[JsonProperty("bounce")]
	public float Bounce;
	[JsonProperty("monsterFlash")]
	public string MonsterFlash;
	[JsonProperty("monsterFlashDuration")]
	public float MonsterFlashDuration = 2;
	[JsonProperty("sound")]
	public string SoundFX;
	[JsonProperty("grounded")]
	public bool Grounded;
	[JsonProperty("noFollow")]
	public bool NoFollow;
	/// <summary>
	/// Defaults to true, unlike the other flags, so an effect keeps the same target unless the JSON
	/// says otherwise.
	/// </summary>
	[JsonProperty("sameTarget")]
	public bool SameTarget = true;
	[JsonProperty("impactDelay")]
	public float ImpactDelay;
}

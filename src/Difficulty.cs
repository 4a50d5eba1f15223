using System;
using Newtonsoft.Json;

/// <summary>
/// No JsonProperty attributes here, so JSON keys must match the lower-case field names exactly.
/// </summary>
[Serializable]
public class Difficulty
{
	public String id;
	public String color;
	public String bgColor;

	/// <summary>
	/// Multipliers default to 1 so a difficulty that omits one leaves that value unscaled.
	/// </summary>
	public float hpMul = 1;
	public float dpMul = 1;
	public float scMul = 1;
	public float xpMul = 1;

	public float lootsMul = 1;
	public float foodMul = 1;

	// Unlock next difficulty after this chapter was cleared 
	public int chapterToUnlockNext = 5;
}

/*
 * Holds one ability's data as loaded from JSON, and turns it into a localized description for a
 * given monster. Numeric parameters are strings that hold either one value or a "from/to" pair. A
 * pair is interpolated by the monster's ability level between 1 and maxLevel. The results fill
 * placeholders in the localized text "<Id>_desc" before it is pretty-printed.
 */
using System;
using System.Xml.Serialization;
using System.Globalization;
using UnityEngine;
using Newtonsoft.Json;


[Serializable]
public class AbilityDefinition
{
	[JsonProperty("id")]
	public string Id;
	[JsonProperty("action")]
	public AbilityAction Action;
	[JsonProperty("applyToFilter")]
	public AbilityTargetFilter applyToFilter = AbilityTargetFilter.all;
	[JsonProperty("attackerFilter")]
	public AbilityTargetFilter attackerFilter = AbilityTargetFilter.all;
	[JsonProperty("defenderFilter")]
	public AbilityTargetFilter defenderFilter = AbilityTargetFilter.all;
	[JsonProperty("applyTo")]
	public AbilityTarget ApplyTo;
	[JsonProperty("trigger")]
	public AbilityTrigger Trigger;
	[JsonProperty("duration")]
	public AbilityDuration Duration;
	[JsonProperty("damagesElement")]
	public ExtendedElement DamagesElement = ExtendedElement.neutral;
	[JsonProperty("fxElement")]
	public ExtendedElement FXElement = ExtendedElement.neutral;
	[JsonProperty("actionParam")]
	public string ActionParam;
	[JsonProperty("triggerParam")]
	public string TriggerParam;
	[JsonProperty("durationParam")]
	public string DurationParam;
	[JsonProperty("startFX")]
	public AbilityFXDescription StartFX;
	[JsonProperty("stateFX")]
	public AbilityFXDescription stateFX;
	[JsonProperty("triggerFX")]
	public AbilityFXDescription triggerFX;
	[JsonProperty("resolveTargetOnce")]
	public bool ResolveTargetOnce;
	[JsonProperty("icon")]
	public string Icon;
	/// <summary>
	/// Top ability level, used as the end of the interpolation range; 5 when the JSON does not set
	/// it.
	/// </summary>
	[JsonProperty("maxLevel")]
	public int maxLevel = 5;

	/// <summary>
	/// Gives null when no icon is set, so callers can tell "no icon" apart from a path.
	/// </summary>
	public string IconTexturePath{
		get {
			if (Icon != null) {
				return "AbilityStatus/" + Icon;
			} else {
				return null;
			}
		}
	}

	/// <summary>
	/// Parses "a/b" as a value interpolated from a to b; for example "10/50" at interpolation 0.5
	/// gives 10 + 0.5 * 40 = 30. Null or empty input gives 0, not a percent.
	/// </summary>
	public static float ParseParamValue (string paramValue, float interpolation, out bool isPercent) {
		if (string.IsNullOrEmpty(paramValue)) {
			isPercent = false;
			return 0;
		}
		// Only the first two parts of the split are read. A single value is parsed without
		// trimming, while both halves of a pair are trimmed.
		string[] split = paramValue.Split ("/".ToCharArray());
		if (split.Length == 1) {
			return ParseParamValue (split[0], out isPercent);
		}
		float from = ParseParamValue (split[0].Trim (), out isPercent);
		// isPercent ends up as the flag of the second half, because this call overwrites the one
		// before it.
		float to = ParseParamValue (split[1].Trim (), out isPercent);
		return from + (interpolation * (to - from));
	}

	/// <summary>
	/// A trailing "%" only sets isPercent; "25%" parses to 25, not 0.25.
	/// </summary>
	public static float ParseParamValue (string paramValue, out bool isPercent){
		if (paramValue.EndsWith ("%")) {
			isPercent = true;
			paramValue = paramValue.Substring (0, paramValue.Length - 1);
		} else {
			isPercent = false;
		}
		// The invariant culture keeps "1.5" parsing the same on every device locale. Text that
		// isn't a number throws FormatException.
		float value = float.Parse (paramValue, CultureInfo.InvariantCulture);
		return value;
	}

	public string GetDescriptionString (PlayerMonster monster, bool lightBG = false)  {

		// Level 1 maps to 0 and maxLevel maps to 1; for example AbilityLevel 3 with maxLevel 5
		// gives 2 / 4 = 0.5. A null monster uses the level-1 values.
		float interpolation = monster == null ? 0 : (float) ((monster.AbilityLevel - 1) / (maxLevel - 1f));
		bool _;

		string description = (string) LocalizationManager.Instance.Localize(Id + "_desc");

		int durationValue = Mathf.RoundToInt(ParseParamValue(DurationParam, interpolation, out _));
		description = description.Replace("{duration}", durationValue.ToString());

		// For ModifyElement the action placeholders are left in the text untouched.
		if (Action != AbilityAction.ModifyElement) {
			bool actionValueIsPercent;
			float actionValue = ParseParamValue(ActionParam, interpolation, out actionValueIsPercent);
			description = description.Replace("{action}", this.FormatNumber(actionValue, actionValueIsPercent));
			// {action_inc} and {action_dec} show the distance from 100. For example, 130% gives
			// "30%" and "-30%".
			description = description.Replace("{action_inc}", this.FormatNumber(actionValue - 100, actionValueIsPercent));
			description = description.Replace("{action_dec}", this.FormatNumber(100 - actionValue, actionValueIsPercent));
		}

		// A light background passes 0.5 and 0.1 to PrettyPrint instead of 1 and 0.
		return LocalizationManager.Instance.PrettyPrint(description, lightBG ? 0.5f : 1, lightBG ? 0.1f : 0f);
	}

	/// <summary>
	/// Both branches round with Mathf.RoundToInt, which sends a value halfway between two integers
	/// to the even one (2.5 becomes 2). The percent branch only appends "%".
	/// </summary>
	private string FormatNumber(float f, bool isPercent) {
		string text;
		if (isPercent) {
			int num = Mathf.RoundToInt(f);
			text = num.ToString() + "%";
		} else {
			text = Mathf.RoundToInt(f).ToString();
		}
		return text;
	}
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

/// <summary>
/// One quest of a thread: reach Goal on what ConditionID names, by Type (a challenge counter, the
/// currencies and items held, or the monsters held), for Reward.
/// </summary>
[Serializable]
public class QuestDefinition
{
	[JsonProperty("id")]
	public string Id;
	[JsonProperty("type")]
	public QuestType Type;
	/// <summary>
	/// A counter, item or monster id; "*" stands for any run of characters ("Summon_*").
	/// </summary>
	[JsonProperty("conditionId")]
	public string ConditionID;
	/// <summary>
	/// A Count quest starts from the existing counters it matches rather than from 0.
	/// </summary>
	[JsonProperty("inheritCounter")]
	public bool InheritCounter;
	/// <summary>
	/// Skipped when the thread advances.
	/// </summary>
	[JsonProperty("disabled")]
	public bool Disabled;
	[JsonProperty("goal")]
	public int Goal = 1;
	[JsonProperty("monsterFilter")]
	public MonsterFilter MonsterFilter = MonsterFilter.Has;
	[JsonProperty("monsterFilterValue")]
	public int MonsterFilterValue;
	[JsonProperty("reward")]
	public Valuable Reward;
	/// <summary>
	/// Localisation key of the objective, formatted with the goal; null gives "&lt;id&gt;_caption".
	/// </summary>
	[JsonProperty("caption")]
	[DefaultValue(null)]
	public string Caption;
	/// <summary>
	/// The deep link that the quest's show button travels to.
	/// </summary>
	[JsonProperty("link")]
	[DefaultValue(null)]
	public string Link;
	/// <summary>
	/// Dialog shown after travelling to the link, or null.
	/// </summary>
	[JsonProperty("tutoDialog")]
	[DefaultValue(null)]
	public List<DialogModel> TutoDialog;

	/// <summary>
	/// Whether an id (counter, item or monster) is the one ConditionID names, with its wildcards.
	/// </summary>
	public bool MatchConditionID(string id)
	{
		if (string.IsNullOrEmpty(ConditionID) || id == null)
		{
			return false;
		}

		if (ConditionID.IndexOf('*') < 0)
		{
			return ConditionID == id;
		}

		string pattern = "^" + Regex.Escape(ConditionID).Replace("\\*", ".*") + "$";
		return Regex.IsMatch(id, pattern);
	}
}

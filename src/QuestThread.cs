using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

/// <summary>
/// A chain of quests from the config (GameConfig.QuestThreads), followed one quest at a time
/// (QuestProgression).
/// </summary>
[Serializable]
public class QuestThread
{
	[JsonProperty("id")]
	public string Id;
	[JsonProperty("quests")]
	public List<QuestDefinition> Quests = new List<QuestDefinition>();
	/// <summary>
	/// A locked thread is listed, dimmed, with its "&lt;id&gt;_locked" text, and cannot be followed.
	/// </summary>
	[JsonProperty("locked")]
	public bool IsLocked;
	/// <summary>
	/// The portrait image; null gives "Portraits/&lt;Id&gt;.png".
	/// </summary>
	[JsonProperty("portrait")]
	[DefaultValue(null)]
	public string Portrait;
}

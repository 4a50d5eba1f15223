using System;
using System.ComponentModel;
using Newtonsoft.Json;

/// <summary>
/// One line of dialog: who speaks, with which portrait, the text key, and how the pop-up is laid
/// out. Read from the content (tutorial dialogs, campaign start and complete dialogs, quests); the
/// layout defaults are those of DialogPopupScript.Configure.
/// </summary>
[Serializable]
public class DialogModel
{
	/// <summary>
	/// Localisation key of the speaker's name; also names the portrait when Image is not set.
	/// </summary>
	[JsonProperty("character")]
	public string CharacterName;
	[JsonProperty("image")]
	[DefaultValue(null)]
	public string Image;
	/// <summary>
	/// Localisation key of the text.
	/// </summary>
	[JsonProperty("text")]
	public string DialogText;
	[JsonProperty("position")]
	public DialogPosition Position = DialogPosition.top;
	[JsonProperty("margin")]
	public float Margin = 30;
	[JsonProperty("height")]
	public float Height = 300;
	[JsonProperty("flipImage")]
	public bool FlipImage;
	[JsonProperty("legendImage")]
	[DefaultValue(null)]
	public string LegendImage;
	/// <summary>
	/// -1 lets the pop-up size the legend image itself.
	/// </summary>
	[JsonProperty("legendWidth")]
	public float LegendWidth = -1;
	[JsonProperty("prettyPrint")]
	public bool PrettyPrint;
	/// <summary>
	/// Name of a scene object that the attract flash points at while the line shows.
	/// </summary>
	[JsonProperty("attract")]
	[DefaultValue(null)]
	public string Attract;

	public DialogModel()
	{
	}

	public DialogModel(string text, string character, string image, DialogPosition position)
	{
		DialogText = text;
		CharacterName = character;
		Image = image;
		Position = position;
	}
}

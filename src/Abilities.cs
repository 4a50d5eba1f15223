/*
 * Serializable root that holds the ability definitions, read from the JSON key "abilities" or from
 * XML "Ability" elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

[Serializable]
public class Abilities
{
	[JsonProperty("abilities")]
	[XmlElement("Ability")]
	public List<AbilityDefinition> AbilitiesList;
}

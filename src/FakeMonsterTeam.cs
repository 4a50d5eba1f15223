/*
 * Holds a list of player monsters, read from the "monsters" JSON key or from repeated Monster XML
 * elements; MonsterDefinitions uses it for its DefaultTeam.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

[System.Serializable]
public class FakeMonsterTeam
{
    [JsonProperty("monsters")]
	[XmlElement("Monster")]
	public List<PlayerMonster> Monsters = new List<PlayerMonster>();
}

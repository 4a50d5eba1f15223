/*
 * Root container deserialized from JSON, holding the event definitions under "events".
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

public class EventsDefinition
{
	[JsonProperty("events")]
	public List<EventDefinition> events;
}

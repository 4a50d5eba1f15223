/*
 * Holds a player's uid and name as two public string fields.
 */
using System.Xml.Serialization;

public class EnlistedPlayer
{
	public string uid;
	public string name;
}

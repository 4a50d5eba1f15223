/*
 * Plain data holders with no logic: a device-transfer reply listing game summaries, a validation
 * reply for an fbUId, and an old/new id pair.
 */
using System.Collections.Generic;
public class IdMap
{
	public string oldId;

	public string newId;
}
public class DeviceTransferRQData
{
	public List<DungeonMonstersGame> games;

	/// <summary>
	/// Stays -1 unless the deserialized data supplies a value.
	/// </summary>
	public int left = -1;

	public bool authFlag = true;
}
public class FBValidationResult
{
	public string fbUId;

	public bool fbValide;

	public bool authFlag = true;
}
public class DungeonMonstersGame
{
	public string playerID;

	public string playerName;

	public string deviceName;

	public int level;

	public int totalHC;

	public int totalSC;
}

/*
 * Carries one server sync response: status, backend URL, clock check, update data, progression,
 * ally lists, inbox result and ally code.
 */
using System;
using System.Collections.Generic;

public class SyncResult
{
	public string serverStatus;
	public string newBackendURL;
	public bool invalidTime;
	public DateTime serverTime;
	/// <summary>
	/// Starts true, so it stays set unless the code filling this object clears it.
	/// </summary>
	public bool authFlag = true;
	public BootData update;
	public int Channel;
	public ServerProgression progress;
	public List<Ally> allyList;
	public List<Ally> syncedFriends;
	public InboxSyncResult syncInboxResult;
	public string userAllyCode;
}

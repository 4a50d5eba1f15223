/*
 * Request body for progression sync: retrieve and force-save flags, client details, saved
 * progress, friend and ally data, and inbox settings.
 */
using System.Collections.Generic;
public class ProgressionSyncParams
{
	public bool retrieveProgress;

	public bool forceSave;

	public string platform;

	public string clientVersion;

	public ServerProgression progress;

	public List<string> friendsList;

	public AllyRegistration allyRegistration;

	public string loc;

	public string notifId;

	public float timeZone;

	public bool syncFriends;

	public InboxSyncParam syncInbox;

	public List<string> excludeAllies;
}

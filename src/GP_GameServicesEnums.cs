using UnityEngine;

public enum GPAchievementState {
	/// <summary>
	/// STATE_UNLOCKED is 0, so a default value reads as unlocked.
	/// </summary>
	STATE_UNLOCKED = 0, 
	STATE_REVEALED = 1, 
	STATE_HIDDEN = 2
}

public enum GPConnectionState {
	/**
     * Indicates that the GamesClient was created without any activity during initialization, 
     * and signInSilently() was not called.
     */
	STATE_UNCONFIGURED = 0, 
    /**
     * Indicates that the GamesClient is not connected and isn't trying to connect, due to either
     * signInSilently failing or due to a call to disconnect().
     */
	STATE_DISCONNECTED = 1,
    /**
     * Indicates that a connection to the GamesClient has been requested.
     */
	STATE_CONNECTING = 2,
	/**
     * Indicates that the GamesClient is connected.
     */
	STATE_CONNECTED = 3
	
}

public enum GPCollectionType {
	
	/// <summary>
	/// GLOBAL is 0 here but 1 in GK_CollectionType, so convert between them by name, not by number.
	/// </summary>
	GLOBAL = 0,
	FRIENDS = 1
}

public enum GPBoardTimeSpan {
	
	ALL_TIME = 2,
	WEEK = 1,
	TODAY = 0
}

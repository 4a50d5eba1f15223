/*
 * Shared enumerations for ads, storage, in-app products, push services, game services, dialogs and
 * licensing, plus a command-result delegate and a static class of tag strings. Many enums pin
 * explicit integer values, so an int cast to one of them maps by number, and editing a number
 * changes which member a given int selects. Members without explicit values are numbered from 0 in
 * declaration order. The delegate and the string constants link other code through shared values
 * rather than shared state.
 */
using UnityEngine;

public enum AMN_BannerAlign {Top, TopLeft, TopRight, Bottom, BottomLeft, BottomRight} 

public enum AN_ExternalStorageType {Music, Podcasts, Ringtones, Alarms, Notifications, Pictures, Movies, Download, DCIM, Documents}


/// <summary>
/// Implicit values 0 to 2; Consumable and NonConsumable share numbers with ISN_InAppType, which has
/// no Subscription.
/// </summary>
public enum AN_InAppType {Consumable, NonConsumable, Subscription}
/// <summary>
/// Numbering starts at 1, so the default value 0 names no member; ISN_SoomlaEvent uses the same 1
/// to 4 numbering.
/// </summary>
public enum AN_SoomlaEventType {SOOMLA_EVENT_STARTED = 1, SOOMLA_EVENT_FINISHED = 2, SOOMLA_EVENT_CNACELED = 3, SOOMLA_EVENT_FAILED = 4}
public enum AN_SoomlaSocialProvider {FACEBOOK = 1, TWITTER = 2, GOOGLE = 3, INSTAGRAM = 4}

public enum AN_PushNotificationService {Google, OneSignal, Parse}
public enum AN_PlusBtnAnnotation {  ANNOTATION_NONE = 0,  ANNOTATION_BUBBLE = 1,  ANNOTATION_INLINE = 2}
public enum AN_PlusBtnSize {  SIZE_SMALL = 0,  SIZE_MEDIUM = 1,  SIZE_TALL = 2,  SIZE_STANDARD = 3}
#region Enums


/// <summary>
/// Values rise with severity, so a comparison such as level &gt;= WARNING selects WARNING and ERROR
/// only.
/// </summary>
public enum GPLogLevel {
	VERBOSE = 0,
	INFO = 1,
	WARNING = 2,
	ERROR = 3
}


/// <summary>
/// Values are not contiguous (SERVICE_UPDATING is 18, SERVICE_INVALID is 9), so an int such as 5
/// casts to an unnamed value and Enum.IsDefined returns false for it.
/// </summary>
public enum GP_PlayServicesStatus {
	SUCCESS = 0,
	SERVICE_MISSING = 1,
	SERVICE_UPDATING = 18,
	SERVICE_VERSION_UPDATE_REQUIRED = 2,
	SERVICE_DISABLED = 3,
	SERVICE_INVALID = 9
}


//----------------------------------------------	
//  TURN BASE MATCH
//----------------------------------------------	
public enum GP_TBM_MatchesSortOrder {
    SORT_ORDER_MOST_RECENT_FIRST = 0,
    SORT_ORDER_SOCIAL_AGGREGATION = 1
}

public enum GP_TBM_MatchStatus {
    MATCH_STATUS_AUTO_MATCHING = 0,
    MATCH_STATUS_ACTIVE = 1,
    MATCH_STATUS_COMPLETE = 2,
    MATCH_STATUS_EXPIRED = 3,
    MATCH_STATUS_CANCELED = 4
}

public enum GP_TBM_MatchTurnStatus {
	MATCH_TURN_STATUS_INVITED = 0,
    MATCH_TURN_STATUS_MY_TURN = 1,
    MATCH_TURN_STATUS_THEIR_TURN = 2,
    MATCH_TURN_STATUS_COMPLETE = 3
}

public enum GP_TBM_ParticipantResult {
    /// <summary>
    /// -1 sits below the other results, 0 to 5, so default(GP_TBM_ParticipantResult) is
    /// MATCH_RESULT_WIN, not MATCH_RESULT_UNINITIALIZED.
    /// </summary>
    MATCH_RESULT_UNINITIALIZED = -1,
    MATCH_RESULT_WIN = 0,
    MATCH_RESULT_LOSS = 1,
    MATCH_RESULT_TIE = 2,
    MATCH_RESULT_NONE = 3,
    MATCH_RESULT_DISCONNECT = 4,
    MATCH_RESULT_DISAGREED = 5
}



public enum GPAchievementType {
	
	TYPE_STANDARD = 0,
	TYPE_INCREMENTAL = 1
}

/// <summary>
/// RESULT_OK is -1, so the default value 0 is RESULT_CANCELED; the first three codes match
/// AdroidActivityResultCodes number for number, and the rest run from 10001 to 10008.
/// </summary>
public enum GP_GamesActivityResultCodes {
	RESULT_OK = -1, 
	RESULT_CANCELED = 0, 
	RESULT_FIRST_USER = 1,
	RESULT_RECONNECT_REQUIRED = 10001, 
	RESULT_SIGN_IN_FAILED = 10002, 
	RESULT_LICENSE_FAILED = 10003, 
	RESULT_APP_MISCONFIGURED = 10004, 
	RESULT_LEFT_ROOM = 10005, 
	RESULT_NETWORK_FAILURE = 10006, 
	RESULT_SEND_REQUEST_FAILED = 10007, 
	RESULT_INVALID_ROOM = 10008
}

/// <summary>
/// Same numbering as GP_RTM_PackageType and GK_MatchSendDataMode: reliable 0, unreliable 1.
/// </summary>
public enum GP_RTM_MessageType {
	Reliable = 0,
	Unreliable = 1
}

public enum GP_RTM_RoomStatus {
	/// <summary>
	/// A -1 variant shares this enum with the statuses 0 to 3.
	/// </summary>
	ROOM_VARIANT_DEFAULT = -1,
	ROOM_STATUS_INVITING = 0,
	ROOM_STATUS_AUTO_MATCHING = 1,
	ROOM_STATUS_CONNECTING = 2,
	ROOM_STATUS_ACTIVE = 3
}

public enum GP_QuestSortOrder {
	/// <summary>
	/// Listed out of numeric order; the value counts, so the default 0 is
	/// SORT_ORDER_RECENTLY_UPDATED_FIRST.
	/// </summary>
	SORT_ORDER_ENDING_SOON_FIRST = 1,
	SORT_ORDER_RECENTLY_UPDATED_FIRST = 0
}

public enum GP_QuestState {
	/// <summary>
	/// Values run from 1 to 6 regardless of listing order, so 0 names no member.
	/// </summary>
	STATE_ACCEPTED = 3,
	STATE_COMPLETED = 4,
	STATE_EXPIRED = 5,
	STATE_FAILED = 6,
	STATE_OPEN = 2,
	STATE_UPCOMING = 1
}

public enum GPGameRequestType {
	TYPE_GIFT = 1, 
	TYPE_WISH = 2
}

public enum GP_InvitationType {
	INVITATION_TYPE_REAL_TIME = 0, 
	INVITATION_TYPE_TURN_BASED = 1
}

public enum GP_RTM_ParticipantStatus {
	STATUS_NOT_INVITED_YET = 0,
	STATUS_INVITED = 1,
	STATUS_JOINED = 2,
	STATUS_DECLINED = 3,
	STATUS_LEFT = 4,
	STATUS_FINISHED = 5,
	STATUS_UNRESPONSIVE = 6
}

public enum GP_RTM_PackageType {
	RELIABLE = 0,
	UNRELIABLE = 1
}


#endregion
/// <summary>
/// Same first five members as AndroidDialogResult, so YES to DECLINED are 0 to 4 in both, but there
/// is no CLOSED.
/// </summary>
public enum IOSDialogResult {YES, NO, RATED, REMIND, DECLINED}
/// <summary>
/// Starts at 1, so 0 names no mode.
/// </summary>
public enum IOSDateTimePickerMode {Time = 1, Date = 2, DateAndTime = 3, CountdownTimer = 4}
public enum GADBannerSize {BANNER = 1, SMART_BANNER = 2, FULL_BANNER = 3, LEADERBOARD = 4, MEDIUM_RECTANGLE = 5}
public enum GADInAppResolution {RESOLUTION_SUCCESS = 0, RESOLUTION_FAILURE = 1, RESOLUTION_INVALID_PRODUCT = 2, RESOLUTION_CANCELLED = 3}
/// <summary>
/// Implicit values 0 to 8, with ERROR_NONE as the default.
/// </summary>
public enum AN_LicenseErrorCode {ERROR_NONE, ERROR_RETRY, ERROR_CHECK_IN_PROGRESS, ERROR_INVALID_PACKAGE_NAME, ERROR_INVALID_PUBLIC_KEY, ERROR_MISSING_PERMISSION, ERROR_NON_MATCHING_UID, ERROR_NOT_MARKET_MANAGED, ERROR_UNKNOWN}
public enum AN_LicenseStatusCode {RESULT_ALLOW, RESULT_DONTALLOW, RESULT_ERROR }
/// <summary>
/// Implicit TODAY 0, WEEK 1, ALL_TIME 2 match GK_TimeSpan's explicit numbers.
/// </summary>
public enum GC_ScoreTimeSpan {TODAY, WEEK, ALL_TIME}
/// <summary>
/// DENIED is -1, so the default value 0 is PERMISSION_GRANTED.
/// </summary>
public enum AN_PermissionState {PERMISSION_GRANTED = 0, PERMISSION_DENIED = -1}
public enum GK_PhotoSize {GKPhotoSizeSmall, GKPhotoSizeNormal}
/// <summary>
/// The reverse of GPCollectionType, where GLOBAL is 0 and FRIENDS is 1, so casting between the two
/// by number swaps the meaning.
/// </summary>
public enum GK_CollectionType {GLOBAL = 1, FRIENDS = 0}
public enum GK_TimeSpan {ALL_TIME = 2, WEEK = 1, TODAY = 0}
public enum GoogleAnalyticsHitType {PAGEVIEW, APPVIEW, EVENT, TRANSACTION, ITEM, SOCIAL, EXCEPTION, TIMING, SCREENVIEW}
public enum GooglePurchaseState {PURCHASED = 0, CANCELED = 1, REFUNDED = 2}
public enum GK_MatchSendDataMode {RELIABLE, UNRELIABLE}
public enum GK_MatchType {TurnBased, RealTime}
public enum AdroidActivityResultCodes {RESULT_OK = -1, RESULT_CANCELED = 0, RESULT_FIRST_USER = 1}

public enum GK_TurnBasedParticipantStatus {Unknown = 0, Invited = 1, Declined = 2, Matching = 3, Active = 4, Done = 5}
public enum GK_TurnBasedMatchStatus {Unknown = 0, Open = 1, Ended = 2, Matching = 3}
public enum GK_PlayerConnectionState {Unknown = 0, Connected = 1, Disconnected = 2}
public enum GK_InviteRecipientResponse {Accepted = 0, Declined = 1, Failed = 2, Incompatible = 3, UnableToConnect = 4, NoAnswer = 5}
public enum GoogleGender {Unknown, Male, Female}

public enum ISN_SoomlaEvent {STARTED = 1, FINISHED = 2, CANCELLED = 3, FAILED = 4}
public enum ISN_InAppType {Consumable, NonConsumable}
public enum ISN_SoomlaAction {UPDATE_STATUS = 0, UPDATE_STORY = 1, UPLOAD_IMAGE = 2, GET_CONTACTS = 3, GET_FEED = 4}

public enum AMN_InAppType {CONSUMABLE, ENTITLED, SUBSCRIPTION}

/// <summary>
/// The response is untyped, so each handler must cast it to the type it expects.
/// </summary>
public delegate void CommandResultDelegate(object response, RequestResultType status, string error);

public enum FrameRateMode {Fixed, Automatic}
public enum DialogPosition {top, bottom}
/// <summary>
/// specialEvent is 0, below easy 1 through extreme 4, so numeric comparisons rank it under every
/// difficulty.
/// </summary>
public enum EventDifficulty {specialEvent, easy, intermediate, hard, extreme}

/// <summary>
/// Being const, these values are copied into each use at compile time; field names and values
/// differ in places (GachaMenu is "SummonMenu", DungeonsContext is "Campaigns"), so matching works
/// on the value.
/// </summary>
public static class DLTags {
	public const string PvPMenu = "PVP";
	/// <summary>
	/// These three prefixes end with a colon, unlike the whole-string menu and context tags below.
	/// </summary>
	public const string OfferLinkerPrefix = "Offer:";
	public const string redeemCodePrefix = "Code:";
	public const string MonsterCardPrefix = "MonsterCard:";
	public const string CampaignMenu = "CampaignMenu";
	public const string CampaignDetailsMenu = "CampaignDetailMenu";
	public const string MonstersMenu = "MonsterMenu";
	public const string TeamMenu = "TeamMenu";
	public const string DungeonsContext = "Campaigns";
	public const string EventsContext = "Events";
	public const string StarEvoContext = "StarEvo";
	public const string EvoContext = "Evo";
	public const string GoldShop = "GoldShop";
	public const string DiamondShop = "DiamondShop";
	public const string ItemShop = "ItemsShop";
	public const string ShopMenu = "ShopMenu";
	public const string GachaMenu = "SummonMenu"; 
}

/// <summary>
/// Outcome of a request to the game's backend, as ServerCommandManager reports it: Success, Error
/// (the error string says why, in the "N:message" form) or TimeOut (no answer in time).
/// </summary>
public enum RequestResultType
{
	Success,
	Error,
	TimeOut
}

// The game server stand-in: a refused request. It answers the HTTP status with the error body that
// the game's ServerCommandManager reads: {"error":{"code":N,"message":"..."}}.
using System;

namespace GameServer
{
	public class CommandError : Exception
	{
		public int Status { get; private set; }
		public int Code { get; private set; }

		public CommandError(int status, int code, string message)
			: base(message)
		{
			Status = status;
			Code = code;
		}

		public static CommandError InvalidSession()
		{
			return new CommandError(401, 401, "Invalid Session");
		}

		public static CommandError BadRequest(string message)
		{
			return new CommandError(400, 400, message);
		}

		public static CommandError NotFound(string message)
		{
			return new CommandError(404, 404, message);
		}

		public static CommandError Refused(string message)
		{
			return new CommandError(403, 403, message);
		}
	}
}

// Stand-in for the Parse SDK (Parse): the old game server's SDK; there is no server, so every call fails (faulted task, ParseException).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Parse
{
    /// <summary>
    /// Each call the Parse SDK would send to its server gives a task already faulted with
    /// ConnectionFailed, so CurrentUser is never set, and the installation id is new each run.
    /// </summary>
    public class ParseException : Exception
    {
        public enum ErrorCode { ConnectionFailed = 100 }

        public ErrorCode Code { get; private set; }

        public ParseException(ErrorCode code, string message) : base(message)
        {
            Code = code;
        }

        internal static Task<T> NoServer<T>()
        {
            return Task.FromException<T>(new ParseException(ErrorCode.ConnectionFailed, "no server"));
        }
    }

    public static class ParseCloud
    {
        public static Task<T> CallFunctionAsync<T>(string name, IDictionary<string, object> parameters)
        {
            return ParseException.NoServer<T>();
        }
    }

    public class ParseUser
    {
        // Logging in never succeeds, so there is no current user.
        public static ParseUser CurrentUser { get; private set; }

        public string ObjectId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }

        public static Task<ParseUser> LogInAsync(string username, string password)
        {
            return ParseException.NoServer<ParseUser>();
        }

        public static void LogOut()
        {
            CurrentUser = null;
        }

        public Task SignUpAsync()
        {
            return ParseException.NoServer<ParseUser>();
        }

        public Task<ParseUser> FetchAsync()
        {
            return ParseException.NoServer<ParseUser>();
        }
    }

    public class ParseInstallation
    {
        public static ParseInstallation CurrentInstallation { get; } = new ParseInstallation();

        public Guid? InstallationId { get; set; } = Guid.NewGuid();
    }
}

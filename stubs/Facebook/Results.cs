// Stand-in for the Facebook SDK (Facebook.Unity): the results that its callbacks get, and the access token.
using System.Collections.Generic;

namespace Facebook.Unity
{
    public interface IResult
    {
        string Error { get; }
        IDictionary<string, object> ResultDictionary { get; }
    }

    public interface ILoginResult : IResult { }
    public interface IShareResult : IResult { }

    public interface IGraphResult : IResult
    {
        UnityEngine.Texture2D Texture { get; }
    }

    // Every answer of the stand-in: cancelled, or failed with an error; never any data.
    internal class FacebookResult : ILoginResult, IShareResult, IGraphResult
    {
        public string Error { get; private set; }
        public bool Cancelled { get; private set; }
        public IDictionary<string, object> ResultDictionary { get; } = new Dictionary<string, object>();
        public UnityEngine.Texture2D Texture { get { return null; } }

        public static FacebookResult MakeCancelled() { return new FacebookResult { Cancelled = true }; }
        public static FacebookResult MakeFailed(string error) { return new FacebookResult { Error = error }; }
    }

    public class AccessToken
    {
        // Nobody is logged in, so there is never a current token.
        public static AccessToken CurrentAccessToken { get { return null; } }

        public string TokenString { get; private set; }
        public string UserId { get; private set; }
    }
}

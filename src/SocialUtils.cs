/*
 * Wraps Facebook SDK login, Graph API queries and link sharing, plus Twitter sharing, behind
 * static calls that report back through the delegate types declared here. Each Facebook query
 * first checks FB.IsLoggedIn. When there is no session it calls the failure delegate with null.
 * Otherwise it sends a Graph request whose callback goes to a private handler, which checks
 * result.Error before choosing the success or failure delegate. Login copies the access token and
 * user id into the local registry, and disconnecting clears them and saves progression.
 */
using UnityEngine;
using Facebook.Unity;
using System.Collections.Generic;

public class SocialUtils {

    public SocialUtils()
    {
    }

    public static void ShareToTwitter(string textToDisplay)
    {
        // On iPhone the native share utility posts the text; other platforms open the configured
        // web address, with the text and resources link URL-escaped as query parameters and a
        // fixed hashtag.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            UM_ShareUtility.TwitterShare(textToDisplay, null);
        }
        else
        {
            Application.OpenURL(GlobalGameConfigManager.Instance.GameConfig.TWITTER_ADDRESS + "?text=" + WWW.EscapeURL(textToDisplay) + "&url=" + WWW.EscapeURL(GlobalGameConfigManager.Instance.GameConfig.TWITTER_RESOURCES_URL) + "&hashtags=DungeonMonsters");
        }
    }

    public static void ShareToFacebook(string linkParameter, string nameParameter, string captionParameter, string descriptionParameter, string pictureParameter, string redirectParameter = null)
    {        
        // The link and picture strings become System.Uri objects, which throw on a malformed
        // address before ShareLink is reached.
        FB.ShareLink(new System.Uri(linkParameter), nameParameter, descriptionParameter, new System.Uri(pictureParameter), ShareCallBack);       
    }

    private static void ShareCallBack(IShareResult result)
    {
    }

    public delegate void FacebookCallbackHandler(AccessToken result);

    public static void ConnectToFacebook(FacebookCallbackHandler successCallback, FacebookCallbackHandler failCallback)
    {
        List<string> permissions = new List<string>();
        permissions.Add("public_profile");
        permissions.Add("email");

        // The lambda captures both delegates so they travel with the asynchronous login result
        // into ConnectCallBack.
        FB.LogInWithReadPermissions(permissions, delegate (ILoginResult result)
        {
            ConnectCallBack(result, successCallback, failCallback);
        });
    }

    private static void ConnectCallBack(ILoginResult result, FacebookCallbackHandler successCallback, FacebookCallbackHandler failCallback)
    {
        // Success is judged by the SDK's logged-in state rather than by fields of result, so any
        // login that leaves no session takes the else branch.
        if (FB.IsLoggedIn)
        {
            // The token and user id are written to the registry before the success delegate runs,
            // so the callee finds them already stored.
            ConfigRegistry registry = UpdateManager.GetLocalRegistry();
            var access = AccessToken.CurrentAccessToken;
            registry.FBAccessToken = access.TokenString;
            registry.FBUserId = access.UserId;
            UpdateManager.UpdateLocalRegistry(registry);

            if (successCallback != null)
            {
                successCallback(access);
            }
        }
        else
        {
            if (failCallback != null)
            {
                failCallback(null);
            }
        }
    }

    public delegate void FacebookDataCallBack(IResult data);

    public static void GetFbData(FacebookDataCallBack successCallBack, FacebookDataCallBack failCallBack)
    {
        if (FB.IsLoggedIn)
        {
            // The raw Graph result is passed on unparsed; reading the names is left to the success
            // delegate.
            FB.API("/me?fields=first_name,last_name", HttpMethod.GET, delegate (IGraphResult result)
            {
                GetFbData(result, successCallBack, failCallBack);
            });
        }
        else
        {
            failCallBack(null);
        }
    }

    private static void GetFbData(IGraphResult result, FacebookDataCallBack successCallBack, FacebookDataCallBack failCallBack)
    {
        if (!string.IsNullOrEmpty(result.Error))
        {
            if (failCallBack != null)
            {                 
               failCallBack(null);
            }
        }
        else
        {
             successCallBack(result);
        }

    }
    public delegate void FacebookStringCallbackHandler(string email);

    public static void GetFacebookStringElement(string key, FacebookStringCallbackHandler successCallback, FacebookCallbackHandler failCallback)
    {
        if (FB.IsLoggedIn)
        {
            // key goes straight into the fields query and is then looked up in the reply, so key
            // "email" requests /me?fields=email and reads the "email" entry.
            FB.API("/me?fields=" + key, HttpMethod.GET, delegate (IGraphResult result)
            {
                GetEmailCallback(key, result, successCallback, failCallback);
            });
        }
        else
        {
            if (failCallback != null)
            {
                failCallback(null);
            }
        }
    }

    private static void GetEmailCallback(string key, IGraphResult result, FacebookStringCallbackHandler successCallback, FacebookCallbackHandler failCallback)
    {
        if (!string.IsNullOrEmpty(result.Error))
        {
            if (failCallback != null)
            {
                failCallback(null);
            }
        }
        else
        {
            // Success needs the key present and its value a non-empty string; a missing key, a
            // non-string value (the as cast yields null) or an empty string all reach the failure
            // delegate.
            if (result.ResultDictionary.ContainsKey(key))
            {
                string email = result.ResultDictionary[key] as string;

                if (!string.IsNullOrEmpty(email))
                {
                    if (successCallback != null)
                    {
                        successCallback(email);
                    }
                    return;
                }
            }

            if (failCallback != null)
            {
                failCallback(null);
            }
        }

    }
    public delegate void FacebookImageCallBack(Sprite result);

    public static void GetFBPicture(FacebookImageCallBack successCallback, FacebookCallbackHandler failCallback)
    {
        if (FB.IsLoggedIn)
        {
            // The SDK exposes the downloaded image as result.Texture, which GetPicture wraps in a
            // sprite.
            FB.API("/me/picture?type=large", HttpMethod.GET, delegate (IGraphResult result)
            {
                GetPicture(result, successCallback, failCallback);
            });
        }
        else
        {
            if (failCallback != null)
            {
                failCallback(null);
            }
        }
    }
    private static void GetPicture(IGraphResult result, FacebookImageCallBack successCallback, FacebookCallbackHandler failCallback)
    {
        if (!string.IsNullOrEmpty(result.Error))
        {
            if (failCallback != null)
            {
                Debug.Log("Error is : " + result.Error);
                failCallback(null);
            }
        }
        else
        {
            Texture2D tex = result.Texture;
            Debug.Log("h :: " + tex.height + " and w : " + tex.width);
            // The sprite covers the whole downloaded texture, whatever size it has.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2());
            successCallback(sprite);
        }
    }

    public static void FacebookDisconnect()
    {
        if (FB.IsLoggedIn)
        {
            // LogOut runs only with an active session, but the stored id and token are cleared and
            // progression saved either way.
            FB.LogOut();
        }
        UpdateManager.GetLocalRegistry().FBUserId = null;
        UpdateManager.GetLocalRegistry().FBAccessToken = null;
        ProgressionManager.Instance.SaveProgressionToDisk(false);
    }

}

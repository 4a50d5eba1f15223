using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The client of the game's backend. It logs the device in, keeps the session in the
/// ConfigRegistry and sends each command over HTTP to ConfigRegistry.BackendEndpointURL.
///
/// Wire protocol (every request is a POST with a JSON body, every answer is JSON):
/// - "{url}/login": body LoginParams; answer a UserSession {sessionToken, isNewUser, playerId}.
/// - "{url}/updateLogin": body UpdateLoginParams, with the session; answer a UserSession (its
///   sessionToken, when not empty, replaces the current one).
/// - "{url}/command/{command}": body the command's parameter as JSON (null when none), with the
///   session; answer a GameCommandResult {response, validTime, serverTime, channel}.
/// The session travels in the header "Authorization: Bearer {sessionToken}".
/// A refused request answers a status other than 2xx with a ServerErrorResponse
/// {"error":{"code":N,"message":"..."}}; 401 means the session is not valid.
///
/// Errors are reported as "N:message", the form UpdateScript parses: N is the server's error code
/// (else the HTTP status), 1 when the server cannot be reached, 3 for an answer that cannot be
/// read, 5 for a timeout. An invalid session reads "401:Invalid Session", which GameCommandManager
/// recognises. Every callback runs on the player loop, through CallbackInvoker.
/// </summary>
public class ServerCommandManager
{
	public delegate void LoginResultDelegate(RequestResultType status, string error);

	/// <summary>
	/// The setting that, when given, is ConfigRegistry.BackendEndpointURL.
	/// </summary>
	public const string BACKEND_URL_VARIABLE = "GAME_BACKEND_URL";

	private const float DEFAULT_TIMEOUT = 10f;

	private static ServerCommandManager _instance = new ServerCommandManager();
	public static ServerCommandManager Instance { get { return _instance; } }

	/// <summary>
	/// Timeouts are given per request, so the client itself never times out.
	/// </summary>
	private static readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

	private bool _isCommandRunning;

	private ServerCommandManager() { }

	/// <summary>
	/// True from RunCommand until its callback is called. Logins do not count.
	/// </summary>
	public bool IsCommandRunning { get { return _isCommandRunning; } }

	#region Wire models
	private class LoginParams
	{
		public string login;
		public string password;
		public string deviceId;
		public string platform;
		public string clientVersion;
	}

	private class UpdateLoginParams
	{
		public string login;
		public string password;
		public string newLogin;
		public string newPassword;
	}

	/// <summary>
	/// What came back from one HTTP request: an error string (null when it succeeded) and the body.
	/// </summary>
	private class Answer
	{
		public RequestResultType Status;
		public string Error;
		public string Body;
	}
	#endregion

	#region Public API
	/// <summary>
	/// Logs in with the registry's credentials, or, on a device with none yet, with the device
	/// login and key, which the server takes as a new account. On success the credentials and the
	/// session are kept in the registry and saved.
	/// </summary>
	public void Login(LoginResultDelegate callback)
	{
		ConfigRegistry registry = UpdateManager.GetLocalRegistry();

		LoginParams param = new LoginParams();
		if (string.IsNullOrEmpty(registry.UserId))
		{
			param.login = Utils.GetDeviceLogin();
			param.password = Utils.ComputeKey(SystemInfo.deviceUniqueIdentifier);
		}
		else
		{
			param.login = registry.UserId;
			param.password = registry.Pass;
		}
		param.deviceId = SystemInfo.deviceUniqueIdentifier;
		param.platform = Utils.GetCurrentPlateform();
		param.clientVersion = UpdateManager.CLIENT_VERSION;

		Post("login", param, null, LoginTimeOut(registry), (Answer answer) =>
		{
			UserSession session = ReadSession(answer);
			if (session != null)
			{
				ConfigRegistry reg = UpdateManager.GetLocalRegistry();
				reg.UserId = param.login;
				reg.Pass = param.password;
				reg.Session = session;
				UpdateManager.SaveLocalRegistry();
			}
			callback(answer.Status, answer.Error);
		});
	}

	/// <summary>
	/// Moves the account from the registry's login to the device login. Nothing is sent when they
	/// are already the same.
	/// </summary>
	public void UpdateLogin(LoginResultDelegate callback)
	{
		ConfigRegistry registry = UpdateManager.GetLocalRegistry();

		UpdateLoginParams param = new UpdateLoginParams();
		param.login = registry.UserId;
		param.password = registry.Pass;
		param.newLogin = Utils.GetDeviceLogin();
		param.newPassword = Utils.ComputeKey(SystemInfo.deviceUniqueIdentifier);

		if (param.newLogin == param.login)
		{
			callback(RequestResultType.Success, null);
			return;
		}

		Post("updateLogin", param, SessionToken(registry), LoginTimeOut(registry), (Answer answer) =>
		{
			UserSession session = ReadSession(answer);
			if (session != null)
			{
				ConfigRegistry reg = UpdateManager.GetLocalRegistry();
				reg.UserId = param.newLogin;
				reg.Pass = param.newPassword;
				if (!string.IsNullOrEmpty(session.SessionToken))
				{
					reg.Session = session;
				}
				UpdateManager.SaveLocalRegistry();
			}
			callback(answer.Status, answer.Error);
		});
	}

	/// <summary>
	/// Sends a command with the current session and hands the callback the answer read as
	/// resultType (a GameCommandResult), or null with the error. The callback is called exactly
	/// once, after IsCommandRunning is cleared.
	/// </summary>
	public void RunCommand(string command, object param, Type resultType, CommandResultDelegate callback, float timeout)
	{
		string token = SessionToken(UpdateManager.GetLocalRegistry());
		if (string.IsNullOrEmpty(token))
		{
			callback(null, RequestResultType.Error, "401:Invalid Session");
			return;
		}

		_isCommandRunning = true;
		Post("command/" + command, param, token, timeout, (Answer answer) =>
		{
			_isCommandRunning = false;

			object result = null;
			if (answer.Status == RequestResultType.Success)
			{
				result = Deserialize(answer, resultType);
			}
			callback(result, answer.Status, answer.Error);
		});
	}
	#endregion

	#region Helpers
	private static string SessionToken(ConfigRegistry registry)
	{
		return registry.Session != null ? registry.Session.SessionToken : null;
	}

	private static float LoginTimeOut(ConfigRegistry registry)
	{
		if (registry.ServerBootData != null && registry.ServerBootData.config != null)
		{
			return registry.ServerBootData.config.LoginTimeOut;
		}
		return DEFAULT_TIMEOUT;
	}

	/// <summary>
	/// The session of a successful login answer, or null; an answer without a session token turns
	/// into an error.
	/// </summary>
	private static UserSession ReadSession(Answer answer)
	{
		if (answer.Status != RequestResultType.Success)
		{
			return null;
		}
		UserSession session = Deserialize(answer, typeof(UserSession)) as UserSession;
		if (session != null && string.IsNullOrEmpty(session.SessionToken))
		{
			answer.Status = RequestResultType.Error;
			answer.Error = "3:Invalid server response.";
			return null;
		}
		return session;
	}

	/// <summary>
	/// Reads the body as the given type; a body that cannot be read turns the answer into an error.
	/// </summary>
	private static object Deserialize(Answer answer, Type type)
	{
		object result = null;
		try
		{
			result = JsonConvert.DeserializeObject(answer.Body, type);
		}
		catch (Exception e)
		{
			Debug.LogWarning("Unreadable server answer: " + e.Message);
		}

		if (result == null)
		{
			answer.Status = RequestResultType.Error;
			answer.Error = "3:Invalid server response.";
		}
		return result;
	}

	/// <summary>
	/// The backend address: the one that the setting gives (kept in the registry), else the
	/// registry's. Empty when neither has one.
	/// </summary>
	private static string GetEndpoint()
	{
		ConfigRegistry registry = UpdateManager.GetLocalRegistry();
		string setting = Environment.GetEnvironmentVariable(BACKEND_URL_VARIABLE);
		if (!string.IsNullOrEmpty(setting) || string.IsNullOrEmpty(registry.BackendEndpointURL))
		{
			registry.BackendEndpointURL = setting ?? string.Empty;
		}
		return registry.BackendEndpointURL.TrimEnd('/');
	}

	/// <summary>
	/// Sends one request off the player loop and calls onAnswer on the player loop.
	/// </summary>
	private void Post(string path, object param, string sessionToken, float timeout, Action<Answer> onAnswer)
	{
		CallbackInvoker invoker = CallbackInvoker.Instance;

		string endpoint = GetEndpoint();
		if (string.IsNullOrEmpty(endpoint))
		{
			Answer noServer = new Answer { Status = RequestResultType.Error, Error = "1:No game server address (" + BACKEND_URL_VARIABLE + " is not set)." };
			invoker.InvokeCallback(p => onAnswer((Answer)p), noServer);
			return;
		}

		string body;
		try
		{
			body = JsonConvert.SerializeObject(param);
		}
		catch (Exception e)
		{
			Answer unsent = new Answer { Status = RequestResultType.Error, Error = "2:Could not write the request: " + e.Message };
			invoker.InvokeCallback(p => onAnswer((Answer)p), unsent);
			return;
		}

		Task<Answer> request = SendAsync(endpoint + "/" + path, body, sessionToken, timeout > 0f ? timeout : DEFAULT_TIMEOUT);
		request.ContinueWith(t =>
		{
			Answer answer = t.IsFaulted
				? new Answer { Status = RequestResultType.Error, Error = "1:Could not reach the game server: " + t.Exception.GetBaseException().Message }
				: t.Result;
			invoker.InvokeCallback(p => onAnswer((Answer)p), answer);
		});
	}

	private static async Task<Answer> SendAsync(string url, string body, string sessionToken, float timeout)
	{
		Answer answer = new Answer();
		using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
		using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
		{
			request.Content = new StringContent(body, Encoding.UTF8, "application/json");
			if (!string.IsNullOrEmpty(sessionToken))
			{
				request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + sessionToken);
			}

			try
			{
				using (HttpResponseMessage response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false))
				{
					answer.Body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

					if (response.IsSuccessStatusCode)
					{
						answer.Status = RequestResultType.Success;
					}
					else
					{
						answer.Status = RequestResultType.Error;
						answer.Error = ErrorFromResponse(response.StatusCode, response.ReasonPhrase, answer.Body);
					}
				}
			}
			catch (OperationCanceledException) when (cts.IsCancellationRequested)
			{
				answer.Status = RequestResultType.TimeOut;
				answer.Error = "5:Request Timeout";
			}
			catch (Exception e)
			{
				answer.Status = RequestResultType.Error;
				answer.Error = "1:Could not reach the game server: " + e.Message;
			}
		}
		return answer;
	}

	private static string ErrorFromResponse(HttpStatusCode status, string reason, string body)
	{
		int code = (int)status;
		string message = reason;

		try
		{
			ServerErrorResponse error = JsonConvert.DeserializeObject<ServerErrorResponse>(body);
			if (error != null && error.error != null)
			{
				if (error.error.code != 0)
				{
					code = error.error.code;
				}
				if (!string.IsNullOrEmpty(error.error.message))
				{
					message = error.error.message;
				}
			}
		}
		catch (Exception)
		{
			// Not an error body: the HTTP status stands.
		}

		if (status == HttpStatusCode.Unauthorized)
		{
			message = "Invalid Session";
		}
		return code + ":" + message;
	}
	#endregion
}

// The game server stand-in: its HTTP side, on 127.0.0.1 only. POST /login, /updateLogin and
// /command/{name} go to the Backend; GET of a content pack (/Snapshot{v}_{p}.jnk, /FTU..., /Update...,
// /Secondary...) gets the content folder packed. One log line per request.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public class HttpServer
	{
		private static readonly Regex PackPath = new Regex(@"^/(Snapshot|FTU|Update|Secondary)(\d+)_([A-Za-z]+)\.jnk$");

		private readonly HttpListener _listener = new HttpListener();
		private readonly Backend _backend;
		private readonly ContentPacks _packs;
		private readonly object _logLock = new object();

		public HttpServer(string url, Backend backend, ContentPacks packs)
		{
			_listener.Prefixes.Add(url + "/");
			_backend = backend;
			_packs = packs;
		}

		public void Start()
		{
			_listener.Start();
			Task.Run(AcceptLoop);
		}

		public void Stop()
		{
			try
			{
				_listener.Stop();
				_listener.Close();
			}
			catch (Exception)
			{
				// Already closed.
			}
		}

		private async Task AcceptLoop()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync().ConfigureAwait(false);
				}
				catch (Exception)
				{
					return;
				}
				_ = Task.Run(() => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			Stopwatch watch = Stopwatch.StartNew();
			HttpListenerRequest request = context.Request;
			string path = request.Url.AbsolutePath;
			int status = 200;
			string note = string.Empty;

			try
			{
				if (request.HttpMethod == "GET" && PackPath.IsMatch(path))
				{
					byte[] pack = _packs.BuildPack();
					note = "content v" + _packs.Version + ", " + pack.Length + " bytes";
					Send(context.Response, 200, "application/octet-stream", pack);
				}
				else if (request.HttpMethod == "POST")
				{
					string body;
					using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
					{
						body = reader.ReadToEnd();
					}
					JToken answer = _backend.Handle(path, Token(request), Json.Parse(body), out note);
					SendJson(context.Response, 200, answer);
				}
				else
				{
					throw CommandError.NotFound("Nothing at " + request.HttpMethod + " " + path);
				}
			}
			catch (Exception e)
			{
				CommandError error = e as CommandError;
				if (error == null)
				{
					error = e is JsonException
						? CommandError.BadRequest("Unreadable request: " + e.Message)
						: new CommandError(500, 500, e.GetType().Name + ": " + e.Message);
				}
				status = error.Status;
				note = (string.IsNullOrEmpty(note) ? string.Empty : note + ", ") + error.Code + ":" + error.Message;
				JObject body = new JObject { ["error"] = new JObject { ["code"] = error.Code, ["message"] = error.Message } };
				try
				{
					SendJson(context.Response, status, body);
				}
				catch (Exception)
				{
					// The client is gone.
				}
			}

			lock (_logLock)
			{
				Console.WriteLine(string.Format("{0:HH:mm:ss.fff} {1} {2} {3} {4}ms{5}", DateTime.Now, request.HttpMethod, path, status,
					watch.ElapsedMilliseconds, string.IsNullOrEmpty(note) ? string.Empty : " " + note));
			}
		}

		/// <summary>
		/// The session token of "Authorization: Bearer {token}", or null.
		/// </summary>
		private static string Token(HttpListenerRequest request)
		{
			string header = request.Headers["Authorization"];
			if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
			{
				return header.Substring("Bearer ".Length).Trim();
			}
			return null;
		}

		private static void SendJson(HttpListenerResponse response, int status, JToken body)
		{
			string text = body == null ? "null" : body.ToString(Formatting.None);
			Send(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(text));
		}

		private static void Send(HttpListenerResponse response, int status, string contentType, byte[] bytes)
		{
			response.StatusCode = status;
			response.ContentType = contentType;
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.OutputStream.Close();
		}
	}
}

using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Downloads one URL to a file off the player loop, and raises its progress and completion events
/// on the player loop (through CallbackInvoker).
/// The data goes to "{file}.0" and is moved to the file once complete, so an interrupted download
/// never leaves a file that looks whole. Completion is raised whether the download succeeded or
/// failed (the caller checks the file); a cancelled download raises nothing and leaves no file.
/// </summary>
public class HTTPDownloader : IDisposable
{
	public delegate void ProgressChangedHandler(object sender, long read, long total);
	public delegate void DownloadCompletedHandler(object sender);

	public event ProgressChangedHandler DownloadProgressChanged;
	public event DownloadCompletedHandler DownloadFileCompleted;

	/// <summary>
	/// Progress is reported each time the download advances by this many percent, and at the end.
	/// </summary>
	public int ProgressionReportFrequency = 1;

	private static readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

	private CancellationTokenSource _cancellation;
	private bool _cancelled;

	/// <summary>
	/// Starts the download and returns at once. The file is fetched in one stream whatever parts
	/// asks for.
	/// </summary>
	public void StartDownloadAsync(string url, string destinationPath, int parts)
	{
		CallbackInvoker invoker = CallbackInvoker.Instance;
		_cancelled = false;
		_cancellation = new CancellationTokenSource();
		CancellationToken token = _cancellation.Token;

		Task.Run(() => Download(url, destinationPath, invoker, token));
	}

	/// <summary>
	/// Stops the download; no event is raised after this call.
	/// </summary>
	public void CancelAsync()
	{
		_cancelled = true;
		if (_cancellation != null)
		{
			_cancellation.Cancel();
		}
	}

	public void Dispose()
	{
		CancelAsync();
	}

	private async Task Download(string url, string destinationPath, CallbackInvoker invoker, CancellationToken token)
	{
		string partPath = destinationPath + ".0";
		try
		{
			using (HttpResponseMessage response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
			{
				response.EnsureSuccessStatusCode();
				long total = response.Content.Headers.ContentLength ?? -1L;

				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(partPath)));
				using (Stream input = await response.Content.ReadAsStreamAsync(token))
				using (FileStream output = new FileStream(partPath, FileMode.Create, FileAccess.Write))
				{
					byte[] buffer = new byte[65536];
					long read = 0;
					long lastReported = 0;
					int count;
					while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
					{
						output.Write(buffer, 0, count);
						read += count;

						// With no length announced, every chunk is reported, against the length so far.
						long step = total > 0 ? total * Math.Max(1, ProgressionReportFrequency) / 100 : 0;
						if (read - lastReported >= step)
						{
							lastReported = read;
							ReportProgress(invoker, read, total > 0 ? total : read);
						}
					}
					if (lastReported != read && read > 0)
					{
						ReportProgress(invoker, read, total > 0 ? total : read);
					}
				}
			}

			File.Move(partPath, destinationPath, true);
		}
		catch (Exception e)
		{
			DeleteQuietly(partPath);
			if (token.IsCancellationRequested)
			{
				return;
			}
			Debug.LogWarning("Download of " + url + " failed: " + e.Message);
		}

		invoker.InvokeCallback(p =>
		{
			if (!_cancelled && DownloadFileCompleted != null)
			{
				DownloadFileCompleted(this);
			}
		}, null);
	}

	private void ReportProgress(CallbackInvoker invoker, long read, long total)
	{
		invoker.InvokeCallback(p =>
		{
			if (!_cancelled && DownloadProgressChanged != null)
			{
				DownloadProgressChanged(this, read, total);
			}
		}, null);
	}

	private static void DeleteQuietly(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception)
		{
			// A file that cannot be deleted is left for the next clean-up of the folder.
		}
	}
}

// Stand-in for the game engine's (Unity) UnityEngine.Networking: UnityWebRequest over HttpClient,
// with DownloadHandlerBuffer and DownloadHandlerFile; the operation is yielded by coroutines.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class DownloadHandler : IDisposable
	{
		internal byte[] bytes = new byte[0];
		public byte[] data => bytes;
		public string text => System.Text.Encoding.UTF8.GetString(bytes);
		internal virtual async Task Receive(Stream body, CancellationToken ct)
		{
			MemoryStream ms = new MemoryStream();
			await body.CopyToAsync(ms, ct);
			bytes = ms.ToArray();
		}
		internal virtual void Abort() { }
		public void Dispose() { }
	}

	public class DownloadHandlerBuffer : DownloadHandler { }

	public class DownloadHandlerFile : DownloadHandler
	{
		readonly string path;
		public bool removeFileOnAbort;
		public DownloadHandlerFile(string path) { this.path = path; }
		internal override async Task Receive(Stream body, CancellationToken ct)
		{
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
				await body.CopyToAsync(fs, ct);
		}
		internal override void Abort()
		{
			if (removeFileOnAbort && File.Exists(path)) File.Delete(path);
		}
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		public UnityWebRequest webRequest { get; internal set; }
	}

	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
		public const string kHttpVerbGET = "GET";

		public string url, method;
		public int timeout;
		public int redirectLimit = 32;
		public DownloadHandler downloadHandler;
		public Result result { get; private set; } = Result.InProgress;
		public string error { get; private set; }
		public long responseCode { get; private set; }
		public bool isDone => op != null && op.isDone;
		UnityWebRequestAsyncOperation op;
		readonly CancellationTokenSource cancel = new CancellationTokenSource();

		public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

		public static UnityWebRequest Get(string uri) =>
			new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			// Calling this a second time starts another request here, unlike Unity, which throws
			// because the request was already sent.
			op = new UnityWebRequestAsyncOperation { webRequest = this };
			Task.Run(Send);
			return op;
		}

		async Task Send()
		{
			HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
			if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
			CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
			if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
			try
			{
				using (HttpClient client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan })
				using (HttpResponseMessage resp = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url),
					HttpCompletionOption.ResponseHeadersRead, cts.Token))
				{
					responseCode = (long)resp.StatusCode;
					if (responseCode >= 300 && responseCode < 400)
					{
						error = "Redirect limit exceeded";
						result = Result.ConnectionError;
						downloadHandler?.Abort();
					}
					else
					{
						if (downloadHandler != null)
							await downloadHandler.Receive(await resp.Content.ReadAsStreamAsync(cts.Token), cts.Token);
						if (responseCode >= 400) { error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; result = Result.ProtocolError; }
						else result = Result.Success;
					}
				}
			}
			catch (Exception e)
			{
				error = cts.IsCancellationRequested && !cancel.IsCancellationRequested ? "Request timeout"
					: e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
				result = Result.ConnectionError;
				try { downloadHandler?.Abort(); } catch (IOException) { }
			}
			op.isDone = true;
		}

		public void Dispose() => cancel.Cancel();
	}
}

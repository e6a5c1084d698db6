using System;
using System.Net;

using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

using System.IO;
using System.ComponentModel;

namespace App.Telemetry
{
	/// <summary>
	/// A class for helping with downloading data.
	/// </summary>
	public static class WebUtils
	{
		/// <summary>
		/// One static flag covers the whole process, so only one file download can run at a time.
		/// </summary>
		static bool isBusyDownloadingFile;

		public delegate void DownloadCompletedHandler(bool success, string error);
		public delegate void DownloadProgressHandler(int percent, long bytesReceived, long? totalBytes);

		#region ENABLE SECURITY
		public static void EnableSecureProtocols()
		{
			try
			{
				// Enable strong encryption
				ServicePointManager.Expect100Continue = true;
				// The OR adds TLS 1.2 and keeps any protocols that are already enabled.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		#endregion
		#region Async

		/// <summary>
		/// Download text at a URL, asynchronously.
		/// </summary>
		/// <param name="url">The data URL.</param>
		/// <param name="timeoutSec">Maximum time (in seconds) to wait.</param>
		/// <returns>The result of the download.</returns>
		public static async Task<TextResult> FetchTextAsync(string url, double timeoutSec = 30)
		{
			EnableSecureProtocols();

			try
			{
				using (var client = new TimeoutWebClient(timeoutSec))
				{
					return new TextResult() {
						Succeeded = true,
						Text = await client.DownloadStringTaskAsync(new Uri(url))
					};
				}
			}
			catch (WebException ex)
			{
				return new TextResult() {
					Error = "(WebException) " + Log.ExceptionText(ex, true)
				};
			}
			catch (Exception ex)
			{
				return new TextResult() {
					Error = Log.ExceptionText(ex, true)
				};
			}
		}

		/// <summary>
		/// Download text at a URL as lines, asynchronously.
		/// </summary>
		/// <param name="url">The data URL.</param>
		/// <param name="timeoutSec">Maximum time (in seconds) to wait.</param>
		/// <returns>The result of the download; null if there was no result.</returns>
		public static async Task<LinesResult> FetchLinesAsync(string url, double timeoutSec = 30)
		{
			var result = await FetchTextAsync(url, timeoutSec);
			if (result == null) return null;
			if (!result.Succeeded)
			{
				return new LinesResult() {
					Error = result.Error
				};
			}

			try
			{
				// Empty lines are kept, which matches DataDownloader.GetDataLines.
				string[] lines = result.Text.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
				return new LinesResult() {
					Succeeded = true,
					Lines = lines
				};
			}
			catch (Exception ex)
			{
				return new LinesResult() {
					Error = Log.ExceptionText(ex, true)
				};
			}
		}

		/// <summary>
		/// Download JSON at a URL.
		/// </summary>
		/// <param name="url">The data URL.</param>
		/// <param name="ok">False if there was a problem.</param>
		/// <param name="logErrors">Whether to log problems.</param>
		/// <param name="timeoutSec">Maximum time (in seconds) to wait.</param>
		/// <returns>The JSON object; null if a problem.</returns>
		public static JObject FetchJson(string url, out bool ok, bool logErrors = true, double timeoutSec = 30)
		{
			ok = true;
			EnableSecureProtocols();

			try
			{
				using (var client = new TimeoutWebClient(timeoutSec))
				{
					return JObject.Parse(client.DownloadString(url));
				}
			}
			catch (WebException ex)
			{
				ok = false;
				if (logErrors) Log.Error(ex);

				// ProtocolError means the server sent an HTTP status reply, so the response is an
				// HttpWebResponse.
				if (ex.Status == WebExceptionStatus.ProtocolError)
				{
					if (logErrors) Log.Print("--> Code: " + ((HttpWebResponse)ex.Response).StatusCode.ToString());
					if (logErrors) Log.Print("--> Description: " + ((HttpWebResponse)ex.Response).StatusDescription);

					// The error response may still hold JSON
					try
					{
						// ok stays false even when the error body parses as JSON.
						using (var reader = new StreamReader(ex.Response.GetResponseStream()))
						{
							return JObject.Parse(reader.ReadToEnd());
						}
					}
					catch (Exception)
					{
					}
				}
				return null;
			}
			catch (Exception ex)
			{
				ok = false;
				if (logErrors) Log.Error(ex);
				return null;
			}
		}

		public class TextResult
		{
			public bool Succeeded;			// Got data and completed without a problem
			public string Text;				// Data got

			// If not OK..
			public string Error;			// Error or null if hadn't completed yet

			public override string ToString()
			{
				if (!Succeeded && StringHelper.IsNotEmpty(Error)) return $"(Error: {Error})";
				if (!Succeeded) return "(Not OK)";
				return Text;
			}
		}

		public class LinesResult
		{
			public bool Succeeded;		// Got data and completed without a problem
			public string[] Lines;		// Completed without problem if not null

			// If not OK..
			public string Error;		// Error or null if hadn't completed yet
		}

		private sealed class FileDownloadContext
		{
			public DownloadProgressHandler ProgressCallback;
			public string FilePath;
			public long ExpectedSize;
			public DownloadCompletedHandler CompletedCallback;

			internal void OnProgressChanged(object sender, DownloadProgressChangedEventArgs e)
			{
				long? totalBytes = null;
				// A zero or negative total means the length is unknown, and the callback then gets
				// null.
				if (e.TotalBytesToReceive > 0) totalBytes = e.TotalBytesToReceive;
				ProgressCallback?.Invoke(e.ProgressPercentage, e.BytesReceived, totalBytes);
			}

			internal void OnFileDownloadCompleted(object sender, AsyncCompletedEventArgs e)
			{
				// The flag is cleared before the callbacks run, so a completion handler can start
				// the next download.
				isBusyDownloadingFile = false;

				bool success = true;
				string error = null;

				if (e.Cancelled)
				{
					error = "The download was cancelled.";
					success = false;
				}

				if (success && e.Error != null)
				{
					error = e.Error.Message;
					success = false;
				}

				if (success && !File.Exists(FilePath))
				{
					error = "The file downloaded could not be saved.";
					success = false;
				}

				if (success && ExpectedSize > 0)
				{
					long? size = GetFileSize(FilePath);
					// The size check fails on a size below the expected size; an unreadable size
					// passes.
					if (size.HasValue && size < ExpectedSize)
					{
						error = "There was a problem downloading the file.";
						success = false;
					}
				}

				CompletedCallback?.Invoke(success, error);
			}
		}

		/// <summary>
		/// Download a file at a URL.
		/// </summary>
		/// <param name="url">URL to download data from.</param>
		/// <param name="filename">Filename to download to.</param>
		/// <param name="fnOnProgress">The function to call on progress.</param>
		/// <param name="fnOnCompletion">The function to call on completion.</param>
		/// <param name="expectFilesizeAtLeast">Expect the file to be downloaded to be at least this many bytes.</param>
		/// <param name="timeoutSec">Maximum time (in seconds) to wait for download.</param>
		/// <returns>True if downloading.</returns>
		public static bool DownloadFile(string url, string filename,
										DownloadProgressHandler fnOnProgress, DownloadCompletedHandler fnOnCompletion,
										long expectFilesizeAtLeast = 0,
										double timeoutSec = 30 * 60)
		{
			var args = new FileDownloadContext() {
				ProgressCallback = fnOnProgress,
				FilePath = filename,
				ExpectedSize = expectFilesizeAtLeast,
				CompletedCallback = fnOnCompletion
			};

			// Exits
			if (isBusyDownloadingFile)
			{
				Log.Print("Already a download in progress.");
				return false;
			}

			EnableSecureProtocols();

			try
			{
				isBusyDownloadingFile = true;
				using (var client = new TimeoutWebClient(timeoutSec))
				{
					client.DownloadProgressChanged += args.OnProgressChanged;
					client.DownloadFileCompleted += args.OnFileDownloadCompleted;
					client.DownloadFileAsync(new Uri(url), args.FilePath);
					return true;
				}
			}
			catch (WebException ex)
			{
				Log.Error(ex);
				isBusyDownloadingFile = false;
				return false;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				isBusyDownloadingFile = false;
				return false;
			}
		}

		public static long? GetFileSize(string s)
		{
			try
			{
				var fi = new FileInfo(s);
				// FileInfo.Length throws for a missing file, and that case returns null.
				return fi.Length;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				return null;
			}
		}
		#endregion
	}
}

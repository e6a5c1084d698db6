using System;
using System.Text;
using System.Net;
using System.Threading;

// About downloading data (not files).

namespace App.Telemetry
{
	/// <summary>
	/// A utility class for downloading data.
	/// </summary>
	public class DataDownloader : WebClient
	{
		#region Public class
		/// <summary>
		/// GetState derives this value from the public flags; the flags are not kept in it.
		/// </summary>
		public enum DownloadState
		{
			Invalid = -1,
			Cancelled = -2,			// Finished but didn't get any data because the download was cancelled
			Failed = -3,			// Finished but didn't get data due to a problem (like no internet connection)
			Exiting = -4,			// Exiting, so no longer responding to any calls
			Idle = 0,				// Not doing anything yet
			Running = 1,			// In the middle of downloading
			Completed = 2			// Finished
		};

		#endregion

		#region Private

		private Timer _timeout;         // Timeout timer for the download
		private int _maxSize;			// Max size you are expecting to download
		private bool _asText;			// Whether data is expected to be text
		private byte[] _dataBytes;		// The byte data received

		// If non-null, stopped when the download finishes.
		private ErrorLog.LogSource _pmon;

		#endregion

		#region Public

		public string LogName;							// Name used for logging
		public bool Downloading;						// Download is in process
		public bool Finished;							// Process has finished
		public bool Cancelled;							// Download was cancelled
		public bool Failed;								// Download had a problem
		public string ErrorMessage = null;				// A friendly error message to show the user
		public bool Exiting;							// Exit called

		/// <summary>
		/// Create an instance of DataDownloader.
		/// </summary>
		/// <param name="maxSize">Maximum size of data allowed to download.</param>
		/// <param name="asText">Whether data is expected to be text.</param>
		public DataDownloader(int maxSize = 0, bool asText = true, string logName = null, bool printDownload = false)
		{
			_maxSize = maxSize;
			_asText = asText;
			LogName = logName;

			// The log source is used only when printing is requested, and it is stopped once the
			// first result is handled.
			if (printDownload) _pmon = new ErrorLog.LogSource(StringHelper.IsNotEmpty(logName) ? logName : "DD", null, false);

			#region Enable strong encryption
			WebUtils.EnableSecureProtocols();
			#endregion
			// The handler is attached once per instance, so the same instance can run
			// StartDownload again.
			this.DownloadDataCompleted += new DownloadDataCompletedEventHandler(this.DataCompleteCallback);
		}

		~DataDownloader()
		{
			// Shutdown only sets Exiting, so after finalization every later result is ignored.
			Shutdown();
		}

		/// <summary>
		/// Specify the URL to download.
		/// 
		/// We don't download immediately because overhead could be significant. It may be better to wait until
		/// everything is loaded, including the UI before starting a download. It is best to get any downloaded items
		/// on a utility thread so the main program is not slowed.
		/// </summary>
		/// <param name="url">URL of data.</param>
		/// <param name="timeoutSec">Time to wait for the download, in seconds.</param>
		/// <returns>False if a problem.</returns>
		public bool StartDownload(string url, int timeoutSec)
		{
			if (Exiting)
			{
				Log.Print("We are exiting.");
				return false;
			}

			if (url == null)
			{
				Log.Unexpected();
				return false;
			}

			if (!url.StartsWith("http://") && !url.StartsWith("https://"))
			{
				Log.Print("Bad url: " + url);
				return false;
			}

			try
			{
				// Results from any earlier run are cleared before the timer and the request start,
				// so stale data is never reported.
				Finished = false;
				Cancelled = false;
				Failed = false;
				ErrorMessage = null;
				_dataBytes = null;

				// The timer fires once, with no repeat period; a timeoutSec of 20 fires after
				// 20000 ms.
				_timeout = new Timer(TimerThread, null, timeoutSec * 1000, Timeout.Infinite);

				Downloading = true;

				Uri uri = new Uri(url);
				DownloadDataAsync(uri);

				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				// If starting fails, the run is marked finished and the timer is stopped.
				Finish(true);
				return false;
			}
		}

		private void TimerThread(object obj)
		{
			// This runs on a thread-pool thread when the timeout expires.
			Interlocked.Exchange(ref _timeout, null)?.Dispose();

			// It's done..
			if (Finished) return;

			// The CancelAsync() calls DataCompleteCallback() with e.Cancelled = true
			CancelAsync();

			// Make sure
			_IGotData(null, true, null, null);
		}

		/// <summary>
		/// Makes all future results for this download ignored because it has completed, quit or been cancelled.
		/// </summary>
		private void Finish(bool killTimeout = true)
		{
			Finished = true;
			Downloading = false;

			if (killTimeout)
			{
				Interlocked.Exchange(ref _timeout, null)?.Dispose();
			}
		}

		public void Shutdown()
		{
			this.Exiting = true;
		}

		/// <summary>
		/// Callback for DownloadDataAsync().
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DataCompleteCallback(object sender, DownloadDataCompletedEventArgs e)
		{
			try
			{
				this._IGotData(e.Cancelled || e.Error != null ? null : e.Result, e.Cancelled, e.Error, null);
			}
			catch (Exception ex)
			{
				_IGotData(null, false, ex, null);
			}
		}

		
		private void _IGotData(byte[] downloadedBytes, bool downloadCancelled, Exception downloadError, string conversionError)
		{
			if (Exiting) return;
			// Only the first result counts. Once the timeout has called Finish, the later cancel
			// callback returns here.
			if (Finished) return;

			// The run is marked finished before the result is examined, so the timer is stopped
			// even on the early returns below.
			Finish();

			#region Clean up the PerfMonitor
			if (_pmon != null)
			{
				_pmon.Stop(null, null, 0, "FinishedDownloading");
				_pmon = null;
			}
			#endregion

			#region Cancelled
			if (downloadCancelled)
			{
				Log.Debug("Download was cancelled.");
				Cancelled = true;
			}
			#endregion
			#region Error
			else if (downloadError != null)
			{
				Failed = true;

				if (_asText)
				{
					if (StringHelper.IsNotEmpty(downloadError.Message))
					{
						Log.Print("Error during download: " + downloadError.Message);
						ErrorMessage = downloadError.Message;
					}
					else
					{
						Log.Print($"Unspecified error during download: {downloadError}");
						ErrorMessage = "An error occurred while downloading.";
					}
				}
				else
				{
					Log.Print($"Error during download: {downloadError}");

					ErrorMessage = "No response received.";
				}
			}
			#endregion
			#region Conversion error
			else if (conversionError != null)
			{
				Failed = true;

				if (_asText)
				{
					Log.Print("Error during download: " + conversionError);
					ErrorMessage = downloadError.Message;
				}
				else
				{
					Log.Print("Error during download: " + conversionError);
					ErrorMessage = "No response received.";
				}

				return;
			}
			#endregion
			#region Too much data
			else if (_maxSize > 0 && downloadedBytes.Length > _maxSize)
			{
				// The data won't be stored..
				Log.Print("Too much data downloaded (" + downloadedBytes.Length.ToString() + " > " + _maxSize.ToString() + ").");
				Failed = true;
				ErrorMessage = "Too much data downloaded.";
				return;
			}
			#endregion
			#region Didn't get data
			else if (downloadedBytes == null || downloadedBytes.Length == 0)
			{
				// The data won't be stored..
				Log.Print("No data received.");
				Failed = true;
				ErrorMessage = "No data received.";
			}
			#endregion
			#region Got Data
			else
			{
				// The data will be stored..
				_dataBytes = downloadedBytes;
			}
			#endregion
		}

		/// <summary>
		/// Check the state of the download.
		/// </summary>
		/// <returns>The download state.</returns>
		public DownloadState GetState()
		{
			if (Exiting) return DownloadState.Exiting;
			// The checks run in this order: Exiting first, then the idle and running states, and
			// only then the finished outcomes.
			if (!Finished && !Downloading) return DownloadState.Idle;
			if (!Finished) return DownloadState.Running;
			if (Cancelled) return DownloadState.Cancelled;
			if (Failed) return DownloadState.Failed;
			return DownloadState.Completed;
		}

		/// <summary>
		/// Determines if download completed.
		/// </summary>
		/// <returns>True if done, failed or whatever.</returns>
		public bool HasCompleted2()
		{
			if (Exiting)
			{
				Log.Debug("HasCompleted() called when exiting.");
				return true;
			}
			// A downloader that was never started reports itself as completed.
			if (!Finished && !Downloading)
			{
				Log.Print("Not doing anything.");
				return true;
			}
			return Finished;
		}

		/// <summary>
		/// Get the downloaded data.
		/// </summary>
		/// <returns>The data downloaded, null if there was a problem.</returns>
		public byte[] GetData2()
		{
			if (Downloading)
			{
				Log.Print("GetData() called when downloading.");
				return null;
			}

			if (_dataBytes == null)
			{
				Log.Print("No data");
				return null;
			}
			return _dataBytes;
		}

		/// <summary>
		/// Get the downloaded data (as a string).
		/// </summary>
		/// <returns>The data downloaded as a string, null if there was a problem.</returns>
		public string GetDataAsText2()
		{
			if (Downloading)
			{
				Log.Print("GetDataAsText() called when downloading.");
				return null;
			}

			if (_dataBytes == null)
			{
				Log.Print("No data");
				return null;
			}
			try
			{
				// The bytes are always decoded as UTF-8, whatever the asText setting was.
				var data = Encoding.UTF8.GetString(_dataBytes);
				if (data == null)
				{
					Log.Print("Could not convert data to text.");
					return null;
				}
				return data;
			}
			catch (Exception ex)
			{
				Log.Print("Data conversion problem:");
				Log.Error(ex);
				return null;
			}
		}

		/// <summary>
		/// Get the downloaded data as lines of text.
		/// </summary>
		/// <returns>The data downloaded as lines, null if there was a problem.</returns>
		public string[] GetDataLines()
		{
			var result = GetDataAsText2();
			if (StringHelper.IsEmpty(result)) return null;
			// Empty lines are kept, so text ending in a newline gives an empty last element.
			try { return result.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None); }
			catch (Exception ex)
			{
				Log.Error(ex);
				return null;
			}
		}
		#endregion
	}
}

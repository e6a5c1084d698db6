/*
 * Gives every request this WebClient creates a timeout in milliseconds, set from the seconds
 * passed at construction.
 */
using System;
using System.Net;

namespace App.Telemetry
{
	/// <summary>
	/// A WebClient class that supports timeouts.
	/// </summary>
	public class TimeoutWebClient : WebClient
	{
		private int _TimeoutMS;

		public int Timeout
		{
			get { return _TimeoutMS; }
			set { _TimeoutMS = value; }
		}

		public TimeoutWebClient(double timeoutSec = 30)
		{
			// The cast truncates, so 2.5 seconds gives 2500 ms and the default 30 gives 30000.
			Timeout = (int)(timeoutSec * 1000);
		}

		protected override WebRequest GetWebRequest(Uri uri)
		{
			WebRequest wr = base.GetWebRequest(uri);
			wr.Timeout = Timeout;

			return wr;
		}
	}
}

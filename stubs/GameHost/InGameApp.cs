// Stand-in for the game's in-game app (GameHost, see Program.cs).
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GameHost {
	/// <summary>
	/// The game's in-game app: connects to the program on 127.0.0.1, sends it messages ending in
	/// "|", answers PONG_NEED with a ping carrying the process id, and writes every message the
	/// program sends back as a line "&lt; message".
	/// </summary>
	public class InGameApp {
		private readonly TextWriter output;
		private TcpClient client;
		private NetworkStream stream;

		public InGameApp(TextWriter output) {
			this.output = output;
		}

		/// <summary>Connects once the program listens, trying for up to timeoutSeconds.</summary>
		public bool Connect(int port, double timeoutSeconds) {
			DateTime until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
			while (true) {
				try {
					client = new TcpClient("127.0.0.1", port);
					break;
				} catch (SocketException) {
					if (DateTime.UtcNow > until) {
						return false;
					}
					Thread.Sleep(100);
				}
			}
			stream = client.GetStream();
			new Thread(Read) { IsBackground = true }.Start();
			return true;
		}

		public void Send(string message) {
			byte[] bytes = Encoding.UTF8.GetBytes(message + "|");
			lock (this) {
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		private void Read() {
			var buffer = new byte[4096];
			string pending = "";
			try {
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
					pending += Encoding.UTF8.GetString(buffer, 0, count);
					int end;
					while ((end = pending.IndexOf('|')) >= 0) {
						string message = pending.Substring(0, end);
						pending = pending.Substring(end + 1);
						output.WriteLine("< " + message);
						if (message == "PONG_NEED") {
							Send("{\"MID\":3,\"PID\":" + Process.GetCurrentProcess().Id + "}");
						}
					}
				}
			} catch (IOException) {
			} catch (ObjectDisposedException) {
			}
			output.WriteLine("# app disconnected");
		}
	}
}

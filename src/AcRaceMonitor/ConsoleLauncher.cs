/*
 * Runs the monitor process and holds its local plumbing. Main hands the arguments to a
 * LocalMessageBridge and then calls Update until it reports false. When Initialize fails, Main
 * returns the bridge's own exit code, or -1 if there is none. The holder classes pair a protocol
 * message built from an incoming one with its UTC arrival time, and decide whether a later
 * request, response or track report refers to the same data. SocketServer serves one TCP client at
 * a time on the IPv4 address resolved for localhost, using a blocking accept, a non-blocking
 * client socket and a '|' text divider. SharedMemoryReader opens three named memory-mapped
 * sections and turns their bytes into PhysicsPage, GraphicsPage and StaticPage snapshots, with
 * Open and ReadSnapshot serialised by a lock on the reader itself.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using CarSetups;
using App.Telemetry;

namespace AcRaceMonitor
{
	internal class ConsoleLauncher
	{
		private static int Main(string[] args)
		{
			return Run(args);
		}

		private static int Run(string[] args)
		{
			LocalMessageBridge bridge = new LocalMessageBridge();
			int? num;
			if (!bridge.Initialize(args, out num))
			{
				if (num.HasValue)
				{
					return num.Value;
				}
				return -1;
			}
			bool flag = false;
			// Update is called back to back with no wait between calls; the first false ends the
			// loop and the process exits with 0.
			while (!flag)
			{
				if (!bridge.Update())
				{
					flag = true;
				}
			}
			return 0;
		}
	}
	/// <summary>
	/// Keeps race results together with their UTC arrival time, so callers can judge how old they
	/// are.
	/// </summary>
	public class RaceResultsHolder
	{
		public Protocol.RaceResultsMessage Results;

		public DateTime ReceivedAt;

		/// <summary>
		/// Stores a message constructed from thisMessage rather than the caller's reference, and
		/// stamps ReceivedAt with the current UTC time.
		/// </summary>
		public RaceResultsHolder(Protocol.RaceResultsMessage thisMessage)
		{
			Results = new Protocol.RaceResultsMessage(thisMessage);
			ReceivedAt = DateTime.UtcNow;
		}

		public override string ToString()
		{
			if (Results == null)
			{
				return "(not setup)";
			}
			return Results.ToString();
		}
	}
	/// <summary>
	/// Cached standings for one competition type; the match methods decide whether a request or a
	/// newer response is for the same CompType.
	/// </summary>
	public class StandingsHolder
	{
		public Protocol.CompStandingsMessage Standings;

		public DateTime ReceivedAt;

		public StandingsHolder(Protocol.CompStandingsMessage thisMessage)
		{
			Standings = new Protocol.CompStandingsMessage(thisMessage);
			ReceivedAt = DateTime.UtcNow;
		}

		public bool MatchesLocal(LocalMessageBridge.GetStandingsLocalMessage reqMsg)
		{
			if (reqMsg == null)
			{
				Log.K(null);
				return false;
			}
			// The request carries its type as a byte, so the stored CompType is cast to byte
			// before comparing.
			return reqMsg.CompType == (byte)Standings.CompType;
		}

		public bool Matches(Protocol.CompStandingsMessage rspMsg)
		{
			if (rspMsg == null)
			{
				Log.K(null);
				return false;
			}
			// Responses carry the same CompType type, so they compare without a cast; a null
			// response is logged and never matches.
			return rspMsg.CompType == Standings.CompType;
		}

		public override string ToString()
		{
			if (Standings == null)
			{
				return "(not setup)";
			}
			return Standings.ToString();
		}
	}
	/// <summary>
	/// Cached lap summary; requests and responses match it either by track, layout and car (phase
	/// 0) or by phase, sequence and begin flag.
	/// </summary>
	public class SessionHolder
	{
		public Protocol.LapSummary Session;

		public DateTime ReceivedAt;

		public SessionHolder(Protocol.LapSummary thisMessage)
		{
			Session = new Protocol.LapSummary(thisMessage);
			ReceivedAt = DateTime.UtcNow;
		}

		public bool MatchesLocal(LocalMessageBridge.GetTimesLocalMessage reqMsg)
		{
			if (reqMsg == null)
			{
				Log.K(null);
				return false;
			}
			// Without a valid track-and-car on the stored session nothing can match, so each match
			// method returns false at this point.
			if (Session.TrackAndCar2?.IsValid() != true)
			{
				Log.R(null);
				return false;
			}
			// Only a view-0 request against a phase-0 session matches by track name, config and
			// car; a view-0 request against a phase-2 session falls through and fails, because 0
			// differs from 2.
			if (reqMsg.ViewNum == 0 && (byte)Session.Phase == 0)
			{
				return Session.TrackAndCar2.Matches(reqMsg.TrackName, reqMsg.TrackConfig, reqMsg.CarName);
			}
			// Example: ViewNum 2, SubViewNum 5 and BaseNotExt true match a session with Phase 2,
			// Sequence 5 and IsBegin true; if any one differs the result is false.
			return reqMsg.ViewNum == (byte)Session.Phase && reqMsg.SubViewNum == Session.Sequence && reqMsg.BaseNotExt == Session.IsBegin;
		}

		public bool Matches(Protocol.LapSummary rspMsg)
		{
			if (rspMsg == null)
			{
				Log.K(null);
				return false;
			}
			if (Session.TrackAndCar2?.IsValid() != true)
			{
				Log.R(null);
				return false;
			}
			// When the stored phase is 0, the response's own Phase, Sequence and IsBegin are not
			// compared, only its track-and-car.
			if ((byte)Session.Phase == 0)
			{
				return Session.TrackAndCar2.Matches(rspMsg.TrackAndCar2);
			}
			return rspMsg.Phase == Session.Phase && rspMsg.Sequence == Session.Sequence && rspMsg.IsBegin == Session.IsBegin;
		}

		/// <summary>
		/// Matches a track report against the stored session; both sides must pass IsValid before
		/// Matches is asked.
		/// </summary>
		public bool MatchesReport(TrackAndCar updateMessage)
		{
			if (updateMessage?.IsValid() != true)
			{
				Log.K(null);
				return false;
			}
			if (Session.TrackAndCar2?.IsValid() != true)
			{
				Log.R(null);
				return false;
			}
			return Session.TrackAndCar2.Matches(updateMessage);
		}

		public override string ToString()
		{
			if (Session == null)
			{
				return "(not setup)";
			}
			return Session.ToString();
		}
	}
	/// <summary>
	/// Single-client TCP server. StartListening must succeed before AcceptClient, and Receive, Send
	/// and SendText need an accepted client. Closing the client leaves the listener open for
	/// another AcceptClient.
	/// </summary>
	public class SocketServer
	{
		/// <summary>
		/// Winsock error codes compared with the exception's ErrorCode; the would-block code means
		/// a non-blocking call had nothing to do yet.
		/// </summary>
		public const int WouldBlockError = 10035;

		public const int ConnectionAbortedError = 10053;

		public const int ConnectionRefusedError = 10061;

		public const int ConnectionShutdownError = 10058;

		public const int ConnectionResetError = 10054;

		private Socket _listener;

		private Socket _client;

		private bool _debug;

		/// <summary>
		/// Passing host as true turns debug logging off, whatever debug says.
		/// </summary>
		public SocketServer(bool debug = false, bool host = false)
		{
			_debug = debug;
			if (host)
			{
				_debug = false;
			}
		}

		/// <summary>
		/// Fails if already listening. Each failing step (resolve, create, bind, listen) returns
		/// false, and the last three call Stop first so the fields are null again and a retry can
		/// start over.
		/// </summary>
		public bool StartListening(ushort port, int tcpListenerBacklog = 10)
		{
			if (_listener != null)
			{
				Log.J(null);
				return false;
			}
			string errorMessage;
			IPAddress iPAddress = HostResolver.ResolveIPv4("localhost", out errorMessage, _debug);
			if (iPAddress == null)
			{
				return false;
			}
			IPEndPoint iPEndPoint = new IPEndPoint(iPAddress, port);
			if (_debug)
			{
				Log.B("localEndPoint: " + iPEndPoint?.ToString());
			}
			try
			{
				if (_debug)
				{
					Log.B("Creating TCP Stream listener.");
				}
				_listener = new Socket(iPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				if (_listener == null)
				{
					Log.h("Socket creation failed.");
					Stop();
					return false;
				}
			}
			catch (Exception ex)
			{
				Log.A(ex, "New socket");
				Stop();
				return false;
			}
			try
			{
				if (_debug)
				{
					Log.B("Binding to: " + iPEndPoint?.ToString());
				}
				_listener.Bind(iPEndPoint);
			}
			catch (Exception ex2)
			{
				Log.A(ex2, "Bind");
				Stop();
				return false;
			}
			try
			{
				if (_debug)
				{
					Log.B($"Listening ({tcpListenerBacklog})...");
				}
				// tcpListenerBacklog caps connections that are waiting to be accepted; the default
				// is 10.
				_listener.Listen(tcpListenerBacklog);
			}
			catch (Exception ex3)
			{
				Log.A(ex3, "Listen");
				Stop();
				return false;
			}
			if (_debug)
			{
				Log.B("All done.");
			}
			return true;
		}

		/// <summary>
		/// Accept blocks until a client connects, since only the client socket is switched to
		/// non-blocking. A second call while a client is held returns false.
		/// </summary>
		public bool AcceptClient()
		{
			if (_listener == null)
			{
				Log.R(null);
				return false;
			}
			if (_client != null)
			{
				Log.J(null);
				return false;
			}
			if (_debug)
			{
				Log.B("Waiting for client...");
			}
			try
			{
				_client = _listener.Accept();
				if (_client == null)
				{
					Log.h("Accept failed.");
					return false;
				}
			}
			catch (Exception ex)
			{
				Log.A(ex, "Accept");
				return false;
			}
			if (_debug)
			{
				Log.B("Setting client socket to non blocking.");
			}
			// Non-blocking mode lets Receive and Send return at once instead of waiting on the
			// peer.
			SetNonBlocking(_client);
			if (_debug)
			{
				Log.B("Client connected.");
			}
			return true;
		}

		/// <summary>
		/// Reads up to size bytes into buffer. Returns bytes read, 0 when no data is waiting yet, or
		/// -1 on error or when the peer has closed (the client is then closed too), since a
		/// zero-byte read is treated as failure.
		/// </summary>
		public int Receive(byte[] buffer, int size)
		{
			if (_client == null)
			{
				Log.R(null);
				return -1;
			}
			try
			{
				int num = _client.Receive(buffer, size, SocketFlags.None);
				if (num <= 0)
				{
					Log.h($"Receive failed: {num}");
					CloseClient();
					return -1;
				}
				return num;
			}
			catch (Win32Exception ex)
			{
				if (ex.ErrorCode == 10035)
				{
					return 0;
				}
				Log.h("Error: " + ex.ErrorCode);
				// Only connection-ending codes close the client; other socket errors return -1 and
				// keep the client for another attempt.
				if (HandleSocketError(ex.ErrorCode))
				{
					CloseClient();
				}
				return -1;
			}
			catch (Exception ex2)
			{
				// Exceptions that are not socket errors are logged and return -1 without closing
				// the client.
				Log.A(ex2, null);
				return -1;
			}
		}

		public bool Send(byte[] buffer)
		{
			if (ArrayHelper.A(buffer, false))
			{
				Log.n(null);
				return false;
			}
			if (_client == null)
			{
				Log.R(null);
				return false;
			}
			try
			{
				int num = _client.Send(buffer, 0, buffer.Length, SocketFlags.None);
				if (num <= 0)
				{
					Log.h($"Not sent ({num}).");
					return false;
				}
				// A partial write returns false without sending the rest, and the client stays
				// open.
				if (num != buffer.Length)
				{
					Log.h($"Sent {num} not {buffer.Length} bytes.");
					return false;
				}
				return true;
			}
			catch (Win32Exception ex)
			{
				if (ex.ErrorCode == 10035)
				{
					Log.h("Would block.");
					return true;
				}
				Log.h("Error: " + ex.ErrorCode);
				if (HandleSocketError(ex.ErrorCode))
				{
					CloseClient();
				}
				return false;
			}
			catch (Exception ex2)
			{
				Log.A(ex2, null);
				return false;
			}
		}

		public bool SendText(string messageText, bool trailingDivider)
		{
			if (StringHelper.A(messageText))
			{
				Log.n(null);
				return false;
			}
			// '|' divides messages on the wire, so a divider inside the text is replaced by '?';
			// for example "a|b" with trailingDivider becomes "a?b|".
			if (messageText.IndexOf("|") >= 0)
			{
				Log.g("Text contains divider.");
				messageText = messageText.Replace("|", "?");
			}
			if (trailingDivider)
			{
				messageText += "|";
			}
			return Send(JsonStore.StringToUtf8Bytes(messageText, false));
		}

		/// <summary>
		/// Reflects only whether a client socket is held; it turns false after a receive or send
		/// closes the client, and the connection itself is not probed.
		/// </summary>
		public bool IsConnected()
		{
			return _client != null;
		}

		private void CloseClient()
		{
			if (_client != null)
			{
				if (_debug)
				{
					Log.B("Closing client.");
				}
				_client.Close();
				_client = null;
			}
		}

		/// <summary>
		/// Closes the client before the listener; each field is nulled after closing, so repeated
		/// calls do nothing further.
		/// </summary>
		public void Stop()
		{
			CloseClient();
			if (_listener != null)
			{
				if (_debug)
				{
					Log.B("Closing listener.");
				}
				_listener.Close();
				_listener = null;
			}
		}

		public static bool SetNonBlocking(Socket sck)
		{
			if (sck == null)
			{
				Log.h("Socket is not setup.");
				return false;
			}
			try
			{
				sck.Blocking = false;
				return true;
			}
			catch (Exception ex)
			{
				Log.A(ex, null);
				return false;
			}
		}

		/// <summary>
		/// Returns true for aborted, refused, shut-down and reset connections, telling the caller
		/// to close the client; any other code is only logged.
		/// </summary>
		public static bool HandleSocketError(int errorCode)
		{
			switch (errorCode)
			{
			case 10053:
			case 10058:
			case 10061:
			case 10054:
				if (errorCode == 10053)
				{
					Log.I("The connection was aborted.");
				}
				else if (errorCode == 10061)
				{
					Log.I("The connection was refused.");
				}
				else if (errorCode == 10058)
				{
					Log.I("The connection was shut down.");
				}
				else if (errorCode == 10054)
				{
					Log.I("The connection was reset.");
				}
				return true;
			}
			Log.I("Socket error: " + errorCode);
			return false;
		}
	}
	/// <summary>
	/// Reads the three shared-memory pages. Open and ReadSnapshot lock on the instance, and Monitor
	/// locks are re-entrant, so ReadSnapshot can call Open while it holds the lock.
	/// </summary>
	public class SharedMemoryReader
	{
		private bool _initialised;

		private MemoryMappedFile _physicsFile;

		private int _physicsSize;

		private byte[] _physicsBuffer;

		private GCHandle _physicsHandle;

		private MemoryMappedFile _graphicsFile;

		private int _graphicsSize;

		private byte[] _graphicsBuffer;

		private GCHandle _graphicsHandle;

		private MemoryMappedFile _staticFile;

		private int _staticSize;

		private byte[] _staticBuffer;

		private GCHandle _staticHandle;

		/// <summary>
		/// Maps the sections lazily and sizes each buffer with Marshal.SizeOf of its page struct;
		/// _initialised is set only after all three open, so a missing section makes the next call
		/// try again.
		/// </summary>
		protected bool Open()
		{
			lock (this)
			{
				if (!_initialised)
				{
					try
					{
						_physicsFile = MemoryMappedFile.OpenExisting("Local\\acpmf_physics");
						_physicsSize = Marshal.SizeOf(typeof(PhysicsPage));
						_physicsBuffer = new byte[_physicsSize];
						_graphicsFile = MemoryMappedFile.OpenExisting("Local\\acpmf_graphics");
						_graphicsSize = Marshal.SizeOf(typeof(GraphicsPage));
						_graphicsBuffer = new byte[_graphicsSize];
						_staticFile = MemoryMappedFile.OpenExisting("Local\\acpmf_static");
						_staticSize = Marshal.SizeOf(typeof(StaticPage));
						_staticBuffer = new byte[_staticSize];
						_initialised = true;
					}
					catch (Exception)
					{
						_physicsFile?.Dispose();
						_graphicsFile?.Dispose();
						_initialised = false;
					}
				}
				return _initialised;
			}
		}

		/// <summary>
		/// Decodes the whole array as little-endian UTF-16; GetString does not stop at a zero
		/// character, so trailing zeros stay in the result.
		/// </summary>
		public static string DecodeString(byte[] charArray)
		{
			return new UnicodeEncoding().GetString(charArray);
		}

		/// <summary>
		/// Reads static (unless skipped), then graphics, then physics, each through a fresh
		/// read-only view. The bytes are copied into a buffer of the struct's size, pinned so
		/// PtrToStructure can read them through a pointer, then unpinned. With skipStaticData,
		/// data.Static stays a default struct whose strings and arrays are null.
		/// </summary>
		public ReadResult ReadSnapshot(bool skipStaticData, bool nullInsteadLogError)
		{
			lock (this)
			{
				SharedMemoryData data = new SharedMemoryData();
				if (!_initialised && !Open())
				{
					if (nullInsteadLogError)
					{
						Log.H("Failed to initialise shared memory.");
					}
					else
					{
						Log.I("Failed to initialise shared memory.");
					}
					return null;
				}
				try
				{
					if (!skipStaticData)
					{
						using (MemoryMappedViewStream stream = _staticFile.CreateViewStream(0L, 0L, MemoryMappedFileAccess.Read))
						{
							BinaryReader binaryReader = new BinaryReader(stream);
							_staticBuffer = binaryReader.ReadBytes(_staticSize);
							_staticHandle = GCHandle.Alloc(_staticBuffer, GCHandleType.Pinned);
							data.Static = (StaticPage)Marshal.PtrToStructure(_staticHandle.AddrOfPinnedObject(), typeof(StaticPage));
							_staticHandle.Free();
						}
					}
					using (MemoryMappedViewStream stream2 = _graphicsFile.CreateViewStream(0L, 0L, MemoryMappedFileAccess.Read))
					{
						BinaryReader binaryReader2 = new BinaryReader(stream2);
						_graphicsBuffer = binaryReader2.ReadBytes(_graphicsSize);
						_graphicsHandle = GCHandle.Alloc(_graphicsBuffer, GCHandleType.Pinned);
						data.Graphics = (GraphicsPage)Marshal.PtrToStructure(_graphicsHandle.AddrOfPinnedObject(), typeof(GraphicsPage));
						_graphicsHandle.Free();
					}
					using (MemoryMappedViewStream stream3 = _physicsFile.CreateViewStream(0L, 0L, MemoryMappedFileAccess.Read))
					{
						BinaryReader binaryReader3 = new BinaryReader(stream3);
						_physicsBuffer = binaryReader3.ReadBytes(_physicsSize);
						_physicsHandle = GCHandle.Alloc(_physicsBuffer, GCHandleType.Pinned);
						data.Physics = (PhysicsPage)Marshal.PtrToStructure(_physicsHandle.AddrOfPinnedObject(), typeof(PhysicsPage));
						_physicsHandle.Free();
					}
					// CapturedTicks are UTC ticks taken after all pages are read; any exception
					// while reading gives null instead.
					return new ReadResult
					{
						CapturedTicks = DateTime.UtcNow.Ticks,
						Data = data
					};
				}
				catch (Exception ex)
				{
					Log.A(ex, null);
					return null;
				}
			}
		}

		/// <summary>
		/// Each section is disposed in its own try, so one failure does not stop the others;
		/// clearing _initialised makes the next ReadSnapshot reopen them.
		/// </summary>
		public void Close()
		{
			try
			{
				if (_physicsFile != null)
				{
					_physicsFile.Dispose();
					_physicsFile = null;
				}
			}
			catch (Exception)
			{
			}
			try
			{
				if (_graphicsFile != null)
				{
					_graphicsFile.Dispose();
					_graphicsFile = null;
				}
			}
			catch (Exception)
			{
			}
			try
			{
				if (_staticFile != null)
				{
					_staticFile.Dispose();
					_staticFile = null;
				}
			}
			catch (Exception)
			{
			}
			_initialised = false;
		}

		public class ReadResult
		{
			/// <summary>
			/// Holds DateTime.UtcNow.Ticks, counted in 100-nanosecond units.
			/// </summary>
			public long CapturedTicks;

			public SharedMemoryData Data;
		}
	}
	/// <summary>
	/// Three 4-byte floats, 12 bytes with Pack 4; PhysicsPage marshals arrays of these inline, so
	/// the field order must stay X, Y, Z.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Vector3
	{
		public float X;

		public float Y;

		public float Z;

		public override string ToString()
		{
			return $"{X:N3}, {Y:N3}, {Z:N3}";
		}
	}
	/// <summary>
	/// One snapshot's three pages; Static is left default when ReadSnapshot skips it.
	/// </summary>
	public class SharedMemoryData
	{
		public PhysicsPage Physics;

		public GraphicsPage Graphics;

		public StaticPage Static;
	}
}

/*
 * Runs the message server, the one-shot TCP exchange and the legacy socket client from
 * App.Telemetry over loopback sockets, with WireText as the protobuf payload. Serve drives a
 * server from a background thread. It repeats one step, sleeping 2 ms whenever the step reports no
 * work, until the running flag clears. Each test stops its thread and server in finally. A request
 * gets its expected answer only when both ends use the same key.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Telemetry;
using ProtoBuf;
using Xunit;

namespace AcRaceMonitor.Tests
{
	/// <summary>
	/// The protobuf field numbers 1 and 2 define the wire layout that both ends decode.
	/// </summary>
	[ProtoContract]
	public class WireText
	{
		[ProtoMember(1)] public string Text;
		[ProtoMember(2)] public int Number;
	}

	public class WireTests
	{
		/// <summary>
		/// Uses the same port trick as LocalServer.FreePort, cast to ushort for the App.Telemetry
		/// constructors.
		/// </summary>
		private static ushort FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private static Thread Serve(Func<bool> step, Func<bool> running)
		{
			var thread = new Thread(() => { while (running()) { if (!step()) { Thread.Sleep(2); } } }) { IsBackground = true };
			thread.Start();
			return thread;
		}

		[Fact]
		public void ContainerServerAndClientExchangeEncryptedObjects()
		{
			const string key = "container-key";
			ushort port = FreePort();
			byte? seenType = null;
			// Records the message id and answers under the same id with the text prefixed and
			// Number raised by one, so 7 becomes 8. If the payload does not decode into a WireText
			// with text, it returns null, and no reply container is built.
			MessageServer.ContainerHandler handler = (byte id, byte[] data, out bool stopClient) => {
				stopClient = false;
				seenType = id;
				WireText request = MessageServer.Deserialize<WireText>(data, out bool ok);
				if (!ok || request?.Text == null) { return null; }
				return MessageServer.BuildContainerWithData(id, new WireText { Text = "re: " + request.Text, Number = request.Number + 1 });
			};
			var server = new MessageServer(true, key, port, null, handler);
			Assert.True(server.StartListening());
			bool running = true;
			// Because of the short-circuit &&, ProcessClients runs only when Poll returns true.
			Thread thread = Serve(() => server.Poll() && server.ProcessClients(out _), () => running);
			try {
				var client = new SocketConnection(true, "127.0.0.1", port, key, true, 5);
				Assert.True(client.Connect(out string error), error);
				MessageServer.ServerMessage reply = client.SendContainerObject(42, new WireText { Text = "hello from the client", Number = 7 });
				Assert.Equal((byte)42, seenType);
				Assert.Equal((byte)42, reply.MessageId2);
				WireText answer = SocketConnection.ParseResult<WireText>(reply);
				Assert.Equal("re: hello from the client", answer.Text);
				Assert.Equal(8, answer.Number);
				client.Disconnect();

				// With a mismatched key the server cannot produce the expected echo; the assert
				// accepts either no reply or a reply that differs.
				var stranger = new SocketConnection(true, "127.0.0.1", port, "another-key", true, 1);
				Assert.True(stranger.Connect(out error), error);
				reply = stranger.SendContainerObject(42, new WireText { Text = "hello from the client", Number = 7 });
				Assert.True(reply == null || SocketConnection.ParseResult<WireText>(reply)?.Text != "re: hello from the client");
				stranger.Disconnect();

				// A container with no payload and the next one in the same write: both are handled.
				seenType = null;
				// A Plain container with id 7 and no payload, followed in the same buffer by an
				// Encrypted one with id 43. Seeing 43 shows that the server split the stream at
				// the container boundary.
				byte[] both = MessageServer.BuildContainer(key, MessageServer.ContainerMessageType.Plain, 7, null)
					.Concat(MessageServer.BuildContainer(key, MessageServer.ContainerMessageType.Encrypted, 43, JsonStore.ProtoSerialize(new WireText { Text = "x" }, true))).ToArray();
				using (var raw = new TcpClient("127.0.0.1", port)) {
					raw.GetStream().Write(both, 0, both.Length);
					Assert.True(SpinWait.SpinUntil(() => seenType == 43, 5000));
				}
			} finally {
				// The flag is cleared before Join so the loop in Serve can exit within the
				// two-second wait.
				running = false;
				thread.Join(2000);
				server.Stop();
			}
		}

		[Fact]
		public void OneShotExchangeCarriesAMessageAndItsAnswer()
		{
			const string key = "exchange-key";
			ushort port = FreePort();
			var server = new TcpServer(key, port, request => Encoding.UTF8.GetBytes("ack " + Encoding.UTF8.GetString(request)));
			Assert.True(server.Start());
			int handled = 0;
			// Counts each HandleConnection that returns true; the loop ends when it returns false
			// after the listener socket is closed.
			var thread = new Thread(() => { while (server.HandleConnection()) { handled++; } }) { IsBackground = true };
			thread.Start();

			// A client that resets its connection mid-request does not stop the server.
			var dropped = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { LingerState = new LingerOption(true, 0) };
			dropped.Connect(IPAddress.Loopback, port);
			dropped.Send(new byte[] { 65 });
			Thread.Sleep(200);
			dropped.Close();

			byte[] answer = TcpExchange.Exchange("127.0.0.1", port, key, Encoding.UTF8.GetBytes("lap 1:58.331"));
			// TcpServer has no Stop: its listening socket is closed here.
			((Socket)typeof(TcpServer).GetField("_listener", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(server)).Close();
			thread.Join(5000);
			// The two connections are the reset one and the real exchange.
			Assert.Equal(2, handled);
			Assert.Equal("ack lap 1:58.331", Encoding.UTF8.GetString(answer));
		}

		[Fact]
		public async Task LegacyQueriesReadATerminatorSplitAcrossReadsAndTimeOutAsync()
		{
			const string key = "legacy-key";
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
			byte[] payload = Encoding.ASCII.GetBytes("lap 1:58");
			var thread = new Thread(() => {
				using (TcpClient peer = listener.AcceptTcpClient()) {
					// NoDelay stops the first write from being held back and merged with the later
					// one, so the trailing zero bytes really arrive in two reads 200 ms apart.
					peer.NoDelay = true;
					NetworkStream stream = peer.GetStream();
					stream.Read(new byte[4096], 0, 4096);
					// The reply is the id byte 9, the encrypted payload, then two zero bytes; two
					// more follow after the pause.
					byte[] reply = new byte[] { 9 }.Concat(CipherHelper.EncryptBytesFromOffset(key, payload)).Concat(new byte[2]).ToArray();
					stream.Write(reply, 0, reply.Length);
					Thread.Sleep(200);
					stream.Write(new byte[2], 0, 2);
					// The second request is never answered.
					while (stream.Read(new byte[4096], 0, 4096) > 0) { }
				}
			}) { IsBackground = true };
			thread.Start();
			try {
				var client = new SocketConnection(false, "127.0.0.1", port, key, true, 1);
				Assert.True(client.Connect(out string error), error);
				MessageServer.ServerMessage reply = client.SendBytes(33, Encoding.ASCII.GetBytes("time?"));
				Assert.Equal(payload, reply?.Payload);
				Assert.Equal((byte)9, reply.MessageId2);

				var pending = client.SendObjectAsync(34, new WireText { Text = "time?" });
				// The five-second cap keeps the test from hanging; the client's own timeout of 1
				// is expected to finish first with a null result.
				Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(5000)));
				Assert.Null(await pending);
				client.Disconnect();
			} finally {
				listener.Stop();
			}
		}
	}
}

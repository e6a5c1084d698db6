/*
 * Exchanges one framed request and reply over TCP between a client and a listening server. On the
 * client side, TcpExchange.Exchange resolves an IPv4 address, encrypts and compresses the message
 * with a shared protocol key, and sends it as ASCII text ending in "$". It then returns the bytes
 * from a single Receive. TcpServer listens on all interfaces and handles one connection per
 * HandleConnection call: it reads until "$", decrypts with the same key, and sends the handler's
 * reply back as raw bytes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace App.Telemetry {
    public static class TcpExchange {
        /// <summary>
        /// bufferSize caps the reply, because a single Receive fills at most this many bytes and a
        /// reply that fills the buffer is rejected as possibly cut off.
        /// </summary>
        public static byte[] Exchange(string ip, ushort port, string protocolKey, byte[] message, int bufferSize = 1024) {
            var bytes = new byte[bufferSize];

            Socket sender = null;
            // Records whether Connect succeeded, so the shared cleanup calls Shutdown only on a
            // connected socket; Shutdown on an unconnected socket throws.
            var connected = false;

            try {
                IPAddress ipAddress;
                string resolveIssue;
                if ((ipAddress = HostResolver.ResolveIPv4(ip, out resolveIssue, false)) == null) {
                    return null;
                }

                var remoteEP = new IPEndPoint(ipAddress, port);
                sender = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                try {
                    ConfigureSocket(sender);

                    Log.Debug("Connecting...");
                    sender.Connect(remoteEP);
                    connected = true;
                    Log.Debug($"Connected to {sender.RemoteEndPoint}.");

                    var encoded = CipherHelper.EncryptCompressToText(protocolKey, message, true);
                    if (encoded == null) return null;
                    // "$" marks the end of the request, since HandleConnection reads chunks until
                    // it finds one. The encoded text must therefore be ASCII and contain no "$",
                    // or the server would cut it short.
                    var data = Encoding.ASCII.GetBytes(encoded + @"$");
                    var sent = sender.Send(data);
                    if (sent != data.Length) {
                        Log.Warning($"Sent {sent} not {data.Length}.");
                        sender.Shutdown(SocketShutdown.Both);
                        sender.Close();
                        return null;
                    }

                    // Only one Receive is made, so the whole reply has to arrive in the first
                    // read. With the 2000 ms ReceiveTimeout from ConfigureSocket, a silent server
                    // causes a SocketException that is caught below.
                    var received = sender.Receive(bytes);
                    if (received <= 0) {
                        Log.Warning($"Recevied {received} bytes.");
                        sender.Shutdown(SocketShutdown.Both);
                        sender.Close();
                        return null;
                    }

                    // Filling the buffer is treated as overflow. With the default 1024, a
                    // 1023-byte reply is accepted, but a 1024-byte one is rejected because more
                    // may still be waiting.
                    if (received >= bufferSize) {
                        Log.Warning($"Not enough bytes to received full result [{received}, {bufferSize}]");
                        sender.Shutdown(SocketShutdown.Both);
                        sender.Close();
                        return null;
                    }

                    var decoded = ArrayUtil.SubArray<byte>(bytes, 0, received, true, 0);

                    sender.Shutdown(SocketShutdown.Both);
                    sender.Close();
                    return decoded;
                } catch (ArgumentNullException ane) {
                    Log.Debug($"ArgumentNullException : {ane}");
                } catch (SocketException se) {
                    Log.Debug($"SocketException : {se}");
                } catch (Exception e) {
                    Log.Debug($"Unexpected exception : {e}");
                }
            } catch (Exception e) {
                Log.Debug(e.ToString());
            }

            if (sender != null) {
                if (connected) {
                    sender.Shutdown(SocketShutdown.Both);
                }
                sender.Close();
            }
            return null;
        }

        public static void ConfigureSocket(Socket socket) {
            // Used for outgoing sockets and for the listener alike. The timeouts are in
            // milliseconds, so a blocking Send or Receive fails after 2 seconds. The linger option
            // makes Close wait up to 10 seconds for unsent data.
            socket.ExclusiveAddressUse = true;
            socket.LingerState = new LingerOption(true, 10);
            socket.NoDelay = true;
            socket.ReceiveBufferSize = 8192;
            socket.ReceiveTimeout = 2000;
            socket.SendBufferSize = 8192;
            socket.SendTimeout = 2000;
            socket.Ttl = 42;

            if (PermissionChecks.IsDebug()) {
                Log.Debug("Tcp Socket configured:");
                Log.Debug($"  ExclusiveAddressUse {socket.ExclusiveAddressUse}");
                Log.Debug($"  LingerState {socket.LingerState.Enabled}, {socket.LingerState.LingerTime}");
                Log.Debug($"  NoDelay {socket.NoDelay}");
                Log.Debug($"  ReceiveBufferSize {socket.ReceiveBufferSize}");
                Log.Debug($"  ReceiveTimeout {socket.ReceiveTimeout}");
                Log.Debug($"  SendBufferSize {socket.SendBufferSize}");
                Log.Debug($"  SendTimeout {socket.SendTimeout}");
                Log.Debug($"  Ttl {socket.Ttl}");
                Log.Debug($"  IsBound {socket.IsBound}");
            }
        }
    }

    public class TcpServer {
        /// <summary>
        /// Takes the decrypted request bytes and returns the reply. A null or empty reply sends
        /// nothing before the connection is closed.
        /// </summary>
        public delegate byte[] RequestHandler(byte[] request);

        private readonly string _protocolKey;
        private readonly ushort _port;
        private readonly RequestHandler _receiver;

        /// <summary>
        /// Null until Start succeeds, and HandleConnection refuses to run without it.
        /// </summary>
        private Socket _listener;

        public TcpServer(string protocolKey, ushort port, RequestHandler receiver) {
            _protocolKey = protocolKey;
            _port = port;
            _receiver = receiver;
        }

        public bool Start() {
            var ipAddress = IPAddress.Any;
            var localEP = new IPEndPoint(ipAddress, _port);

            try {
                _listener = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                TcpExchange.ConfigureSocket(_listener);

                Log.Info("Binding to " + localEP);
                _listener.Bind(localEP);
                // The backlog of 10 lets pending connections queue while the current one is
                // handled, since clients are accepted one at a time.
                _listener.Listen(10);
                return true;
            } catch (Exception e) {
                Log.Warning(e);
                return false;
            }
        }

        public bool HandleConnection() {
            if (_listener == null) {
                Log.Warning("Not setup.");
                return false;
            }

            Socket handler = null;
            try {
                // Blocks until a client connects, so clients are served one after another on the
                // calling thread.
                handler = _listener.Accept();
                string data = null;

                var bytes = new byte[1024];
                var received = false;
                while (!received) {
                    var bytesReceived = handler.Receive(bytes);

                    if (bytesReceived > 0) {
                        // Chunks are appended until the terminator appears. data starts as null,
                        // and concatenating null with a chunk yields just the chunk.
                        data += Encoding.ASCII.GetString(bytes, 0, bytesReceived);
                        var ended = data.IndexOf(@"$", StringComparison.Ordinal);

                        if (ended > -1) {
                            // Anything after the first "$" in the accumulated text is discarded.
                            data = data.Substring(0, ended);
                            var decoded = CipherHelper.DecryptAndDecompress(_protocolKey, data);

                            if (decoded != null) {
                                var response = _receiver?.Invoke(decoded);
                                if (response != null && response.Length != 0) {
                                    // The reply goes out as raw bytes, without the encryption or
                                    // "$" terminator used for requests, and Exchange returns it as
                                    // received.
                                    handler.Send(response);
                                }
                            } else {
                                Log.Warning("Could not decode data.");
                            }

                            handler.Shutdown(SocketShutdown.Both);
                            handler.Close();
                            received = true;
                        }
                    } else {
                        Log.Notice("No bytes received.");
                        handler.Shutdown(SocketShutdown.Both);
                        handler.Close();
                        received = true;
                    }
                }

                return true;
            } catch (Exception e) {
                Log.Warning(e);
                // Only a failing listener ends the server; a failing client does not.
                return handler != null;
            }
        }

        public static bool Run(string protocolKey, ushort port, RequestHandler receiver) {
            var listener = new TcpServer(protocolKey, port, receiver);
            if (!listener.Start()) {
                return false;
            }

            // Loops until HandleConnection returns false, so Run returns false both when Start
            // fails and when the listener fails.
            while (listener.HandleConnection()) {
            }

            return false;
        }
    }

    public static class TcpClientExtensions {
        public static bool IsEstablished(this TcpClient client) {
            TcpConnectionInformation info;
            TcpState state;

            try {
                // SingleOrDefault throws if several connections share the local endpoint. That
                // exception is caught below and treated like no match.
                info = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                                         .SingleOrDefault(x => x.LocalEndPoint.Equals(client.Client.LocalEndPoint));
                if (info != null) {
                    state = info.State;
                } else {
                    state = TcpState.Unknown;
                }
            } catch (Exception e) {
                Log.Warning(e);
                state = TcpState.Unknown;
            }

            // Only these three states count as disconnected. Unknown, which also covers a missing
            // or failed lookup, returns true, and so do states such as SynSent or TimeWait.
            if (state == TcpState.Closed || state == TcpState.Closing || state == TcpState.CloseWait) {
                return false;
            }

            return true;
        }

        public static bool IsSocketConnected(this TcpClient tcpClient) {
            if (tcpClient == null) {
                Log.Here(null);
                return false;
            }

            if (tcpClient.Client == null) {
                Log.Trace(null);
                return false;
            }

            // Poll with a zero timeout reports SelectRead when data is waiting or when the
            // connection has closed. Peeking one byte tells the two apart: a closed connection
            // reads 0, and a peek consumes no data.
            if (tcpClient.Client.Poll(0, SelectMode.SelectRead)) {
                var buff = new byte[1];
                if (tcpClient.Client.Receive(buff, SocketFlags.Peek) == 0) {
                    return false;
                }
            }

            return true;
        }
    }
}

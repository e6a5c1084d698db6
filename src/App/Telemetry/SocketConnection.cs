using System;
using System.Threading.Tasks;
using static App.Telemetry.MessageServer;

namespace App.Telemetry {
    /// <summary>
    /// Requests helper used when it is faster to do multiple readings within the same connection.
    /// </summary>
    public class SocketConnection {
        /// <summary>
        /// Create a new helper used when it is faster to do multiple readings within the same connection.
        /// </summary>
        /// <param name="v2">If true, use container messages.</param>
        /// <param name="ip">IP address to connect to.</param>
        /// <param name="port">TCP/IP port to connect to.</param>
        /// <param name="identifier">Connection identifier.</param>
        /// <param name="timeoutS">Read timeout in seconds.</param>
        /// <param name="json">Serialization type; should match the one used on the server side.</param>
        public SocketConnection(bool v2, string ip, ushort port, string identifier, bool json, double? timeoutS = null) {
            _v2 = v2;
            _ip = ip;
            _port = port;
            _identifier = identifier;
            _json = json;
            // A null timeout means 10 seconds. The value is used both as the socket ReadTimeout
            // and as the polling deadline for container responses.
            _timeoutS = timeoutS ?? 10d;

            if (!_v2) {
                // The legacy receive buffer is only allocated when _v2 is false. Each Read fills
                // at most 4096 bytes of it, and the container path never touches it.
                _longData = new byte[4096];
            }
        }

        private bool _v2;

        private string _ip;
        private int _port;
        private string _identifier;
        private System.Net.Sockets.TcpClient _client;
        private bool _json;
        private double _timeoutS;

        private byte[] _longData;

        /// <summary>
        /// Connect to the server.
        /// </summary>
        /// <param name="error">Error message (if something failed).</param>
        /// <param name="verbose">If true, consider using verbose mode.</param>
        /// <param name="forceIPv4">If true, verbose mode is turned off.</param>
        /// <returns>True if succeed.</returns>
        public bool Connect(out string error, bool verbose = false, bool forceIPv4 = false) {
            // forceIPv4 only silences logging here. The address family is always IPv4 below.
            if (forceIPv4) verbose = false;

            try {
                // Reconnecting closes any previous client first, so one instance never holds two
                // sockets.
                if (_client != null) {
                    Log.LogDebug(null);
                    _client.Close();
                }

                _client = null;

                // remove http prefix!
                if (_ip.StartsWith("http://")) {
                    _ip = _ip.Replace("http://", "");
                } else if (_ip.StartsWith("https://")) {
                    _ip = _ip.Replace("https://", "");
                }

                var ip = HostResolver.ResolveIPv4(_ip, out error, verbose);
                if (ip == null) return false;

                var endPoint = new System.Net.IPEndPoint(ip, _port);

                // Only IPv4 is supported. The resolved address comes from ResolveIPv4 and the
                // socket is created for InterNetwork to match.
                _client = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
                // Requests are small, single writes, so Nagle batching is turned off to send them
                // at once.
                _client.NoDelay = true;
                if (verbose) Log.LogInfo($"Connecting to {endPoint}...");
                _client.Connect(endPoint);
                if (verbose) Log.LogInfo($"Connected to {endPoint} ok.");
                error = null;
                return true;
            } catch (Exception e) {
                Log.LogException(e, null);
                // A failed connect leaves _client null, so Query and IsConnected report that the
                // client is not connected.
                if (_client != null) {
                    _client.Close();
                    _client = null;
                }

                error = "Exception: " + Log.GetExceptionMessage(e, false);
                return false;
            }
        }

        /// <summary>
        /// Disconnect from the server.
        /// </summary>
        public void Disconnect() {
            if (_client != null) {
                try {
                    if (_client.GetStream() != null) {
                        // The server is told about the disconnection before the stream closes.
                        // Container mode sends a disconnect message; legacy mode sends byte 255,
                        // which lies outside the 32 to 127 request type range.
                        if (_v2) {
                            // send "disconnect" message
                            var m = MessageServer.CreateDisconnectMessage();
                            _client.GetStream().Write(m, 0, m.Length);
                        } else {
                            _client.GetStream().WriteByte(255);
                        }

                        _client.GetStream().Close();
                    }
                } catch (Exception) { }

                try {
                    _client.Close();
                } catch (Exception) { }

                _client = null;
                Log.LogInfo("Disconnected.");
            }
        }

        /// <summary>
        /// Tells if it is connected to a server.
        /// </summary>
        /// <returns></returns>
        public bool IsConnected() {
            if (_client == null) {
                Log.LogNotConnected(null);
                return false;
            }

            // Connected only reflects the last I/O operation, so the TCP state is checked as well.
            return _client.Connected && TcpClientExtensions.IsEstablished(_client);
        }

        /// <summary>
        /// Deserialize a result.
        /// </summary>
        /// <typeparam name="T">Resulting type.</typeparam>
        /// <param name="message"></param>
        /// <returns></returns>
        public static T ParseResult<T>(ServerMessage message) where T : class, new() {
            if (message == null) {
                Log.LogInvalidArgument(null);
                return default;
            }

            if (message.Payload == null) {
                Log.LogNoData(null);
                return default;
            }

            return JsonStore.ProtoDeserialize<T>(message.Payload, true);
        }

        /// <summary>
        /// Deserialize a result.
        /// </summary>
        /// <typeparam name="T">Resulting type.</typeparam>
        /// <param name="message"></param>
        /// <returns></returns>
        public static T ParseStringResult<T>(ServerMessage message) where T : class {
            if (message == null) {
                Log.LogInvalidArgument(null);
                return default;
            }

            if (ArrayHelper.IsNullOrEmpty(message.Payload, false)) {
                Log.LogNoData(null);
                return default;
            }

            var serializedObject = JsonStore.Utf8BytesToString(message.Payload, true);
            if (serializedObject == null) return default;
            return JsonStore.FromJson<T>(serializedObject, false, false);
        }

        /// <summary>
        /// Connect, send a message and disconnect.
        /// </summary>
        /// <returns>Result or null if something failed.</returns>
        public static ServerMessage SendBytesOnce(bool v2, string ip, ushort port, string identifier, byte msgType, byte[] data,
            out string error, double? timeoutS = null, bool verbose = false) {
            if (v2) {
                Log.LogNotSupported(null);
                error = "Not valid for Sockets V2";
                return null;
            }

            // The connection is closed even when SendBytes fails, because SendBytes returns null
            // rather than throwing.
            var connection = new SocketConnection(v2, ip, port, identifier, true, timeoutS);
            if (!connection.Connect(out error, verbose, false)) return null;
            var result = connection.SendBytes(msgType, data);
            connection.Disconnect();
            return result;
        }

        /// <summary>
        /// Connect, send a message and disconnect.
        /// </summary>
        /// <returns>Result or null if something failed.</returns>
        public static ServerMessage SendObjectOnce<T>(bool v2, string ip, ushort port, string identifier, byte msgType, T obj,
            out string error, double? timeoutS = null, bool verbose = false) where T : new() {
            if (v2) {
                Log.LogNotSupported(null);
                error = "Not valid for Sockets V2";
                return null;
            }

            var connection = new SocketConnection(v2, ip, port, identifier, true, timeoutS);
            if (!connection.Connect(out error, verbose, false)) return null;
            var result = connection.SendObject(msgType, obj);
            connection.Disconnect();
            return result;
        }

        /// <summary>
        /// Send a message.
        /// </summary>
        /// <param name="msgType">Message type (between 32 to 127).</param>
        /// <param name="data">Message data.</param>
        /// <returns>Result or null if something failed.</returns>
        public ServerMessage SendBytes(byte msgType, byte[] data) {
            if (_v2) {
                Log.LogNotSupported(null);
                return null;
            }

            if (ArrayHelper.IsNullOrEmpty(data, false)) {
                Log.LogInvalidArgument(null);
                return null;
            }

            var encrypted = EncryptData(data);
            if (encrypted == null) return null;
            return Query(msgType, encrypted);
        }

        /// <summary>
        /// Send a text message.
        /// </summary>
        /// <param name="msgType">Message type (between 32 to 127).</param>
        /// <param name="text">Message text.</param>
        /// <returns>Result or null if something failed.</returns>
        public ServerMessage SendString(byte msgType, string text) {
            if (_v2) {
                Log.LogNotSupported(null);
                return null;
            }

            if (StringHelper.IsNullOrEmpty(text)) {
                Log.LogInvalidArgument(null);
                return null;
            }

            var encrypted = EncryptString(text, true);
            if (encrypted == null) return null;
            return Query(msgType, encrypted);
        }

        /// <summary>
        /// Send a message.
        /// </summary>
        /// <typeparam name="T">Type.</typeparam>
        /// <param name="msgType">Message type (between 32 to 127).</param>
        /// <param name="obj">Object to serialize.</param>
        /// <returns>Result or null if something failed.</returns>
        public ServerMessage SendObject<T>(byte msgType, T obj) where T : new() {
            if (_v2) {
                Log.LogNotSupported(null);
                return null;
            }

            var encrypted = EncryptObject(obj);
            if (encrypted == null) return null;
            return Query(msgType, encrypted);
        }

        /// <summary>
        /// Send a message.
        /// </summary>
        /// <typeparam name="T">Type.</typeparam>
        /// <param name="msgType">Message type (between 32 to 127).</param>
        /// <param name="obj">Object to serialize.</param>
        /// <returns>Result or null if something failed.</returns>
        public async Task<ServerMessage> SendObjectAsync<T>(byte msgType, T obj) where T : new() {
            if (_v2) {
                Log.LogNotSupported(null);
                return null;
            }

            var encrypted = EncryptObject(obj);
            if (encrypted == null) return null;
            return await QueryAsync(msgType, encrypted);
        }

        /// <summary>
        /// With JSON, the object is serialized straight to bytes. Otherwise it is serialized to
        /// text and encrypted as UTF-8. Both paths return null if serialization fails.
        /// </summary>
        private byte[] EncryptObject<T>(T obj) where T : new() {
            if (_json) {
                var bytes = JsonStore.ProtoSerialize(obj, true);
                if (bytes == null) return null;
                return EncryptData(bytes);
            }

            var xml = JsonStore.ToJson(obj);
            if (xml == null) return null;
            return EncryptString(xml, true);
        }

        private byte[] EncryptString(string text, bool strict = true) {
            if (StringHelper.IsNullOrEmpty(text)) {
                Log.LogInvalidArgument(null);
                return null;
            }

            return EncryptData(JsonStore.StringToUtf8Bytes(text, strict));
        }

        private byte[] EncryptData(byte[] data) {
            if (ArrayHelper.IsNullOrEmpty(data, false)) {
                Log.LogInvalidArgument(null);
                return null;
            }

            // The payload is encrypted with the connection identifier as key, and responses are
            // decrypted with the same identifier.
            return CipherHelper.EncryptBytesFromOffset(_identifier, data);
        }

        private ServerMessage Query(byte msgType, byte[] data) {
            if (ArrayHelper.IsNullOrEmpty(data, false)) {
                Log.LogInvalidArgument(null);
                return null;
            }

            if (_client == null) {
                Log.LogNotConnected(null);
                return null;
            }

            // Unreachable after the IsNullOrEmpty check above, but harmless.
            if (data == null) return null;

            try {
                var stream = _client.GetStream();

                SendRequest(stream, msgType, data);

                // ReadTimeout is in milliseconds, so the default of 10 s becomes 10000.
                stream.ReadTimeout = (int)(_timeoutS * 1E3);

                var state = new ReceiveState();
                // Reading stops when the terminator is seen or when the server closes the stream
                // (Read returns 0). A read that passes ReadTimeout throws, and the exception is
                // logged below.
                while (!state.IsComplete && (state.BytesRead = stream.Read(_longData, 0, _longData.Length)) > 0) {
                    ReadDataSegment(state);
                }

                // ResponseCode stays null only when no byte arrived before the stream ended.
                if (state.ResponseCode == null) {
                    Log.LogMessage("No result received.");
                    return null;
                }

                byte[] dataBytes = null;

                // even if data length is zero, we will create an empty array to make reading code consistent; so it doesn't need to test for data == null.
                if (state.ResponseBytes != null) {
                    if (state.ResponseBytes.Length > 0) {
                        // it has data; decrypt it then
                        dataBytes = CipherHelper.DecryptCopiedBytes(_identifier, state.ResponseBytes);
                        // A decryption failure discards the whole response, even though the
                        // response code was read.
                        if (dataBytes == null) return null;
                    } else {
                        // no data; status message includes it.
                        dataBytes = new byte[0];
                    }
                }

                return new ServerMessage(state.ResponseCode.Value, dataBytes);
            } catch (System.Net.Sockets.SocketException e) {
                Log.LogException(e, "SocketException");
                return null;
            } catch (Exception e) {
                Log.LogException(e, null);
                return null;
            }
        }

        private async Task<ServerMessage> QueryAsync(byte msgType, byte[] data) {
            if (ArrayHelper.IsNullOrEmpty(data, false)) {
                Log.LogInvalidArgument(null);
                return null;
            }

            if (_client == null) {
                Log.LogNotConnected(null);
                return null;
            }

            if (data == null) return null;

            try {
                var stream = _client.GetStream();

                SendRequest(stream, msgType, data);

                stream.ReadTimeout = (int)(_timeoutS * 1E3);

                var state = new ReceiveState();
                // The async loop follows the same rules as Query and shares the same _longData
                // buffer, so calls on one connection must not overlap. ReadAsync ignores
                // ReadTimeout, so the blocking Read runs on a pool thread instead.
                while (!state.IsComplete && (state.BytesRead = await Task.Run(() => stream.Read(_longData, 0, _longData.Length))) > 0) {
                    ReadDataSegment(state);
                }

                if (state.ResponseCode == null) {
                    Log.LogMessage("No result received.");
                    return null;
                }

                byte[] dataBytes = null;

                // even if data length is zero, we will create an empty array to make reading code consistent; so it doesn't need to test for data == null.
                if (state.ResponseBytes != null) {
                    if (state.ResponseBytes.Length > 0) {
                        // it has data; decrypt it then
                        dataBytes = CipherHelper.DecryptCopiedBytes(_identifier, state.ResponseBytes);
                        if (dataBytes == null) return null;
                    } else {
                        // no data; status message includes it.
                        dataBytes = new byte[0];
                    }
                }

                return new ServerMessage(state.ResponseCode.Value, dataBytes);
            } catch (System.Net.Sockets.SocketException e) {
                Log.LogException(e, "SocketException");
                return null;
            } catch (Exception e) {
                Log.LogException(e, null);
                return null;
            }
        }

        /// <summary>
        /// Legacy request frame: one type byte, the encrypted payload, then a single zero byte.
        /// </summary>
        private void SendRequest(System.Net.Sockets.NetworkStream stream, byte msgType, byte[] data) {
            stream.WriteByte(msgType);
            stream.Write(data, 0, data.Length);
            stream.WriteByte(0);
        }

        /// <summary>
        /// Parses one chunk already read into _longData, with BytesRead holding its length. The
        /// first chunk of a response starts with the response code byte, and the response ends when
        /// the bytes read end in four zero bytes. For example, a first chunk of 10 bytes holds the code
        /// at index 0, payload at indexes 1 to 5 (10 - 5 = 5 bytes) and the zero terminator at
        /// indexes 6 to 9.
        /// </summary>
        private void ReadDataSegment(ReceiveState state) {
            var dataOffset = 0;
            if (state.ResponseCode == null) {
                // this is the first data packet, which starts with the result type.
                dataOffset++;
            }

            // The code byte, if this is the first chunk, plus the 4-byte terminator. This is the
            // smallest chunk that holds a whole terminator.
            var minimumSize = dataOffset + 4;
            if (state.BytesRead < dataOffset) {
                return;
            }

            // The code is taken once, from the first chunk only. Later chunks are payload from
            // index 0, because dataOffset stays 0 once ResponseCode is set.
            if (state.ResponseCode == null) {
                state.ResponseCode = _longData[0];
            }

            // All four zeros at the end of this chunk; a terminator split across chunks is found
            // below.
            if (state.BytesRead >= minimumSize &&
                _longData[state.BytesRead - 1] == 0 &&
                _longData[state.BytesRead - 2] == 0 &&
                _longData[state.BytesRead - 3] == 0 &&
                _longData[state.BytesRead - 4] == 0) {
                // end reached; 4 trailing zeroes
                if (state.BytesRead > minimumSize) {
                    if (state.ResponseBytes == null) {
                        state.ResponseBytes = ArrayUtil.SubArray(_longData, dataOffset, state.BytesRead - minimumSize, true, 0);
                    } else {
                        ArrayUtil.AppendRange(ref state.ResponseBytes, _longData, dataOffset, state.BytesRead - minimumSize);
                    }
                } else {
                    // no data, data array is empty but not null
                    if (state.ResponseBytes == null) {
                        state.ResponseBytes = new byte[0];
                    }
                }

                state.IsComplete = true;                
            } else {
                // ongoing, copy partial result
                if (state.BytesRead > dataOffset) {
                    if (state.ResponseBytes == null) {
                        state.ResponseBytes = ArrayUtil.SubArray(_longData, dataOffset, state.BytesRead - dataOffset, true, 0);
                    } else {
                        ArrayUtil.AppendRange(ref state.ResponseBytes, _longData, dataOffset, state.BytesRead - dataOffset);
                    }
                }

                // A terminator split across chunks ends the bytes gathered so far.
                var n = ArrayHelper.GetLength(state.ResponseBytes, false);
                if (n >= 4 && state.ResponseBytes[n - 1] == 0 && state.ResponseBytes[n - 2] == 0 &&
                    state.ResponseBytes[n - 3] == 0 && state.ResponseBytes[n - 4] == 0) {
                    Array.Resize(ref state.ResponseBytes, n - 4);
                    state.IsComplete = true;
                }
            }
        }

        /// <summary>
        /// Send a message.
        /// </summary>
        /// <typeparam name="T">Type.</typeparam>
        /// <param name="msgType">Message type (between 32 to 127).</param>
        /// <param name="obj">Object to serialize (can be null if not expected any data).</param>
        /// <param name="waitForResponse"></param>
        /// <param name="useDeflate"></param>
        /// <param name="onlyIfSmaller"></param>
        /// <param name="readResponse">If false, return right after sending.</param>
        /// <returns>Result or null if something failed.</returns>
        public ServerMessage SendContainerObject<T>(byte msgType, T obj, bool waitForResponse = true, bool useDeflate = false,
            bool onlyIfSmaller = false, bool readResponse = true) where T : new() {
            if (!_v2) {
                Log.LogNotSupported(null);
                return null;
            }

            var data = ConvertToByteArray(obj);
            if (data == null) return null;

            // create container
            var messageTypeEx = MessageServer.SelectContainerType(waitForResponse, useDeflate, onlyIfSmaller);
            if (messageTypeEx == null) return null;
            var container = MessageServer.BuildContainer(_identifier, messageTypeEx.Value, msgType, data);
            if (container == null) return null;

            return Query(container, readResponse);
        }

        /// <summary>
        /// The object is serialized without encryption. BuildContainer receives the identifier and
        /// wraps the data.
        /// </summary>
        private byte[] ConvertToByteArray<T>(T obj) where T : new() {
            if (_json) {
                return JsonStore.ProtoSerialize(obj, true);
            }

            var xml = JsonStore.ToJson(obj);
            if (xml == null) {
                // null if the type is not serializable
                return null;
            }

            return JsonStore.StringToUtf8Bytes(xml, true);
        }

        /// <summary>
        /// The container is already a complete frame, so it is written as is, with no type byte or
        /// terminator added.
        /// </summary>
        private ServerMessage Query(byte[] container, bool waitForResponse = true) {
            if (ArrayHelper.IsNullOrEmpty(container, false)) {
                Log.LogInvalidArgument(null);
                return null;
            }

            if (_client == null) {
                Log.LogNotConnected(null);
                return null;
            }

            System.Net.Sockets.NetworkStream stream;
            try {
                stream = _client.GetStream();
                stream.Write(container, 0, container.Length);
            } catch (System.Net.Sockets.SocketException e) {
                Log.LogException(e, "Write - SocketException");
                return null;
            } catch (Exception e) {
                Log.LogException(e, "Write");
                return null;
            }

            // A fire-and-forget send returns a placeholder message with type 0 instead of null, so
            // callers can still tell success from failure.
            if (!waitForResponse) {
                // request was sent, but no response expected                
                return new ServerMessage(0);
            }

            try {
                ServerMessage r = null;
                stream.ReadTimeout = (int)(_timeoutS * 1E3);
                // The wall-clock deadline bounds the polling loop. ReadTimeout only limits each
                // blocking read.
                var until = DateTime.UtcNow.AddSeconds(_timeoutS);
                var readingState = new ClientConnection {
                    Client = _client
                };
                r = null;
                // The handler keeps the first decoded message and sets more to false, so reading
                // stops after one response.
                var requestParams = new ServerOptions {
                    Key = _identifier,
                    Handler = (byte t, byte[] data, out bool more) => {
                        r = new ServerMessage(t, data);
                        more = false;
                        return null;
                    },
                    Timeout = null
                };
                // This busy-polls Available until a response is decoded or the deadline passes,
                // and it does not sleep between checks.
                while (DateTime.UtcNow < until && r == null) {
                    // n.b. even if stream.Available == 0, TcpClient.Connected may be false IF data was written/read... disconnection is seen after we run another read operation.
                    var availableData = _client.Available;
                    if (availableData > 0) {
                        // Only the bytes already available are consumed. A response split across
                        // arrivals is completed on later passes of the loop through readingState.
                        if (!MessageServer.ReadExact(readingState, availableData, out _, out _, requestParams)) {
                            Log.LogMessage("Could not process response messages.");
                            break;
                        }
                        
                    }
                }

                // Reaching the deadline without a response, or a decoding failure, gives null.
                if (r == null) {
                    Log.LogMessage("No response received.");
                    return null;
                }

                return r;
            } catch (System.Net.Sockets.SocketException e) {
                Log.LogException(e, "Read - SocketException");
                return null;
            } catch (Exception e) {
                Log.LogException(e, "Read");
                return null;
            }
        }

        /// <summary>
        /// Accumulates one legacy response across reads. ResponseCode is null until the first byte
        /// arrives, and IsComplete is set once the terminator is found.
        /// </summary>
        private class ReceiveState {
            public byte[] ResponseBytes;
            public int BytesRead;
            public bool IsComplete;
            public byte? ResponseCode;
        }
    }
}

/*
 * Runs a TCP server that accepts clients on one port and, depending on the mode fixed at
 * construction, reads either delimited messages answered through a RequestHandler or
 * length-prefixed containers answered through a ContainerHandler. A caller starts the listener
 * with StartListening, then repeatedly calls Poll, which accepts pending connections and reports
 * whether any client has bytes waiting, and calls ProcessClients when it does; Stop closes the
 * listener. In container mode each client's ClientConnection keeps a partly received message
 * across calls, so one container may arrive over several reads. The static helpers parse and build
 * the 8-byte container header and encode or decode its payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using static App.Telemetry.Log;

namespace App.Telemetry {
    public class MessageServer {
        /// <summary>
        /// Picks the container protocol (true) or the delimited protocol (false) for every client,
        /// and decides which of _maxMessageSize and _data the constructor fills.
        /// </summary>
        private readonly bool _isNotification;
        private readonly string _password;
        private readonly ushort _port;
        private readonly RequestHandler _processMessage;
        private readonly ContainerHandler _processNetworkingMessage;
        /// <summary>
        /// Idle limit in seconds used by DropDeadClients; null keeps idle clients connected until
        /// they disconnect themselves.
        /// </summary>
        private readonly double? _timeout;
        private readonly int _maxMessageSize;
        private TcpListener _server;
        private readonly List<ClientConnection> _clients;
        /// <summary>
        /// Next time Poll may run DropDeadClients; its default DateTime.MinValue lets the first
        /// idle Poll clean up at once.
        /// </summary>
        private DateTime _cleanupAt;
        /// <summary>
        /// Read buffer of 2048 bytes for the delimited protocol, reused for every client and every
        /// Get call; null in container mode.
        /// </summary>
        private readonly byte[] _data;
        /// <summary>
        /// A read that returns only this single byte at the start of a delimited message asks Get
        /// to stop the client.
        /// </summary>
        public const byte EndMarker = 255;
        public const int Idle = 0;
        public const int Connecting = 1;
        public const int Connected = 2;
        public const int Reading = 3;
        public const int Writing = 4;
        public const int Closing = 5;
        public const int Closed = 6;
        public const int Faulted = 7;
        public const int Stopped = 8;
        /// <summary>
        /// Four zero bytes appended to every delimited reply, after the id byte and any encoded
        /// payload.
        /// </summary>
        public static readonly byte[] emptyPayload = new byte[4];
        /// <summary>
        /// A container that declares more data than this is refused before its buffer is
        /// allocated; 0 means no limit.
        /// </summary>
        public const int DefaultMaxMessageSize = 16 * 1024 * 1024;
        /// <summary>
        /// Only one mode-specific field is set: container mode stores maxMessageSize and leaves
        /// _data null, while delimited mode allocates _data and leaves _maxMessageSize at 0, which
        /// only container mode reads.
        /// </summary>
        public MessageServer(bool isNotification, string password, ushort port, RequestHandler processMessage,
            ContainerHandler processNetworkingMessage, double? timeout = null,
            int maxMessageSize = DefaultMaxMessageSize) {
            _isNotification = isNotification;
            _password = password;
            _port = port;
            _processMessage = processMessage;
            _processNetworkingMessage = processNetworkingMessage;
            _timeout = timeout;
            _clients = new List<ClientConnection>();
            if (isNotification) {
                _maxMessageSize = maxMessageSize;
            } else {
                _data = new byte[2048];
            }
        }

        public bool StartListening() {
            // Binds to every local IPv4 interface on _port; on failure the listener stays null, so
            // Poll and ProcessClients log an invalid state instead of running.
            var localAddr = new IPEndPoint(IPAddress.Any, _port);
            try {
                _server = new TcpListener(localAddr);
                _server.Start();
                return true;
            } catch (Exception exception) {
                LogException(exception, null);
                _server = null;
                return false;
            }
        }

        public bool Poll() {
            if (_server == null) {
                LogInvalidState(null);
                return false;
            }

            // Accepts every queued connection before checking for data; an accept failure returns
            // false and leaves the remaining queued connections for a later Poll.
            while (_server.Pending()) {
                TcpClient client;
                try {
                    client = _server.AcceptTcpClient();
                } catch (Exception exception) {
                    LogException(exception, "AcceptTcpClient");
                    return false;
                }

                _clients.Add(new ClientConnection {
                    Client = client,
                    LastActivity = DateTime.UtcNow
                });
            }

            // Cleanup runs only when no client has data waiting, so a busy server defers dropping
            // dead clients until an idle Poll.
            if (_clients.Any(client => client.Client.Available > 0)) {
                return true;
            }

            // Throttles DropDeadClients to at most once every five seconds.
            if (DateTime.UtcNow > _cleanupAt) {
                DropDeadClients();
                _cleanupAt = DateTime.UtcNow.AddSeconds(5);
            }

            return false;
        }

        /// <summary>
        /// Services each client that has bytes available and returns false if any of them failed;
        /// restart is set when any client reports it, for the caller to act on.
        /// </summary>
        public bool ProcessClients(out bool restart) {
            restart = false;
            if (_server == null) {
                LogInvalidState(null);
                return false;
            }

            restart = false;
            var status = true;

            foreach (ClientConnection client in _clients) {
                if (client.Client.Available <= 0) {
                    continue;
                }

                if (_isNotification) {
                    bool stopClient;
                    // Container mode hands the whole available byte count to ReadExact, which may
                    // complete several containers or only part of one; _maxMessageSize travels in
                    // ServerOptions.Timeout and becomes ParseContainer's size limit.
                    if (!ReadExact(client, client.Client.Available, out bool restartClient, out stopClient,
                             new ServerOptions(_password, _processNetworkingMessage, _maxMessageSize))) {
                        status = false;
                    }

                    if (restartClient) {
                        restart = true;
                    }

                    // Removing from _clients while enumerating it would make the next MoveNext
                    // throw, so the loop ends after a removal; clients after the removed one wait
                    // for the next ProcessClients call.
                    if (stopClient) {
                        client.Client.Close();
                        _clients.Remove(client);
                        break;
                    }
                } else {
                    // Delimited mode reads through the instance Get until a terminator byte or the
                    // end of the stream.
                    if (!Get(client, out bool restartClient, out bool stopClient)) {
                        status = false;
                    }

                    if (restartClient) {
                        restart = true;
                    }

                    if (stopClient) {
                        client.Client.Close();
                        _clients.Remove(client);
                        break;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Wraps the output of JsonStore.ProtoSerialize with the given type byte; a failed
        /// serialization yields null rather than a message with no payload.
        /// </summary>
        public static ServerMessage CreateMessage<T>(byte type, T data) where T : new() {
            var bytes = JsonStore.ProtoSerialize(data, true);
            return bytes == null ? null : new ServerMessage(type, bytes);
        }

        /// <summary>
        /// Goes through JSON text and then UTF-8 bytes, compressed when compress is true; either
        /// step returning null yields null.
        /// </summary>
        public static ServerMessage CreateMessageFromObject<T>(byte type, object data, bool compress = true) {
            var json = JsonStore.ToJson<object>(data);
            if (json == null) {
                return null;
            }

            var bytes = JsonStore.StringToUtf8Bytes(json, compress);
            return bytes == null ? null : new ServerMessage(type, bytes);
        }

        public static T Deserialize<T>(byte[] bytes, out bool compressed) where T : new() {
            return JsonStore.ProtoDeserializeOut<T>(bytes, out compressed, true);
        }

        /// <summary>
        /// Reverses CreateMessageFromObject, turning bytes into text and then JSON into T; if the
        /// bytes can't become text, compressed is false and default(T) is returned.
        /// </summary>
        public static T DeserializeUnchecked<T>(byte[] bytes, out bool compressed) {
            var json = JsonStore.Utf8BytesToString(bytes, true);
            if (json == null) {
                compressed = false;
                return default(T);
            }

            return JsonStore.FromJsonOut<T>(json, out compressed, false, false);
        }

        /// <summary>
        /// Removes the first disconnected or idle client it finds, then calls itself to rescan from
        /// index 0, since RemoveAt shifts later entries; the recursion depth grows with the number
        /// of clients removed.
        /// </summary>
        private void DropDeadClients() {
            if (_clients.Count == 0) {
                return;
            }

            for (var i = 0; i < _clients.Count; i++) {
                ClientConnection clientDetails = _clients[i];
                if (!clientDetails.Client.Connected) {
                    LogDebug($"Client {i} has disconnected.");
                    _clients.RemoveAt(i);
                    DropDeadClients();
                    return;
                }

                // With _timeout 30 and LastActivity 31 seconds ago, 31 >= 30, so the client is
                // closed; with no _timeout, only disconnection removes a client.
                if (!_timeout.HasValue ||
                    !((DateTime.UtcNow - clientDetails.LastActivity).TotalSeconds >= _timeout.Value)) {
                    continue;
                }

                // Stream and client are closed in separate try blocks, so a failure closing the
                // stream still closes the client.
                try {
                    clientDetails
                            .Client.GetStream()?
                            .Close();
                } catch {
                    // ignored
                }

                try {
                    clientDetails.Client.Close();
                } catch {
                    // ignored
                }

                _clients.RemoveAt(i);
                DropDeadClients();
                return;
            }
        }

        /// <summary>
        /// Only the listener is stopped; once it is null, Poll and ProcessClients log an invalid
        /// state until StartListening is called again.
        /// </summary>
        public void Stop() {
            if (_server == null) {
                return;
            }

            try {
                _server.Stop();
            } catch (Exception) {
                // ignored
            }

            _server = null;
        }

        /// <summary>
        /// Reads one delimited message using the shared _data buffer. The first byte of the first
        /// chunk is the message id, and the rest is gathered into readData until a chunk ends with
        /// 0 (message complete) or 0xFF (stop), or the stream returns no bytes. The body is then
        /// decrypted and decompressed with _password and passed to _processMessage, and any reply
        /// is written back as id byte, encoded payload and the four-byte trailer.
        /// </summary>
        private bool Get(ClientConnection clientDetails, out bool restart, out bool stop) {
            restart = false;
            stop = false;
            if (clientDetails == null) {
                LogNullArgument(null);
                return false;
            }

            NetworkStream stream = null;
            byte[] readData = null;
            var failed = false;
            byte? messageId = null;

            try {
                stream = clientDetails.Client.GetStream();

                var noError = false;
                int i;
                // Example: a 5-byte chunk 7, a, b, c, 0 sets messageId 7 and offset 1, sees the
                // trailing 0 and keeps the 3 bytes a, b, c, which ends the loop.
                while (!noError && !stop && (i = stream.Read(_data, 0, _data.Length)) > 0) {
                    sbyte offset;
                    if (!messageId.HasValue) {
                        // A lone EndMarker byte is a stop request and carries no id; offset 1
                        // makes the checks below add nothing from this chunk.
                        if (i == 1 && _data[0] == EndMarker) {
                            stop = true;
                            offset = 1;
                        } else {
                            messageId = _data[0];
                            offset = 1;
                        }
                    } else {
                        offset = 0;
                    }

                    // The terminator byte itself is dropped, keeping i - 1 - offset bytes; a chunk
                    // holding only the id and the terminator adds no data.
                    if (i > offset && _data[i - 1] == 0) {
                        if (i > offset + 1) {
                            if (readData == null) {
                                readData = ArrayUtil.SubArray(_data, offset, i - 1 - offset, true, 0);
                            } else {
                                ArrayUtil.AppendRange(ref readData, _data, offset, i - 1 - offset);
                            }
                        }

                        noError = true;
                        continue;
                    }

                    if (i > offset && _data[i - 1] == 0xFF) {
                        if (i > offset + 1) {
                            if (readData == null) {
                                readData = ArrayUtil.SubArray(_data, offset, i - 1 - offset, true, 0);
                            } else {
                                ArrayUtil.AppendRange(ref readData, _data, offset, i - 1 - offset);
                            }
                        }

                        stop = true;
                        continue;
                    }

                    // A chunk with nothing after the id byte adds no data.
                    if (i <= offset) {
                        continue;
                    }

                    if (readData == null) {
                        readData = ArrayUtil.SubArray(_data, offset, i - offset, true, 0);
                    } else {
                        ArrayUtil.AppendRange(ref readData, _data, offset, i - offset);
                    }
                }

                // No id and no stop means the stream returned no bytes before the first chunk.
                if (!messageId.HasValue && !stop) {
                    LogError("No message id.");
                    failed = true;
                }

                clientDetails.LastActivity = DateTime.UtcNow;
            } catch (Exception exception) {
                LogException(exception, "Getting Data");
                failed = true;
            }

            // Missing data or a missing handler counts as success unless reading failed.
            if (failed || readData == null || _processMessage == null) {
                return !failed;
            }

            // A decode failure sets restart for the caller and skips the handler.
            byte[] partData = CipherHelper.DecryptAndDecompressBytes(_password, readData);
            if (partData == null) {
                LogError("Could not decode data.");
                restart = true;
                return false;
            }

            var stopClient = false;
            // A stop request skips the handler, so no reply is written even when data came with
            // it.
            if (!stop) {
                ServerMessage result = _processMessage(new ServerMessage(messageId.Value, partData), out stopClient);
                if (result != null) {
                    try {
                        if (ArrayHelper.IsNotNullOrEmpty(result.Payload, false)) {
                            byte[] encoded = CipherHelper.EncryptAndCompressBytes(_password, result.Payload, false);
                            if (encoded != null) {
                                // Example: a 10-byte encoded payload gives a 15-byte reply, with
                                // the id at index 0, the payload at 1 to 10 and the trailer at 11
                                // to 14.
                                var reply = new byte[1 + encoded.Length + emptyPayload.Length];
                                reply[0] = result.MessageId2;
                                Buffer.BlockCopy(encoded, 0, reply, 1, encoded.Length);
                                Buffer.BlockCopy(emptyPayload, 0, reply, 1 + encoded.Length, emptyPayload.Length);
                                stream.Write(reply, 0, reply.Length);
                            } else {
                                failed = true;
                            }
                        } else {
                            // An empty reply payload still sends the id byte and the trailer, so
                            // the client gets an answer.
                            var reply = new byte[1 + emptyPayload.Length];
                            reply[0] = result.MessageId2;
                            Buffer.BlockCopy(emptyPayload, 0, reply, 1, emptyPayload.Length);
                            stream.Write(reply, 0, reply.Length);
                        }
                    } catch (Exception exception) {
                        LogException(exception, "Sending Result");
                        failed = true;
                    }
                }
            }

            if (stopClient) {
                stop = true;
            }

            return !failed;
        }

        /// <summary>
        /// Performs a single Read of length bytes, a count the caller takes from the socket's
        /// Available count, and fails if fewer come back; the bytes then go to the static Get.
        /// Every failure path clears the client's partial message with ResetState, so the next read
        /// starts with a new container header.
        /// </summary>
        internal static bool ReadExact(ClientConnection clientDetails, int length, out bool restart, out bool stop,
            ServerOptions processDetails) {
            restart = false;
            stop = false;
            if (clientDetails == null) {
                LogNullArgument(null);
                return false;
            }

            NetworkStream stream;
            byte[] input;
            int read;

            try {
                stream = clientDetails.Client.GetStream();

                input = new byte[length];
                read = stream.Read(input, 0, length);

                if (read != length) {
                    LogError($"Only got {read} not {length} bytes.");
                    return false;
                }
            } catch (OutOfMemoryException) {
                LogError($"No memory for read buffer: {length}");
                clientDetails.ResetState();
                return false;
            } catch (Exception exception) {
                LogException(exception, "Getting Data");
                clientDetails.ResetState();
                return false;
            }

            if (!Get(clientDetails, stream, input, 0, read, ref restart, ref stop, processDetails)) {
                clientDetails.ResetState();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Consumes length bytes of input from offset against the client's reassembly state,
        /// recursing once per container boundary. With no CurrentType it parses an 8-byte header,
        /// allocates PendingData of the declared size and continues with the rest. Otherwise it
        /// copies up to GetRemainingBytes into PendingData, calls Accept when the message is
        /// complete and carries any surplus into a new header.
        /// </summary>
        private static bool Get(ClientConnection clientDetails, NetworkStream stream, byte[] input, int offset,
            int length, ref bool restart,
            ref bool stop,
            ServerOptions processDetails) {
            if (!clientDetails.CurrentType.HasValue) {
                // processDetails.Timeout holds the maximum message size, so a header that declares
                // more is refused before allocation; any header that can't be parsed sets restart.
                Container container = ParseContainer(input, offset, length, out bool tooBig,
                    processDetails?.Timeout);
                if (container == null) {
                    restart = true;
                    return false;
                }

                // A Disconnect header sets stop, so Accept then resets the client without calling
                // the handler.
                if (container.MessageType == ContainerMessageType.Disconnect) {
                    stop = true;
                }

                clientDetails.CurrentType = container.MessageType;
                clientDetails.CurrentMessageId = container.MessageId;
                clientDetails.PendingData = null;
                clientDetails.BytesReceived = 0;

                // DataSize 0 leaves PendingData null, so the message is complete as soon as its
                // header is read.
                if (container.DataSize > 0) {
                    try {
                        clientDetails.PendingData = new byte[(int) container.DataSize];
                    } catch (OutOfMemoryException) {
                        LogError($"No memory for data: {container.DataSize}");
                        clientDetails.ResetState();
                        return false;
                    } catch (Exception exception) {
                        LogException(exception, null);
                        clientDetails.ResetState();
                        return false;
                    }
                }

                // Bytes 6 and 7 of the header are skipped; ParseContainer reads only bytes 0 to 5.
                offset += 8;
                length -= 8;

                if (length > 0) {
                    return Get(clientDetails, stream, input, offset, length, ref restart, ref stop,
                        processDetails);
                }
            }

            if (length < 0) {
                LogError($"Bad length: {length}");
                restart = true;
                return false;
            }

            clientDetails.LastActivity = DateTime.UtcNow;

            // Input ended exactly on a boundary: a message with nothing left to receive, such as a
            // header with DataSize 0, is accepted now, and otherwise the client waits for more
            // bytes on a later call.
            if (length == 0) {
                if (clientDetails.GetRemainingBytes() == 0) {
                    Accept(clientDetails, stream, ref restart, ref stop, processDetails);
                    return true;
                }

                LogTrace("End of data.");
                return true;
            }

            int buffer = clientDetails.GetRemainingBytes();
            // The current message is already complete, so it is accepted, and the remaining input
            // is parsed as the next header once Accept's Reset has cleared CurrentType.
            if (buffer == 0) {
                LogTrace("No more data to read for current message.");
                Accept(clientDetails, stream, ref restart, ref stop, processDetails);
                return Get(clientDetails, stream, input, offset, length, ref restart, ref stop, processDetails);
            }

            if (length == buffer) {
                if (!ArrayUtil.CopyInto(ref clientDetails.PendingData, clientDetails.BytesReceived,
                    input, offset, length)) {
                    return false;
                }

                clientDetails.BytesReceived += length;
                return Accept(clientDetails, stream, ref restart, ref stop, processDetails);
            }

            // Example: PendingData of 10 bytes with 4 received leaves buffer 6; with 20 input
            // bytes, 6 complete the message and Accept runs, then the other 14 are parsed as an
            // 8-byte header plus 6 data bytes.
            if (length > buffer) {
                if (!ArrayUtil.CopyInto(ref clientDetails.PendingData, clientDetails.BytesReceived,
                    input, offset, buffer)) {
                    return false;
                }

                clientDetails.BytesReceived += buffer;

                Accept(clientDetails, stream, ref restart, ref stop, processDetails);

                offset += buffer;
                length -= buffer;
                return Get(clientDetails, stream, input, offset, length, ref restart, ref stop, processDetails);
            }

            // Fewer bytes than the message still needs: they are stored, and a later read finishes
            // the message.
            if (!ArrayUtil.CopyInto(ref clientDetails.PendingData, clientDetails.BytesReceived,
                input, offset, length)) {
                return false;
            }

            clientDetails.BytesReceived += length;
            return true;
        }

        /// <summary>
        /// Decodes a completed message by CurrentType with processDetails.Key and passes the
        /// message id and data to the handler. Any reply is written back as a container of the type
        /// and id the handler chose, and the client is reset for the next header. It returns false
        /// only for incomplete data, an unknown type, a decode failure or a failed write; a missing
        /// handler or an unencodable reply still counts as handled.
        /// </summary>
        private static bool Accept(ClientConnection clientDetails, NetworkStream stream, ref bool restart, ref bool stop,
            ServerOptions processDetails) {
            if (clientDetails.BytesReceived != ArrayHelper.GetLength(clientDetails.PendingData, false)) {
                LogError($"Did not get all data ({clientDetails.BytesReceived} != " +
                         $"{ArrayHelper.GetLength(clientDetails.PendingData, false)}).");
                return false;
            }

            // stop comes from a Disconnect header or an earlier handler's stopClient in the same
            // read; the message is dropped without calling the handler.
            if (stop) {
                clientDetails.Reset();
                return true;
            }

            if (processDetails?.Handler == null) {
                LogInvalidState(null);
                clientDetails.Reset();
                return true;
            }

            byte[] readData = null;

            // A message with no data skips decoding and reaches the handler as an empty array.
            if (ArrayHelper.IsNotNullOrEmpty(clientDetails.PendingData, false)) {
                if (clientDetails.CurrentType ==
                    ContainerMessageType.EncryptedAndCompressed) {
                    readData = CipherHelper.DecryptAndDecompressBytes(processDetails.Key, clientDetails.PendingData);
                } else if (clientDetails.CurrentType ==
                           ContainerMessageType.LzmaCompressed) {
                    readData = LzmaCodec.Decompress(clientDetails.PendingData, false, true);
                } else if (clientDetails.CurrentType == ContainerMessageType.Encrypted) {
                    readData = CipherHelper.DecryptCopiedBytes(processDetails.Key, clientDetails.PendingData);
                } else if (clientDetails.CurrentType == ContainerMessageType.Plain) {
                    readData = clientDetails.PendingData;
                } else {
                    LogError($"Unsupported container type: {clientDetails.CurrentType}");
                    clientDetails.ResetState();
                    return false;
                }

                // A decode failure discards the message and sets restart.
                if (readData == null) {
                    LogError("Could not decode data.");
                    clientDetails.ResetState();
                    restart = true;
                    return false;
                }
            }

            ContainerWithData result = processDetails.Handler(clientDetails.CurrentMessageId,
                readData ?? new byte[0],
                out bool stopClient);
            if (result?.Container != null) {
                try {
                    var compressedWithHeader = BuildContainer(processDetails.Key,
                        result.Container.MessageType,
                        result.Container.MessageId, result.Data);
                    // A reply that can't be encoded is dropped, but the message still counts as
                    // handled.
                    if (compressedWithHeader == null) {
                        clientDetails.Reset();
                        return true;
                    }

                    stream.Write(compressedWithHeader, 0, compressedWithHeader.Length);
                } catch (Exception exception) {
                    LogException(exception, "Sending Result");
                    clientDetails.ResetState();
                    return false;
                }
            }

            // stopClient makes ProcessClients close and remove this client after the current read.
            if (stopClient) {
                stop = true;
            }

            clientDetails.Reset();

            return true;
        }

        /// <summary>
        /// Reads the header at bytes[offset]: byte 0 selects the type from the values 200 to 203
        /// and 210, byte 1 is the message id, and bytes 2 to 5 hold the data size, most significant
        /// byte first. For example, size bytes 00 00 01 00 give 256. It returns null with tooBig
        /// set when the size exceeds a positive maxSize or int.MaxValue, and null with tooBig false
        /// for fewer than 8 bytes or an unknown type byte.
        /// </summary>
        public static Container ParseContainer(byte[] bytes, int offset, int length, out bool tooBig,
            int? maxSize = null) {
            tooBig = false;
            if (length < 8) {
                LogError($"Not enough bytes ({length} < {8}).");
                return null;
            }

            var container = new Container();
            switch (bytes[offset]) {
                case 200:
                    container.MessageType = ContainerMessageType.Plain;
                    break;
                case 201:
                    container.MessageType = ContainerMessageType.Encrypted;
                    break;
                case 202:
                    container.MessageType = ContainerMessageType.EncryptedAndCompressed;
                    break;
                case 203:
                    container.MessageType = ContainerMessageType.LzmaCompressed;
                    break;
                case 210:
                    container.MessageType = ContainerMessageType.Disconnect;
                    break;
                default:
                    LogError($"Bad container message id: {bytes[offset]}");
                    return null;
            }

            container.MessageId = bytes[offset + 1];
            uint size = ((uint) bytes[offset + 2] << 24) + ((uint) bytes[offset + 3] << 16) +
                        ((uint) bytes[offset + 4] << 8) + bytes[offset + 5];

            if (maxSize.HasValue && maxSize.Value > 0 && size > maxSize.Value) {
                LogError($"Data size is too big ({size} > {maxSize}).");
                tooBig = true;
                return null;
            }

            // Get allocates PendingData with an int cast of this size, so anything above
            // int.MaxValue is refused even without maxSize.
            if (size > int.MaxValue) {
                LogError($"Data size is too big ({size} > {int.MaxValue}).");
                tooBig = true;
                return null;
            }

            container.DataSize = size;
            return container;
        }

        /// <summary>
        /// Produces only an 8-byte header with bytes 6 and 7 left zero; no payload is appended.
        /// </summary>
        public static byte[] SerializeContainer(Container container) {
            if (container == null) {
                LogNullValue(null);
                return null;
            }

            var header = new byte[8];
            WriteHeader(header, container);
            return header;
        }

        /// <summary>
        /// Writes type, id and size into bytes 0 to 5 in the layout ParseContainer reads; for
        /// example, size 256 gives 0, 0, 1, 0 in bytes 2 to 5.
        /// </summary>
        private static void WriteHeader(byte[] target, Container container) {
            target[0] = (byte) container.MessageType;
            target[1] = container.MessageId;
            uint size = container.DataSize;
            target[2] = (byte) (size >> 24);
            target[3] = (byte) (size >> 16);
            target[4] = (byte) (size >> 8);
            target[5] = (byte) size;
        }

        /// <summary>
        /// A Disconnect header with id 0 and size 0, so the receiving Get accepts it at once and
        /// stops the client.
        /// </summary>
        public static byte[] CreateDisconnectMessage() {
            return SerializeContainer(new Container {
                MessageType = ContainerMessageType.Disconnect
            });
        }

        /// <summary>
        /// Encodes data for the given type and prefixes a header whose size is the encoded length
        /// rather than the raw one, since the receiver allocates exactly DataSize bytes. When the
        /// data length is 0 the result is a bare 8-byte header of that type. With data, a
        /// Disconnect or unknown type or a failed encoding gives null.
        /// </summary>
        public static byte[] BuildContainer(string key, ContainerMessageType type, byte messageId, byte[] data) {
            var size = (uint) ArrayHelper.GetLength(data, false);
            var container = new Container {
                MessageType = type,
                MessageId = messageId,
                DataSize = size
            };

            byte[] payload = null;
            if (size > 0) {
                if (type == ContainerMessageType.EncryptedAndCompressed) {
                    payload = CipherHelper.EncryptAndCompressBytes(key, data, true);
                } else if (type == ContainerMessageType.LzmaCompressed) {
                    payload = LzmaCodec.Compress(data, false, true);
                } else if (type == ContainerMessageType.Encrypted) {
                    payload = CipherHelper.EncryptBytesFromOffset(key, data, 0);
                } else if (type == ContainerMessageType.Plain) {
                    payload = data;
                } else {
                    LogError($"Unsupported container type: {type}");
                    return null;
                }

                if (payload == null) {
                    LogError("Could not encode data.");
                    return null;
                }

                container.DataSize = (uint) payload.Length;
            }

            var result = new byte[8 + ArrayHelper.GetLength(payload, false)];
            WriteHeader(result, container);
            if (ArrayHelper.GetLength(payload, false) > 0 &&
                !ArrayUtil.CopyInto(ref result, 8, payload, 0, payload.Length)) {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Serializes data with StructToBytes when binary is true, or ProtoSerialize otherwise, and
        /// pairs it with a header of the type from SelectContainerType. Data stays unencoded,
        /// because BuildContainer encodes it and recomputes the size when the reply is sent. Null
        /// data leaves Data null and DataSize 0, and a failed serialization returns null.
        /// </summary>
        public static ContainerWithData BuildContainerWithData<T>(byte messageId, T data, bool encrypted = true,
            bool compressed = false, bool lzma = false, bool binary = false) where T : new() {
            ContainerMessageType? type = SelectContainerType(encrypted, compressed, lzma);
            if (!type.HasValue) {
                return null;
            }

            var result = new ContainerWithData {
                Container = new Container {
                    MessageId = messageId,
                    MessageType = type.Value,
                    DataSize = 0
                }
            };

            if (data != null) {
                result.Data = binary ? JsonStore.StructToBytes(data) : JsonStore.ProtoSerialize(data, true);
                if (result.Data == null) {
                    return null;
                }

                result.Container.DataSize = (uint) result.Data.Length;
            }

            return result;
        }

        /// <summary>
        /// Flags are checked in the order lzma, compressed, encrypted, and compressed maps to the
        /// encrypted-and-compressed type, so encrypted false with compressed true still gives
        /// EncryptedAndCompressed.
        /// </summary>
        internal static ContainerMessageType? SelectContainerType(bool encrypted, bool compressed, bool lzma) {
            if (lzma) {
                return ContainerMessageType.LzmaCompressed;
            }

            if (compressed) {
                return ContainerMessageType.EncryptedAndCompressed;
            }

            if (encrypted) {
                return ContainerMessageType.Encrypted;
            }

            return ContainerMessageType.Plain;
        }

        /// <summary>
        /// Per-client state for container mode: the header of the message being received and the
        /// bytes of it gathered so far; CurrentType null means the next bytes are a new header.
        /// </summary>
        internal class ClientConnection {
            public TcpClient Client;
            public DateTime LastActivity;
            public ContainerMessageType? CurrentType;
            public byte CurrentMessageId;
            public byte[] PendingData;
            public int BytesReceived;

            public void Reset() {
                CurrentType = null;
                CurrentMessageId = 0;
                PendingData = null;
                BytesReceived = 0;
            }

            public void ResetState() {
                Reset();
            }

            public int GetRemainingBytes() {
                return ArrayHelper.GetLength(PendingData, false) - BytesReceived;
            }

            /// <summary>
            /// Sizes above 20000 bytes are shown in whole KB by integer division, so 50000 bytes
            /// shows as 48 KB; the received count appears only while the message is incomplete.
            /// </summary>
            public override string ToString() {
                var total = ArrayHelper.GetLength(PendingData, false);
                if (BytesReceived != total) {
                    if (total > 20000) {
                        return
                            $"M: {CurrentMessageId}, R: {BytesReceived / 1024} KB, S: {total / 1024} KB";
                    }

                    return $"M: {CurrentMessageId}, R: {BytesReceived}b, S: {total}b";
                }

                if (total > 20000) {
                    return $"M: {CurrentMessageId}, S: {total / 1024} KB";
                }

                return $"M: {CurrentMessageId}, S: {total}b";
            }
        }

        /// <summary>
        /// Delimited-protocol message: MessageId2 is the id byte taken from or written as the first
        /// byte on the wire, and Payload is the decoded body.
        /// </summary>
        public class ServerMessage {
            public byte MessageId2;
            public byte[] Payload;

            public ServerMessage(byte type) {
                MessageId2 = type;
            }

            public ServerMessage(byte type, byte[] data) {
                MessageId2 = type;
                Payload = data;
            }
        }

        public class Container {
            public ContainerMessageType MessageType;
            public byte MessageId;
            public uint DataSize;

            public override string ToString() {
                return $"M: {MessageId}, S: {DataSize}b ({MessageType})";
            }
        }

        /// <summary>
        /// Each value is the byte written at header position 0 and matched by ParseContainer.
        /// </summary>
        public enum ContainerMessageType : byte {
            Plain = 200,
            Encrypted = 201,
            EncryptedAndCompressed = 202,
            LzmaCompressed = 203,
            Disconnect = 210
        }

        public class ContainerWithData {
            public Container Container;
            public byte[] Data;
        }

        /// <summary>
        /// Timeout carries the maximum message size that Get hands to ParseContainer, and Key is
        /// the password used to encrypt and decrypt container data.
        /// </summary>
        public class ServerOptions {
            public string Key;
            public ContainerHandler Handler;
            public int? Timeout;

            public ServerOptions() {
            }

            public ServerOptions(string password, ContainerHandler processClientMessage,
                int? maxMessageSize) {
                Key = password;
                Handler = processClientMessage;
                Timeout = maxMessageSize;
            }
        }

        /// <summary>
        /// Handler for delimited mode; returning null sends no reply, and stopClient asks
        /// ProcessClients to drop the client.
        /// </summary>
        public delegate ServerMessage RequestHandler(ServerMessage proxyMessage, out bool stopClient);

        /// <summary>
        /// Handler for container mode, given the container's message id and decoded data; a result
        /// with a Container is sent back as a reply.
        /// </summary>
        public delegate ContainerWithData ContainerHandler(byte id, byte[] data, out bool stopClient);
    }
}

// Stands in for a MongoDB server for RENRILIO.CoreLib's tests and example: TCP listener and wire protocol.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    /// <summary>
    /// An in-memory MongoDB stand-in listening on 127.0.0.1. Port 0 picks a free port; read Port for
    /// the one in use. Connect with ConnectionString (mongodb://127.0.0.1:PORT/?directConnection=true).
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private const int MaxMessageSize = 48_000_000;

        private readonly TcpListener _listener;
        private readonly Engine _engine;
        private readonly CancellationTokenSource _stop = new();
        private readonly HashSet<TcpClient> _clients = new();
        private int _nextRequestId;
        private int _nextConnectionId;

        public StandInServer(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _engine = new Engine($"127.0.0.1:{Port}");
            _ = AcceptLoop();
        }

        /// <summary>The port the server listens on.</summary>
        public int Port { get; }

        /// <summary>The connection string clients should use.</summary>
        public string ConnectionString => $"mongodb://127.0.0.1:{Port}/?directConnection=true";

        public void Dispose()
        {
            if (_stop.IsCancellationRequested)
            {
                return;
            }
            _stop.Cancel();
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Dispose();
                }
                _clients.Clear();
            }
        }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            var connectionId = Interlocked.Increment(ref _nextConnectionId);
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var header = new byte[16];
                while (!_stop.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(header, _stop.Token);
                    var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    if (length < 16 || length > MaxMessageSize)
                    {
                        throw new InvalidDataException($"bad message length {length}");
                    }
                    var body = new byte[length - 16];
                    await stream.ReadExactlyAsync(body, _stop.Token);
                    var reply = opCode switch
                    {
                        OpMsg => HandleMsg(body, requestId, connectionId),
                        OpQuery => HandleQuery(body, requestId, connectionId),
                        _ => throw new InvalidDataException($"unsupported opcode {opCode}"),
                    };
                    if (reply != null)
                    {
                        await stream.WriteAsync(reply, _stop.Token);
                    }
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or EndOfStreamException or SocketException)
            {
                // The peer went away or the server is stopping.
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[mongo-stand-in] connection {connectionId} closed: {e.Message}");
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Dispose();
            }
        }

        // OP_MSG: flagBits, then sections (kind 0 body, kind 1 document sequences), then an optional checksum.
        private byte[]? HandleMsg(byte[] body, int requestId, int connectionId)
        {
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
            // With checksumPresent (bit 0) set, the last four bytes are dropped unchecked, whereas
            // a MongoDB server verifies that CRC-32C checksum and rejects a mismatch. Flag bits
            // other than 0 and moreToCome (bit 1) are ignored here, though the OP_MSG rules make
            // an unknown bit among the low sixteen an error.
            var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            var pos = 4;
            BsonDocument? command = null;
            var sequences = new List<(string Name, BsonArray Docs)>();
            while (pos < end)
            {
                var kind = body[pos++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref pos);
                }
                else if (kind == 1)
                {
                    var sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                    pos += 4;
                    var name = ReadCString(body, ref pos);
                    var docs = new BsonArray();
                    while (pos < sectionEnd)
                    {
                        docs.Add(ReadDocument(body, ref pos));
                    }
                    sequences.Add((name, docs));
                }
                else
                {
                    throw new InvalidDataException($"unknown OP_MSG section kind {kind}");
                }
            }
            if (command == null)
            {
                throw new InvalidDataException("OP_MSG without a body section");
            }
            foreach (var (name, docs) in sequences)
            {
                command[name] = docs;
            }
            var result = _engine.Run(command, connectionId);
            if ((flags & 2) != 0)
            {
                return null; // moreToCome: the client wants no reply
            }
            var doc = result.ToBson();
            var reply = new byte[16 + 4 + 1 + doc.Length];
            WriteHeader(reply, requestId, OpMsg);
            reply[20] = 0;
            doc.CopyTo(reply, 21);
            return reply;
        }

        // OP_QUERY, used only for the first hello/isMaster on admin.$cmd; answered with OP_REPLY.
        private byte[] HandleQuery(byte[] body, int requestId, int connectionId)
        {
            var pos = 4;
            var collection = ReadCString(body, ref pos);
            pos += 8; // numberToSkip, numberToReturn
            var query = ReadDocument(body, ref pos);
            if (query.TryGetValue("$query", out var wrapped))
            {
                query = wrapped.AsBsonDocument;
            }
            BsonDocument result;
            if (!collection.EndsWith(".$cmd", StringComparison.Ordinal))
            {
                result = new BsonDocument { { "$err", "legacy OP_QUERY reads are not supported" }, { "code", 352 }, { "ok", 0.0 } };
            }
            else
            {
                if (!query.Contains("$db"))
                {
                    query["$db"] = collection[..collection.IndexOf('.')];
                }
                result = _engine.Run(query, connectionId);
            }
            var doc = result.ToBson();
            var reply = new byte[16 + 20 + doc.Length];
            WriteHeader(reply, requestId, OpReply);
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(16), 0);  // responseFlags
            BinaryPrimitives.WriteInt64LittleEndian(reply.AsSpan(20), 0);  // cursorID
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(28), 0);  // startingFrom
            BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1);  // numberReturned
            doc.CopyTo(reply, 36);
            return reply;
        }

        private void WriteHeader(byte[] message, int responseTo, int opCode)
        {
            BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _nextRequestId));
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
            BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
            BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(16), 0);
        }

        private static BsonDocument ReadDocument(byte[] buffer, ref int pos)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(pos));
            var doc = BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(pos, length).ToArray());
            pos += length;
            return doc;
        }

        private static string ReadCString(byte[] buffer, ref int pos)
        {
            var end = Array.IndexOf(buffer, (byte)0, pos);
            var s = Encoding.UTF8.GetString(buffer, pos, end - pos);
            pos = end + 1;
            return s;
        }
    }
}

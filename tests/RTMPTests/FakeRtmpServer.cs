/*
 * Each accepted connection gets its own background thread, which performs a plain RTMP handshake,
 * reassembles messages through ChunkReader, decodes command values as AMF0, queues them in
 * Received and answers type-20 commands through Answer. Received, ConnectUrls and Handshakes are
 * shared by every connection, so a client that reconnects keeps adding to the same queues and
 * count. Dispose stops the listener, which ends the accept loop with a SocketException; each
 * connection thread runs until its stream fails or ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RTMP;

namespace Tests.RTMPTests
{
    /// <summary>
    /// A minimal RTMP server for the publisher's protocol paths that nginx can't show: it records every message the client
    /// sends and answers connect, createStream, publish and deleteStream; Vanish drops each connection after the handshake,
    /// AdobeAuth asks for Adobe authentication before it accepts; SmallChunks keeps the default chunk size of 128, stamps its
    /// messages past 0xFFFFFF (extended timestamps), writes each in two pieces and pings the client after connect.
    /// </summary>
    sealed class FakeRtmpServer : IDisposable
    {
        public enum Mode { Accept, Vanish, AdobeAuth, SmallChunks }

        /// <summary>
        /// Public so the tests can recompute the authentication response the client should send.
        /// </summary>
        public const string User = "publisher", Password = "secret", Salt = "c2FsdA", Challenge = "Y2hhbGxlbmdl", Opaque = "b3BhcXVl";

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Mode mode;
        /// <summary>
        /// Audio and user-control messages are recorded with their raw payload; commands are
        /// recorded with their AMF0 values under the first value as name.
        /// </summary>
        public readonly BlockingCollection<(string Name, List<object> Values)> Received = new BlockingCollection<(string, List<object>)>();
        public readonly BlockingCollection<string> ConnectUrls = new BlockingCollection<string>();
        /// <summary>
        /// Incremented with Interlocked because each connection runs on its own thread; counts
        /// completed handshakes, not messages.
        /// </summary>
        public int Handshakes;

        public FakeRtmpServer(Mode mode)
        {
            this.mode = mode;
            // Started in the constructor, so Port is valid as soon as the server exists.
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    // C0 and C1 are one version byte and 1536 bytes; the reply is S0 (version 3),
                    // S1 left as zeros and S2 echoing C1 at offset 1537, after which C2 is read
                    // and ignored.
                    byte[] c0c1 = Read(stream, 1537);
                    var s0s1s2 = new byte[1 + 1536 * 2];
                    s0s1s2[0] = 3;
                    Buffer.BlockCopy(c0c1, 1, s0s1s2, 1537, 1536);
                    stream.Write(s0s1s2);
                    Read(stream, 1536);
                    Interlocked.Increment(ref Handshakes);
                    if (mode == Mode.Vanish)
                        return;

                    var reader = new ChunkReader(stream);
                    while (true)
                    {
                        var (type, payload) = reader.ReadMessage();
                        var values = new List<object>();
                        // Audio (8), set-chunk-size (1) and user-control (4) messages are not
                        // AMF0, so their payloads are not parsed; each DeserializeProperty call
                        // moves offset past one value.
                        for (int offset = 0; offset < payload.Length && type != 8 && type != 1 && type != 4;)
                            values.Add(AMF0Converter.DeserializeProperty(payload, ref offset));
                        // A command's name is its first AMF0 value; set-chunk-size is recorded
                        // with an empty value list.
                        string name = type == 8 ? "audio" : type == 1 ? "setChunkSize" : type == 4 ? "userControl" : values[0] as string;
                        Received.Add((name, type == 8 || type == 4 ? new List<object> { payload } : values));
                        // For a type-20 command, values[1] is the transaction ID, an AMF0 number
                        // and so a double, which the reply reuses.
                        if (type == 20)
                            Answer(stream, name, (int)(double)values[1], values);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException)
            {
            }
        }

        private void Answer(Stream stream, string command, int transaction, List<object> values)
        {
            switch (command)
            {
                case "connect":
                    // values[2] is the connect command's object; its tcUrl is kept so the tests
                    // can see each attempt's URL with any auth query.
                    string url = (string)((MessageObject)values[2]).KeyValues["tcUrl"];
                    ConnectUrls.Add(url);
                    if (mode != Mode.SmallChunks)
                        Send(stream, 2, 1, new byte[] { 0, 0, 0x10, 0 });
                    // Three connect attempts: without authmod the client is told to use Adobe
                    // auth, with authmod but no response it gets the salt, challenge and opaque,
                    // and with a response it is accepted. The response itself is not checked here;
                    // the test recomputes it.
                    if (mode == Mode.AdobeAuth && !url.Contains("authmod=adobe"))
                        Reply(stream, new _error { TransactionID = transaction, Information = Status("error", "NetConnection.Connect.Rejected", "[ AccessManager.Reject ] : [ code=403 need auth; authmod=adobe ] : ") });
                    else if (mode == Mode.AdobeAuth && !url.Contains("response="))
                        Reply(stream, new _error { TransactionID = transaction, Information = Status("error", "NetConnection.Connect.Rejected",
                            $"[ AccessManager.Reject ] : [ authmod=adobe ] : ?reason=needauth&user={User}&salt={Salt}&challenge={Challenge}&opaque={Opaque}") });
                    else
                        Reply(stream, new _result { TransactionID = transaction, Properties = new ResultProperties { fmsVer = "FMS/3,0,1,123", capabilities = 31 },
                            Information = Status("status", "NetConnection.Connect.Success", "Connection succeeded.") });
                    if (mode == Mode.SmallChunks)
                        Send(stream, 2, 4, new byte[] { 0, 6, 0x12, 0x34, 0x56, 0x78 }); // ping request
                    break;
                case "createStream":
                    // The new stream is ID 1, which is why the publish and deleteStream replies go
                    // out on message stream 1.
                    Reply(stream, new _result { TransactionID = transaction, Information = 1.0 });
                    break;
                case "publish":
                    Reply(stream, new onStatus { Information = Status("status", "NetStream.Publish.Start", "Start publishing") }, 1);
                    break;
                case "deleteStream":
                    Reply(stream, new onStatus { Information = Status("status", "NetStream.Unpublish.Success", "Stop publishing") }, 1);
                    break;
            }
        }

        private static ResultInformation Status(string level, string code, string description)
        {
            return new ResultInformation { level = level, code = code, description = description };
        }

        private void Reply(Stream stream, Command command, uint messageStream = 0)
        {
            // Commands go out on chunk stream 3 as message type 20.
            Send(stream, 3, 20, command.Serialize(), messageStream);
        }

        private void Send(Stream stream, uint chunkStream, int type, byte[] payload, uint messageStream = 0)
        {
            var chunk = new RTMPChunk { ChunkStream = chunkStream, MessageTypeId = type, MessageStreamId = messageStream, Payload = payload };
            if (mode != Mode.SmallChunks)
            {
                lock (stream)
                    stream.Write(chunk.GetBytes(4096));
                return;
            }
            // 0x1000000 is one past the largest 24-bit value, so the header carries 0xFFFFFF and a
            // 4-byte extended timestamp; chunks stay at 128 because no other size was announced.
            chunk.TimeStamp = 0x1000000;
            byte[] bytes = chunk.GetBytes(128);
            lock (stream)
            {
                // Six bytes are the one-byte basic header and 5 of the 11 message-header bytes;
                // the 50 ms pause makes the client read a header that arrives in two pieces.
                stream.Write(bytes, 0, 6); // a header cut short, the rest in another receive
                stream.Flush();
                Thread.Sleep(50);
                stream.Write(bytes, 6, bytes.Length - 6);
            }
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            // ReadExactly throws EndOfStreamException if the client closes early, which Serve
            // treats as the end of the connection.
            stream.ReadExactly(buffer);
            return buffer;
        }

        /// <summary>
        /// Reassembles the client's messages from its chunks, following the chunk size it announces
        /// </summary>
        private class ChunkReader
        {
            private readonly Stream stream;
            /// <summary>
            /// State kept per chunk stream ID for later chunks whose headers leave fields out:
            /// message length, type, whether timestamps are extended, and the body being assembled,
            /// which is null between messages.
            /// </summary>
            private readonly Dictionary<int, (int Length, int Type, bool Extended, MemoryStream Body)> streams = new Dictionary<int, (int, int, bool, MemoryStream)>();
            private int chunkSize = 128;

            public ChunkReader(Stream stream)
            {
                this.stream = stream;
            }

            public (int Type, byte[] Payload) ReadMessage()
            {
                while (true)
                {
                    byte basic = Read(stream, 1)[0];
                    // The top two bits pick the header size, 11, 7, 3 or 0 bytes for formats 0 to
                    // 3; the low six bits are the chunk stream ID.
                    int format = basic >> 6, id = basic & 0x3F;
                    byte[] header = Read(stream, new[] { 11, 7, 3, 0 }[format]);
                    // An ID not seen before starts from the default state: length 0, type 0, no
                    // body.
                    streams.TryGetValue(id, out var state);
                    // Format 3 keeps the earlier Extended flag, so continuation chunks of an
                    // extended message also skip their 4 extended bytes.
                    if (format < 3)
                        state.Extended = header[0] == 0xFF && header[1] == 0xFF && header[2] == 0xFF;
                    if (format < 2)
                        (state.Length, state.Type) = (header[3] << 16 | header[4] << 8 | header[5], header[6]);
                    if (state.Extended)
                        Read(stream, 4);
                    state.Body ??= new MemoryStream();
                    // Reads one chunk or whatever remains of the message; a 300-byte message at a
                    // chunk size of 128 arrives as 128, 128 and 44 bytes.
                    state.Body.Write(Read(stream, Math.Min(chunkSize, state.Length - (int)state.Body.Length)));
                    streams[id] = state;
                    if (state.Body.Length < state.Length)
                        continue;

                    byte[] payload = state.Body.ToArray();
                    // The body is reset but length and type are kept, because the next message's
                    // format 2 or 3 header reuses them.
                    streams[id] = (state.Length, state.Type, state.Extended, null);
                    if (state.Type == 1)
                        chunkSize = payload[0] << 24 | payload[1] << 16 | payload[2] << 8 | payload[3];
                    return (state.Type, payload);
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}

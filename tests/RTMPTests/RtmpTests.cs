/*
 * Tests the RTMP publisher at several levels: end to end against a local nginx that records
 * published streams as FLV files, against FakeRtmpServer for metadata, chunking, pings, reconnects
 * and Adobe authentication, and directly on the AMF0 converter, chunk headers, encoder reads and
 * FLV audio control bytes. Packager wires a 440 Hz 16-bit stereo tone at 44.1 kHz into an
 * RTMPPackager that feeds a single socket, and WaitFor polls the socket's state. Next picks the
 * next message with a given name that the fake server recorded, and FlvAudioTags pulls the audio
 * tag bodies out of a recording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CalsaNiaPrototypes;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RTMP;
using Xunit;

namespace Tests.RTMPTests
{
    public class RtmpTests
    {
        /// <summary>Where the test nginx (tests/servers/nginx.conf) records what is published</summary>
        private const string RecordPath = "/tmp/calsania-nginx/rtmp";

        private static IWaveProvider Live()
        {
            return new SignalGenerator(44100, 2) { Frequency = 440, Gain = 0.5 }.ToWaveProvider16();
        }

        private static RTMPPackager Packager(CodecProfile profile, RTMPSocket socket)
        {
            var packager = new RTMPPackager("test") { InternallyTriggered = true, Profile = profile, Bitrate = 128000 };
            packager.Init(Live());
            packager.AddOutput(socket);
            return packager;
        }

        private static void WaitFor(RTMPSocket socket, RTMPSocket.ClientState state, int seconds = 10)
        {
            // Polls every 50 ms, seconds × 20 times, and then asserts, so a failure shows the
            // state actually reached.
            for (int i = 0; i < seconds * 20 && socket.State != state; i++)
                Thread.Sleep(50);
            Assert.Equal(state, socket.State);
        }

        [Theory]
        [InlineData(CodecProfile.AACLC, 0xAF)]
        [InlineData(CodecProfile.MP3, 0x2F)]
        public void PublishesToTheServerWhichRecordsTheAudio(CodecProfile profile, int controlByte)
        {
            // A unique stream name, so each run reads back only its own recording.
            string stream = "test-" + Guid.NewGuid().ToString("N");
            var socket = new RTMPSocket { Id = 1, Name = "nginx", Host = "127.0.0.1", Port = 1935, PublishPath = "live", StreamName = stream };
            var packager = Packager(profile, socket);
            packager.Play();
            WaitFor(socket, RTMPSocket.ClientState.STATE_PUBLISHING);
            // About 1.5 s of publishing, enough for the more than 30 audio tags checked below.
            Thread.Sleep(1500);
            packager.Stop();
            WaitFor(socket, RTMPSocket.ClientState.STATE_STOPPED);
            Thread.Sleep(200);

            // nginx writes the recording as the stream name plus .flv under RecordPath.
            var audio = FlvAudioTags(File.ReadAllBytes(Path.Combine(RecordPath, stream + ".flv")));
            Assert.True(audio.Count > 30, $"{audio.Count} audio tags");
            // In an FLV audio tag's first byte the high nibble is the sound format (10 for AAC, 2
            // for MP3) and the low nibble holds rate, sample size and channel bits; F means 44
            // kHz, 16 bits, stereo.
            Assert.All(audio, tag => Assert.Equal(controlByte, tag[0]));
            if (profile == CodecProfile.AACLC)
            {
                // Byte 1 set to 0 marks the AAC sequence header; 0x12 0x10 splits into object type
                // 2, frequency index 4 and channel setting 2.
                Assert.Equal(new byte[] { 0xAF, 0x00, 0x12, 0x10 }, audio[0].Take(4)); // sequence header: LC, 44.1 kHz, stereo
                // At least one raw AAC frame (packet type 1) with real content must follow.
                Assert.Contains(audio, tag => tag[1] == 1 && tag.Length > 100);
            }
        }

        [Theory]
        [InlineData(CodecProfile.AACLC, 4096)]
        [InlineData(CodecProfile.MP3, 4608)]
        public void EachCallReadsItsShareOfTheSource(CodecProfile profile, int frameBytes)
        {
            var source = new CountingProvider(Live());
            var packager = new RTMPPackager("test") { Profile = profile, Bitrate = 128000 };
            packager.Init(source);
            for (int i = 0; i < 40; i++)
                packager.EncodeBytes(8820); // 50 ms of 44.1 kHz stereo
            // 40 × 8820 = 352,800 bytes, allowing one frame more or less read ahead or held back.
            Assert.InRange(source.BytesRead, 40 * 8820 - frameBytes, 40 * 8820 + frameBytes);
        }

        private class CountingProvider : IWaveProvider
        {
            private readonly IWaveProvider source;
            /// <summary>
            /// Counts every byte the packager pulled from the wrapped source.
            /// </summary>
            public long BytesRead;
            public CountingProvider(IWaveProvider source) { this.source = source; }
            public WaveFormat WaveFormat => source.WaveFormat;
            public int Read(byte[] buffer, int offset, int count)
            {
                int read = source.Read(buffer, offset, count);
                BytesRead += read;
                return read;
            }
        }

        [Fact]
        public void MetadataUpdatesAreSentAndKept()
        {
            using (var server = new FakeRtmpServer(FakeRtmpServer.Mode.Accept))
            {
                var socket = new RTMPSocket { Id = 1, Host = "127.0.0.1", Port = server.Port, PublishPath = "live", StreamName = "meta" };
                var packager = Packager(CodecProfile.AACLC, socket);
                packager.Play();
                WaitFor(socket, RTMPSocket.ClientState.STATE_PUBLISHING);

                // The first metadata arrives as @setDataFrame with onMetaData and the stream's
                // values, while later updates come as plain onMetaData.
                var first = Next(server, "@setDataFrame");
                var codec = (MessageObject)first[2];
                Assert.Equal("onMetaData", first[1]);
                // audiocodecid 10 is AAC in FLV metadata, and numbers come back as doubles because
                // AMF0 stores every number as a double.
                Assert.Equal((10.0, 44100.0, true, "CalsaNia"), (codec.KeyValues["audiocodecid"], codec.KeyValues["audiosamplerate"], codec.KeyValues["stereo"], codec.KeyValues["Encoder"]));

                packager.SetMetadata("title", "First");
                Assert.Equal("First", ((MessageObject)Next(server, "onMetaData")[1]).KeyValues["title"]);
                string longTitle = new string('t', 6000); // more than the server's chunk size of 4096: chunked at our own 10240
                packager.SetMetadata("title", longTitle);
                Assert.Equal(longTitle, ((MessageObject)Next(server, "onMetaData")[1]).KeyValues["title"]);
                packager.MarkSegmentsForPeriod(300);
                packager.MarkSegmentsForPeriod(50); // replaces the pending mark
                packager.SetMetadata(new Dictionary<string, string> { { "title", "Second" }, { "artist", "Band" } });
                var update = ((MessageObject)Next(server, "onMetaData")[1]).KeyValues;
                Assert.Equal(("Second", "Band"), (update["title"], update["artist"]));
                Assert.Equal("Second", packager.GetMetadata("title"));
                // The history keeps each key change in order, and the update with two keys adds
                // one entry per key.
                Assert.Equal(new[] { "title=First", "title=" + longTitle, "title=Second", "artist=Band" }, packager.MetadataHistory.AsEnumerable().Select(h => $"{h.Item2}={h.Item3}"));

                packager.Stop();
                // Stop sends FCUnpublish and then deleteStream; Next skips any audio or other
                // messages in between.
                Next(server, "FCUnpublish");
                Next(server, "deleteStream");
                WaitFor(socket, RTMPSocket.ClientState.STATE_STOPPED, 2);
                Thread.Sleep(400);
                // Reads the private txThread field by reflection, so renaming it breaks this test.
                var txThread = (Thread)typeof(RTMPSocket).GetField("txThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(socket);
                Assert.False(txThread.IsAlive, "the transmit thread ends once the socket stops");
            }
        }

        [Fact]
        public void ReadsMessagesSplitIntoChunksAndReceivesAndAnswersPings()
        {
            using (var server = new FakeRtmpServer(FakeRtmpServer.Mode.SmallChunks))
            {
                var socket = new RTMPSocket { Id = 1, Host = "127.0.0.1", Port = server.Port, PublishPath = "live", StreamName = "small" };
                socket.Connect();
                WaitFor(socket, RTMPSocket.ClientState.STATE_PUBLISHING);
                // The server sent a ping request (user-control event 6) with a 4-byte value, and
                // the client must answer with event 7 carrying the same value, even though every
                // server message came in 128-byte chunks with split headers.
                Assert.Equal(new byte[] { 0, 7, 0x12, 0x34, 0x56, 0x78 }, (byte[])Next(server, "userControl")[0]);
                socket.Disconnect();
            }
        }

        [Fact]
        public void RefusedOrVanishingServerLeadsToReconnect()
        {
            // Nothing is expected to listen on loopback port 1, so Connect returns with the socket
            // stopped.
            var refused = new RTMPSocket { Host = "127.0.0.1", Port = 1, PublishPath = "live", StreamName = "x" };
            refused.Connect();
            Assert.Equal(RTMPSocket.ClientState.STATE_STOPPED, refused.State);
            refused.Disconnect();

            using (var server = new FakeRtmpServer(FakeRtmpServer.Mode.Vanish))
            {
                var socket = new RTMPSocket { Host = "127.0.0.1", Port = server.Port, PublishPath = "live", StreamName = "x" };
                socket.Connect();
                // Vanish drops each connection right after the handshake, so a second handshake
                // shows the socket reconnected by itself; the wait is up to 15 s.
                for (int i = 0; i < 300 && server.Handshakes < 2; i++)
                    Thread.Sleep(50);
                Assert.Equal(2, server.Handshakes);
                socket.Disconnect();
            }
        }

        [Fact]
        public void AdobeAuthenticationReconnectsWithTheChallengeResponse()
        {
            using (var server = new FakeRtmpServer(FakeRtmpServer.Mode.AdobeAuth))
            {
                var socket = new RTMPSocket { Host = "127.0.0.1", Port = server.Port, PublishPath = "live", StreamName = "x",
                    Username = FakeRtmpServer.User, Password = FakeRtmpServer.Password };
                socket.Connect();
                WaitFor(socket, RTMPSocket.ClientState.STATE_PUBLISHING);

                // ConnectUrls holds the three connect attempts in order.
                var urls = server.ConnectUrls.ToArray();
                Assert.Equal($"rtmp://127.0.0.1:{server.Port}/live", urls[0]);
                Assert.Equal($"rtmp://127.0.0.1:{server.Port}/live?authmod=adobe&user={FakeRtmpServer.User}", urls[1]);
                var query = urls[2].Split('?')[1].Split('&').Select(f => f.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
                Assert.Equal(FakeRtmpServer.User, query["user"]);
                Assert.Equal(FakeRtmpServer.Opaque, query["opaque"]);
                // The Adobe response is base64(MD5(user + salt + password)), then base64(MD5(that
                // hash + opaque + challenge)), using the challenge the client put in its URL.
                string hash = Convert.ToBase64String(MD5.HashData(Encoding.ASCII.GetBytes(FakeRtmpServer.User + FakeRtmpServer.Salt + FakeRtmpServer.Password)));
                string response = Convert.ToBase64String(MD5.HashData(Encoding.ASCII.GetBytes(hash + FakeRtmpServer.Opaque + query["challenge"])));
                Assert.Equal(response, query["response"]);
                socket.Disconnect();
            }
        }

        [Fact]
        public void Amf0ValuesRoundTrip()
        {
            var bytes = new List<byte>();
            bytes.AddRange(AMF0Converter.GetBytes("onStatus"));
            bytes.AddRange(AMF0Converter.GetBytes(-12.5));
            bytes.AddRange(AMF0Converter.SerializeProperty(null, true));
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.Serialize(new ResultInformation { level = "status", code = "NetStream.Publish.Start" }));
            bytes.AddRange(AMF0Converter.SerializeProperty(null, new Dictionary<string, object> { { "stereo", false }, { "rate", 48000 }, { "none", null } }));
            // A raw AMF0 strict array: marker 0x0A, a 32-bit count of 2, then an undefined marker
            // 0x06 and the string "a" that follows; it reads back as null and "a".
            bytes.AddRange(new byte[] { 0x0A, 0, 0, 0, 2, 0x06 });
            bytes.AddRange(AMF0Converter.GetBytes("a"));
            byte[] data = bytes.ToArray();

            int offset = 0;
            var values = new List<object>();
            while (offset < data.Length)
                values.Add(AMF0Converter.DeserializeProperty(data, ref offset));

            // A boolean and an AMF0 null come back as true and null.
            Assert.Equal(new object[] { "onStatus", -12.5, true, null }, values.Take(4));
            var information = ((MessageObject)values[4]).Convert<ResultInformation>();
            Assert.Equal(("status", "NetStream.Publish.Start", null), (information.level, information.code, information.description));
            // The integer 48000 comes back as 48000.0 because AMF0 numbers are doubles.
            Assert.Equal(new Dictionary<string, object> { { "stereo", false }, { "rate", 48000.0 }, { "none", null } }, ((MessageObject)values[5]).KeyValues);
            Assert.Equal(new object[] { null, "a" }, values[6]);
            Assert.Equal(0x08, AMF0Converter.SerializeProperty(null, new Dictionary<string, object>())[0]); // ECMA array

            offset = 0;
            var status = new ResultInformation { level = "status", code = "NetStream.Publish.Start" };
            // onFCPublish and onFCUnpublish must survive a serialize and deserialize round trip
            // with their information object.
            Assert.Equal(status.code, ((onFCPublish)Command.Deserialize(new onFCPublish { Information = status }.Serialize(), ref offset)).InformationObj.code);
            offset = 0;
            Assert.Equal(status.code, ((onFCUnpublish)Command.Deserialize(new onFCUnpublish { Information = status }.Serialize(), ref offset)).InformationObj.code);
        }

        [Fact]
        public void ChunkHeadersOfEachFormatAndChunking()
        {
            var payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // 300 bytes at a chunk size of 128 give a 12-byte type-0 header (1 basic byte and 11)
            // and two one-byte 0xC3 continuation headers (format 3, chunk stream 3) before payload
            // bytes 128 and 256, 314 bytes in all.
            byte[] bytes = new RTMPChunk { ChunkStream = 3, MessageTypeId = 20, MessageStreamId = 1, TimeStamp = 1000, Payload = payload }.GetBytes(128);
            Assert.Equal(12 + 300 + 2, bytes.Length);
            Assert.Equal(new byte[] { 0xC3, 128 }, bytes.Skip(12 + 128).Take(2));
            Assert.Equal(new byte[] { 0xC3, 0 }, bytes.Skip(12 + 128 + 1 + 128).Take(2));

            int offset = 0;
            var first = RTMPChunk.FromBytes(bytes, ref offset, bytes.Length);
            Assert.Equal((12, RTMPChunkType0.TYPE_0_FULL, 3u, 20, 1u, 1000u, 300u),
                (offset, first.MessageHeader.Format, first.ChunkStream, first.MessageTypeId, first.MessageStreamId, first.TimeStamp, first.MessageLength));

            var rx = new RTMPChunkStream(first);
            // Headers only: 0x43 is format 1 on chunk stream 3 with a timestamp delta of 20,
            // length 5 and type 8; 0x83 is format 2 with a delta of 30; 0xC3 is format 3 and
            // repeats that delta. So the timestamps run 1000 + 20 = 1020, then 1050 and 1080, and
            // the stream ID of 1 carries over from the first chunk.
            byte[] following = { 0x43, 0, 0, 20, 0, 0, 5, 8, 0x83, 0, 0, 30, 0xC3 };
            offset = 0;
            var results = new List<RTMPChunk>();
            for (int i = 0; i < 3; i++)
            {
                var chunk = RTMPChunk.FromBytes(following, ref offset, following.Length);
                rx.ProcessRx(chunk);
                results.Add(chunk);
            }
            Assert.Equal(following.Length, offset);
            Assert.Equal(new[] { "1020 5 8 1", "1050 5 8 1", "1080 5 8 1" }, results.Select(c => $"{c.TimeStamp} {c.MessageLength} {c.MessageTypeId} {c.MessageStreamId}"));

            byte[] extended = new RTMPChunk { ChunkStream = 100, MessageTypeId = 8, TimeStamp = 0x1234567, Payload = new byte[3] }.GetBytes(128);
            // Chunk stream 100 needs a two-byte basic header, 0 and then 100 − 64 = 36, and the
            // timestamp field holds 0xFFFFFF to mark the extended timestamp.
            Assert.Equal(new byte[] { 0, 36, 0xFF, 0xFF, 0xFF }, extended.Take(5));
            offset = 0;
            var read = RTMPChunk.FromBytes(extended, ref offset, extended.Length);
            // The offset is 2 + 11 + 4 = 17: basic header, type-0 message header and extended
            // timestamp.
            Assert.Equal((100u, 0x1234567u, 2 + 11 + 4), (read.ChunkStream, read.TimeStamp, offset));
        }

        [Theory]
        [InlineData(CodecProfile.AACLC, 44100, 2, 0xAF)]
        [InlineData(CodecProfile.AACHEv1, 48000, 1, 0xAE)]
        [InlineData(CodecProfile.MP3, 44100, 2, 0x2F)]
        [InlineData(CodecProfile.MP3, 22050, 1, 0x2E)]
        public void AudioControlByteNamesCodecSizeAndChannels(CodecProfile profile, int rate, int channels, int expected)
        {
            // The cases differ only in the high nibble (10 for AAC, 2 for MP3) and in the lowest
            // bit, which is set for stereo.
            Assert.Equal(expected, RTMPSocket.AudioControlByte(new WaveFormat(rate, 16, channels), profile));
        }

        private static List<object> Next(FakeRtmpServer server, string name)
        {
            // Waits up to 5 s for each message and discards messages with other names.
            while (server.Received.TryTake(out var message, 5000))
            {
                if (message.Name == name)
                    return message.Values;
            }
            throw new TimeoutException("no " + name);
        }

        private static List<byte[]> FlvAudioTags(byte[] flv)
        {
            var tags = new List<byte[]>();
            // An FLV file starts with a 9-byte header and a 4-byte previous-tag size, 13 bytes in
            // all; each tag then has an 11-byte header with its type (8 for audio) and a 24-bit
            // data size, then the data and a 4-byte trailer.
            for (int offset = 13; offset + 11 <= flv.Length;)
            {
                int size = flv[offset + 1] << 16 | flv[offset + 2] << 8 | flv[offset + 3];
                if (flv[offset] == 8)
                    tags.Add(flv.Skip(offset + 11).Take(size).ToArray());
                offset += 11 + size + 4;
            }
            return tags;
        }
    }
}

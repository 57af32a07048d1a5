/*
 * Tests the AES67 bridge over loopback, both end to end and piece by piece: the hosted service
 * relaying RTP from a destination port to a source port, the RTP sender's headers and byte order,
 * the receiver's jitter buffer, the PTP-following clock and the mDNS advertiser. Rtp builds bare
 * 12-byte RTP headers by hand so tests can feed packets straight in, and PassThrough counts how
 * many distinct payloads make it through the relay. The tests use fixed ports and real-time
 * pacing, so they share a collection with parallel runs turned off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Makaretu.Dns;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NAudio.Wave;
using PelreMex;
using PelreMex.Timers;
using PtpMaster;
using RTP;
using Xunit;

namespace Tests.PelreMexTests
{
    /// <summary>
    /// The pass-through test paces real-time RTP: it runs alone, not beside the other test classes
    /// </summary>
    [CollectionDefinition("PelreMex", DisableParallelization = true)]
    public class PelreMexCollection
    {
    }

    [Collection("PelreMex")]
    public class PelreMexTests
    {
        /// <summary>
        /// Byte 0 is 0x80 (RTP version 2, no padding, extension or CSRCs), byte 1 is payload type
        /// 97 with no marker, and sequence and timestamp are big-endian; the SSRC in bytes 8 to 11
        /// stays zero. Example: sequence 0x0102 gives bytes 2 and 3 as 01 02.
        /// </summary>
        private static byte[] Rtp(ushort sequence, uint timestamp, byte[] payload)
        {
            var packet = new byte[12 + payload.Length];
            packet[0] = 0x80;
            packet[1] = 97;
            (packet[2], packet[3]) = ((byte)(sequence >> 8), (byte)sequence);
            // Most significant byte first: i = 0 shifts by 24 into byte 4, i = 3 shifts by 0 into
            // byte 7.
            for (int i = 0; i < 4; i++)
                packet[4 + i] = (byte)(timestamp >> (24 - 8 * i));
            payload.CopyTo(packet, 12);
            return packet;
        }

        /// <summary>
        /// Sends 300 packets of 1 ms of distinct L24 stereo samples and returns how many of them came out of the source
        /// </summary>
        private static int PassThrough(int destinationPort, UdpClient output)
        {
            // Payloads are compared as hex strings in sets, so arrival order does not matter and a
            // payload that arrives twice counts once.
            var sent = new HashSet<string>();
            var received = new HashSet<string>();
            using (var input = new UdpClient())
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                for (int packet = 0; packet < 300; packet++)
                {
                    while (clock.Elapsed.TotalMilliseconds < packet)
                        Thread.Yield(); // a sender paced like a real one: a packet each ms
                    // 288 bytes are 48 frames of two 3-byte L24 samples, 1 ms at 48 kHz, which
                    // matches the timestamp step of 48 per packet.
                    var payload = new byte[288];
                    Random.Shared.NextBytes(payload);
                    sent.Add(Convert.ToHexString(payload));
                    input.Send(Rtp((ushort)packet, (uint)(packet * 48), payload), new IPEndPoint(IPAddress.Loopback, destinationPort));
                    // Output is drained between sends so its receive buffer does not fill during
                    // the 300 ms run; [12..] strips the RTP header, so only payloads are compared
                    // and the relay may rewrite headers freely.
                    while (output.Available > 0)
                    {
                        IPEndPoint from = null;
                        received.Add(Convert.ToHexString(output.Receive(ref from)[12..]));
                    }
                }
            }
            // Gives the relay 100 ms to send what its buffer still holds before the last drain.
            Thread.Sleep(100);
            while (output.Available > 0)
            {
                IPEndPoint from = null;
                received.Add(Convert.ToHexString(output.Receive(ref from)[12..]));
            }
            // Only sent payloads that reappear unchanged are counted, so anything the relay drops,
            // alters or makes up, such as silence, does not raise the count.
            return sent.Count(received.Contains);
        }

        /// <summary>
        /// Binding succeeds only when no other socket holds the port, which is how the test checks
        /// that stopping the host closed its sockets.
        /// </summary>
        private static bool CanBind(int port)
        {
            try
            {
                new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void ServicePassesAudioFromDestinationToSource()
        {
            // The test binds 16008, the port set as the source's destination, so it receives what
            // the service sends out; the service listens for input on 16006, and the destination's
            // buffer is set to 20.
            using (var output = new UdpClient(new IPEndPoint(IPAddress.Loopback, 16008)))
            using (IHost host = PelreMex.Program.CreateHost(new[] { "--Destinations:0:DestinationPort=16006", "--Sources:0:DestinationPort=16008", "--Destinations:0:BufferSize=20" }))
            {
                host.StartAsync().Wait();
                // Accepts up to 15 of the 300 packets lost.
                Assert.InRange(PassThrough(16006, output), 285, 300);

                // The port is changed on the live repository object, and the second run then
                // expects the audio sent to 16010 to come through.
                host.Services.GetRequiredService<DestinationRepository>().Destinations[0].DestinationPort = 16010;
                Assert.InRange(PassThrough(16010, output), 285, 300);
                var service = host.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "AES67Service");
                // The receivers are read by reflection from the private field rtpReceives, so
                // renaming that field breaks this test.
                var receives = (RTP.RTPReceive[])service.GetType().GetField("rtpReceives", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(service);
                Assert.Equal(20, receives[0].BufferLengthMs); // the new receiver keeps the destination's buffer size

                host.StopAsync().Wait();
                // After StopAsync both the new destination port and the source port 5004 must be
                // free to bind again.
                Assert.True(CanBind(16010), "destination socket closed");
                Assert.True(CanBind(5004), "source socket closed");
            }
        }

        [Theory]
        [InlineData(16)]
        [InlineData(24)]
        public void RtpPacketsCarryHeaderFieldsAndNetworkOrderSamples(int bits)
        {
            // 48 kHz stereo at 16 or 24 bits, so one frame is 4 or 6 bytes.
            var format = new WaveFormat(48000, bits, 2);
            using (var unicast = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var group = new IPEndPoint(IPAddress.Parse("239.69.0.1"), 16020);
                // The sender sends both to a unicast socket the test reads directly and to a
                // multicast group the receiver joins; port 0 lets the operating system choose.
                var send = new RTPSend(new IPEndPoint(IPAddress.Loopback, 0), new[] { (IPEndPoint)unicast.Client.LocalEndPoint, group }) { WaveFormat = format };
                var receive = new RTPReceive(new[] { group }) { WaveFormat = format, BufferLengthMs = 2, PacketDurationMs = 1 };
                send.StartSending(false);
                receive.StartReceiving(false);
                // 48 frames are 1 ms: 192 bytes at 16 bits, 288 at 24; the counting bytes 0, 1, 2
                // and so on make any byte swap visible.
                var pcm = Enumerable.Range(0, 48 * format.BlockAlign).Select(i => (byte)i).ToArray();
                send.SendData(pcm);
                send.SendData(pcm);

                IPEndPoint from = null;
                byte[] first = unicast.Receive(ref from), second = unicast.Receive(ref from);
                // Payload type 96, with the marker bit masked off.
                Assert.Equal((0x80, 96), (first[0], first[1] & 0x7F));
                // Between two packets the sequence goes up by 1 (the ushort cast keeps this right
                // when it wraps past 65535), the timestamp by 48 samples, and the SSRC stays the
                // same.
                Assert.Equal(1, (ushort)((second[2] << 8 | second[3]) - (first[2] << 8 | first[3])));
                Assert.Equal(48u, (uint)(second[4] << 24 | second[5] << 16 | second[6] << 8 | second[7]) - (uint)(first[4] << 24 | first[5] << 16 | first[6] << 8 | first[7]));
                Assert.Equal(first[8..12], second[8..12]);
                int size = bits / 8;
                // Each sample must be byte-reversed, since RTP carries big-endian samples and the
                // PCM is little-endian; at 16 bits, for example, bytes 00 01 go out as 01 00.
                Assert.Equal(pcm.Chunk(size).SelectMany(s => s.Reverse()), first[12..]);

                byte[] played = new byte[0];
                // Polls about every millisecond, up to 500 times, until ProcessBuffer returns
                // something other than silence; matching pcm then shows the receiver turns the
                // samples back into the original byte order.
                for (int i = 0; i < 500 && played.All(b => b == 0); i++)
                {
                    Thread.Sleep(1);
                    played = receive.ProcessBuffer();
                }
                Assert.Equal(pcm, played);
                send.StopSending();
                receive.StopReceiving();
            }
        }

        [Fact]
        public void JitterBufferOrdersPacketsAndGivesSilenceForLoss()
        {
            // Mono 16-bit at 48 kHz, so 1 ms is 48 samples or 96 bytes, the size of each
            // ProcessBuffer result.
            var receive = new RTPReceive(new IPEndPoint[0]) { WaveFormat = new WaveFormat(48000, 16, 1), BufferLengthMs = 2, PacketDurationMs = 1 };
            // With nothing buffered, a read still returns a full packet of zeros.
            Assert.Equal(new byte[96], receive.ProcessBuffer());
            byte[] Payload(byte value) => Enumerable.Repeat(value, 96).ToArray();
            // Timestamps count samples at 48 per ms, so 1000, 1048 and 1144 are packets 0, 1 and
            // 3; 1096 is missing, and 1048 arrives before 1000. Every sequence number is 0, so
            // only the timestamps can order them.
            foreach (var (timestamp, value) in new[] { (1048u, (byte)2), (1000u, (byte)1), (1144u, (byte)4) })
            {
                byte[] packet = Rtp(0, timestamp, Payload(value));
                receive.Add(packet, packet.Length);
            }

            // The expected bytes are silence first, then the packets in timestamp order, silence
            // where 1096 is missing, packet 4, and silence once the buffer is empty.
            var played = Enumerable.Range(0, 6).Select(_ => receive.ProcessBuffer()[0]).ToArray();
            Assert.Equal(new byte[] { 0, 1, 2, 0, 4, 0 }, played);
        }

        [Fact]
        public void ClockFollowsThePtpMasterAndDropsItWhenSilent()
        {
            var timer = new TicTimer();
            // The clock listens on loopback for PTP domain 5, the same domain the test master
            // uses; the master's one-hour offset puts its time far from system time, so following
            // it cannot happen by chance.
            var clock = new PelreMex.LivewireClock(timer, new AES67Config { SystemAddress = IPAddress.Loopback, PTPDomain = 5 });
            INetworkClock network = clock;
            clock.Start(timer);
            using (var master = new Master(IPAddress.Loopback) { Offset = TimeSpan.FromHours(1), Domain = 5 })
            {
                // No master is reported before any announce.
                Assert.Null(network.MasterClock());
                master.Announce();
                Thread.Sleep(50); // the announce comes on the general port, the Sync on the event port
                master.Sync(true);
                Thread.Sleep(200);
                // The master is named by its clock identity in BitConverter's dash-separated hex
                // form.
                Assert.Equal(BitConverter.ToString(master.ClockIdentity), network.MasterClock());
                Assert.InRange((long)(network.GetTimeStamp() - master.Now), -20_000_000, 20_000_000);

                // The master jumps one more hour, and the clock must follow within 200 ms to the
                // same tolerance.
                master.Offset = TimeSpan.FromHours(2);
                master.Sync(false);
                Thread.Sleep(200);
                Assert.InRange((long)(network.GetTimeStamp() - master.Now), -20_000_000, 20_000_000);

                // More than 5 s without PTP messages makes the clock drop the master, after which
                // its timestamp reads 0.
                Thread.Sleep(5200);
                Assert.Null(network.MasterClock());
                Assert.Equal(0UL, network.GetTimeStamp());
            }
            clock.Stop();
        }

        [Fact]
        public void AdvertiserAnswersQueriesForItsSources()
        {
            // Configuration keys as the host would read them, describing one source named Studio.
            var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                { "Sources:0:Name", "Studio" }, { "Sources:0:DestinationAddress", "127.0.0.1" }, { "Sources:0:DestinationPort", "5008" }
            }).Build();
            var config = new AES67Config { SystemName = "PelreMexTest", SystemAddress = IPAddress.Loopback, RTSPPort = 8554 };
            var advertiser = new MDNSAdvertiser(config, new SourceRepository(settings));
            advertiser.Start();

            var answers = new BlockingCollection<Message>();
            // The querier uses the advertiser's own interface choice for loopback, so query and
            // answer travel on the same interface.
            var querier = new MulticastService(_ => MDNSAdvertiser.GetNetworkInterfacesBySourceIp(IPAddress.Loopback));
            querier.AnswerReceived += (s, e) => answers.Add(e.Message);
            querier.Start();
            querier.SendQuery("Studio@PelreMexTest._rtsp._tcp.local", DnsClass.IN, DnsType.SRV);

            Message answer = null;
            // Waits up to 5 s for each answer and skips answers that hold no SRV record for the
            // queried name.
            while (answers.TryTake(out var message, 5000))
            {
                if (message.Answers.OfType<SRVRecord>().Any(r => r.Name.ToString() == "Studio@PelreMexTest._rtsp._tcp.local"))
                {
                    answer = message;
                    break;
                }
            }
            Assert.NotNull(answer);
            var srv = answer.Answers.OfType<SRVRecord>().First();
            // The SRV record points at the RTSP port on SystemName.local, and the A record maps
            // that host name to the system address.
            Assert.Equal((8554, "PelreMexTest.local"), (srv.Port, srv.Target.ToString()));
            var a = answer.Answers.OfType<ARecord>().Single();
            Assert.Equal(("PelreMexTest.local", IPAddress.Loopback), (a.Name.ToString(), a.Address));
            querier.Stop();
            advertiser.Stop();
        }
    }
}

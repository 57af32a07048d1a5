using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NAudio.Wave;
using PelreMex;

namespace RTP
{
    /// <summary>
    /// Receives RTP (L16 or L24, network byte order) into a jitter buffer of BufferLengthMs, out of which ProcessBuffer
    /// takes one packet's worth of little-endian PCM each time it is called
    /// </summary>
    public class RTPReceive
    {
        private readonly IPEndPoint[] endpoints;
        private readonly List<Socket> sockets = new List<Socket>();
        private readonly SortedDictionary<long, byte[]> buffer = new SortedDictionary<long, byte[]>();
        private bool started;
        private long playout; // sample index of the next sample ProcessBuffer gives
        private uint playoutTimestamp; // the RTP timestamp of that sample
        private int latePackets;

        public RTPReceive(IPEndPoint[] endpoints)
        {
            this.endpoints = endpoints;
        }

        public int BufferLengthMs { get; set; } = 10;
        public double PacketDurationMs { get; set; } = 1;
        public WaveFormat WaveFormat { get; set; }

        /// <summary>
        /// Truncated to whole frames. Example: 1 ms at 48000 Hz gives 48, and 0.125 ms gives 6.
        /// </summary>
        private int PacketSamples => (int)(PacketDurationMs * WaveFormat.SampleRate / 1000);
        /// <summary>
        /// Example: 10 ms at 48000 Hz gives 480 frames.
        /// </summary>
        private int BufferSamples => BufferLengthMs * WaveFormat.SampleRate / 1000;

        /// <summary>
        /// Opens a socket for each endpoint, joining its group when it is multicast. Packets are taken out by the caller
        /// through ProcessBuffer: internal timing is not supported.
        /// </summary>
        public void StartReceiving(bool internallyTimed)
        {
            if (internallyTimed)
                throw new NotSupportedException("RTPReceive gives a packet when ProcessBuffer is called");

            foreach (var endpoint in endpoints)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                sockets.Add(socket); // StopReceiving closes it, also when it fails to bind
                if (RTPSend.IsMulticast(endpoint.Address))
                {
                    // A multicast socket binds to any address at the port, then joins the group on
                    // every IPv4 address of each up or loopback interface.
                    socket.Bind(new IPEndPoint(IPAddress.Any, endpoint.Port));
                    foreach (var local in NetworkInterface.GetAllNetworkInterfaces()
                        .Where(ni => ni.OperationalStatus == OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                        .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        try
                        {
                            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(endpoint.Address, local.Address));
                        }
                        catch (SocketException)
                        {
                            // an interface that can't join
                        }
                    }
                }
                else
                {
                    socket.Bind(endpoint);
                }
                socket.ReceiveOnThread(65536, "RTPReceive", Add);
            }
        }

        public void StopReceiving()
        {
            foreach (var socket in sockets)
                socket.Dispose();
            sockets.Clear();
        }

        /// <summary>
        /// Puts the payload of one RTP packet into the jitter buffer by its timestamp
        /// </summary>
        internal void Add(byte[] packet, int length)
        {
            // Shorter than the fixed header, or not version 2: dropped.
            if (length < 12 || packet[0] >> 6 != 2)
                return;
            // The low 4 bits count 4-byte CSRCs. Example: a count of 2 gives a 20-byte header.
            int header = 12 + 4 * (packet[0] & 0x0F);
            // Extension: a 4-byte header whose second half counts the 32-bit words that follow.
            if ((packet[0] & 0x10) != 0 && length >= header + 4)
                header += 4 + 4 * (packet[header + 2] << 8 | packet[header + 3]);
            // Padding: the last byte counts the padding bytes to drop.
            if ((packet[0] & 0x20) != 0)
                length -= packet[length - 1];
            uint timestamp = (uint)(packet[4] << 24 | packet[5] << 16 | packet[6] << 8 | packet[7]);

            int bytesPerSample = WaveFormat.BitsPerSample / 8;
            // Counts whole frames (all channels) and drops a trailing partial frame. The value is
            // zero or less when the header runs past the end.
            int samples = (length - header) / WaveFormat.BlockAlign;
            if (samples <= 0)
                return;
            var pcm = new byte[samples * WaveFormat.BlockAlign];
            RTPSend.SwapSampleBytes(packet, header, pcm, 0, samples * WaveFormat.Channels, bytesPerSample);

            lock (buffer)
            {
                if (!started)
                    Resync(timestamp);
                // The uint subtraction wraps before the cast, so a wrapped timestamp still gives a
                // signed distance. Example: 0x10 against 0xFFFFFFF0 gives +32.
                long position = playout + (int)(timestamp - playoutTimestamp);
                // The whole packet lies before the playout point.
                if (position + samples <= playout)
                {
                    // Tolerates as many consecutive late packets as fit in the buffer. Example:
                    // 480 / 48 gives 10.
                    if (++latePackets < BufferSamples / Math.Max(1, PacketSamples))
                        return; // late: dropped
                    Resync(timestamp); // the sender is behind for good: start again from it
                    // Resync sets playoutTimestamp BufferSamples behind this timestamp, so the
                    // packet lands one buffer length ahead.
                    position = playout + BufferSamples;
                }
                else if (position - playout > WaveFormat.SampleRate)
                {
                    Resync(timestamp); // the sender is over a second ahead (a new stream): start again from it
                    position = playout + BufferSamples;
                }
                latePackets = 0;
                // A packet at the same position replaces the earlier one.
                buffer[position] = pcm;
            }
        }

        private void Resync(uint timestamp)
        {
            buffer.Clear();
            started = true;
            latePackets = 0;
            // The first packet plays after BufferLengthMs of silence.
            playoutTimestamp = timestamp - (uint)BufferSamples;
        }

        /// <summary>
        /// One packet's worth of little-endian PCM in WaveFormat, silence where nothing arrived
        /// </summary>
        public byte[] ProcessBuffer()
        {
            int blockAlign = WaveFormat.BlockAlign;
            // Zeros stay wherever no entry covers the window.
            var output = new byte[PacketSamples * blockAlign];
            lock (buffer)
            {
                if (!started)
                    return output;

                long end = playout + PacketSamples;
                // ToList copies, so entries can be removed while looping. Keys are sorted, so the
                // loop stops at the first entry past the window.
                foreach (var entry in buffer.ToList())
                {
                    long start = entry.Key, stop = entry.Key + entry.Value.Length / blockAlign;
                    if (start >= end)
                        break;
                    long from = Math.Max(start, playout), to = Math.Min(stop, end);
                    if (to > from)
                        Buffer.BlockCopy(entry.Value, (int)(from - start) * blockAlign, output, (int)(from - playout) * blockAlign, (int)(to - from) * blockAlign);
                    // An entry running past the window stays for the next call. Max(start,
                    // playout) skips the part already given.
                    if (stop <= end)
                        buffer.Remove(entry.Key);
                }
                playout = end;
                // playout and playoutTimestamp advance together, keeping the position mapping of
                // Add.
                playoutTimestamp += (uint)PacketSamples;
            }
            return output;
        }
    }
}

using System.Net;
using System.Net.Sockets;
using NAudio.Wave;

namespace RTP
{
    /// <summary>
    /// Sends PCM as RTP (L16 or L24, network byte order) from a source address to one or more destinations,
    /// one packet each time SendData is called
    /// </summary>
    public class RTPSend
    {
        public const byte PayloadType = 96; // dynamic

        private readonly IPEndPoint source;
        private readonly IPEndPoint[] destinations;
        private Socket socket;
        private ushort sequenceNumber;
        private uint timestamp;
        private readonly uint ssrc;

        public RTPSend(IPEndPoint source, IPEndPoint[] destinations)
        {
            this.source = source;
            this.destinations = destinations;
            // The sequence number, timestamp and SSRC start at random values, as RTP expects.
            sequenceNumber = (ushort)Random.Shared.Next(ushort.MaxValue);
            timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);
            ssrc = (uint)Random.Shared.NextInt64(uint.MaxValue);
        }

        public int BufferLengthMs { get; set; }
        public double PacketDurationMs { get; set; } = 1;
        public WaveFormat WaveFormat { get; set; }

        /// <summary>
        /// Opens the socket. Sending is driven by the caller through SendData: internal timing is not supported.
        /// </summary>
        public void StartSending(bool internallyTimed)
        {
            if (internallyTimed)
                throw new NotSupportedException("RTPSend sends when SendData is called");

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(source);
            if (destinations.Any(d => IsMulticast(d.Address)))
            {
                // Multicast leaves through the interface of the source address. Loopback is on so
                // receivers on this host get it too.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, source.Address.GetAddressBytes());
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            }
        }

        public void StopSending()
        {
            socket?.Dispose();
            socket = null;
        }

        /// <summary>
        /// Sends little-endian PCM in WaveFormat as one RTP packet to every destination
        /// </summary>
        public void SendData(byte[] pcm)
        {
            // A local copy: a StopSending meanwhile makes SendTo throw ObjectDisposedException,
            // caught below, rather than a null reference.
            var sending = socket;
            if (sending == null)
                return;

            int bytesPerSample = WaveFormat.BitsPerSample / 8;
            // A trailing partial frame is dropped.
            int samples = pcm.Length / WaveFormat.BlockAlign;
            var packet = new byte[12 + samples * WaveFormat.BlockAlign];
            // 0x80 sets no padding, extension, CSRCs or marker.
            packet[0] = 0x80; // version 2
            packet[1] = PayloadType;
            // Wraps from 65535 to 0.
            WriteBigEndian(packet, 2, sequenceNumber++, 2);
            WriteBigEndian(packet, 4, timestamp, 4);
            WriteBigEndian(packet, 8, ssrc, 4);
            // Advances by frames, not bytes. Example: 48 for 1 ms at 48 kHz, whatever the channel
            // count.
            timestamp += (uint)samples;

            SwapSampleBytes(pcm, 0, packet, 12, samples * WaveFormat.Channels, bytesPerSample);

            foreach (var destination in destinations)
            {
                try
                {
                    sending.SendTo(packet, destination);
                }
                catch (ObjectDisposedException)
                {
                    return; // stopped meanwhile
                }
            }
        }

        internal static bool IsMulticast(IPAddress address)
        {
            // A first octet of 224 to 239. Example: 239 is 0xEF, and 0xEF & 0xF0 = 0xE0 = 224.
            // False for IPv6.
            return address.AddressFamily == AddressFamily.InterNetwork && (address.GetAddressBytes()[0] & 0xF0) == 224;
        }

        /// <summary>
        /// Copies samples of bytesPerSample bytes, reversing the byte order of each: little-endian PCM to network order and back
        /// </summary>
        internal static void SwapSampleBytes(byte[] from, int fromOffset, byte[] to, int toOffset, int samples, int bytesPerSample)
        {
            // samples counts single samples, so callers pass frames times channels. Example with 3
            // bytes per sample: 01 02 03 becomes 03 02 01.
            for (int sample = 0; sample < samples; sample++)
            {
                for (int b = 0; b < bytesPerSample; b++)
                    to[toOffset + sample * bytesPerSample + b] = from[fromOffset + sample * bytesPerSample + bytesPerSample - 1 - b];
            }
        }

        /// <summary>
        /// Most significant byte first, keeping only the low length bytes. Example: 0x1234 with
        /// length 2 gives 12 34.
        /// </summary>
        private static void WriteBigEndian(byte[] data, int offset, uint value, int length)
        {
            for (int i = 0; i < length; i++)
                data[offset + i] = (byte)(value >> (8 * (length - 1 - i)));
        }
    }
}

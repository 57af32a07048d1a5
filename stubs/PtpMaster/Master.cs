// Stand-in for a PTP grandmaster (a device that can't be had here): sends PTPv2 Announce, Sync and Follow_Up (two-step)
// or one-step Sync messages, with the machine's clock as TAI, to 224.0.1.129 (event port 319, general port 320) out of
// a given address. It answers nothing: slaves that follow it see its time without path delay measurement.
using System;
using System.Net;
using System.Net.Sockets;

namespace PtpMaster
{
    public class Master : IDisposable
    {
        public static readonly IPAddress Group = IPAddress.Parse("224.0.1.129");
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private const int UtcOffset = 37; // TAI - UTC, seconds

        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private ushort announceSequence;
        private ushort syncSequence;

        public byte[] ClockIdentity { get; } = new byte[8];
        public byte Domain { get; set; }

        /// <summary>Added to the machine's clock, so that the master's time can be told from a slave's own</summary>
        public TimeSpan Offset { get; set; }

        public Master(IPAddress address)
        {
            Random.Shared.NextBytes(ClockIdentity);
            ClockIdentity[3] = 0xFF;
            ClockIdentity[4] = 0xFE;
            socket.Bind(new IPEndPoint(address, 0));
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        }

        /// <summary>The master's time: nanoseconds since the PTP epoch</summary>
        public ulong Now => (ulong)(DateTime.UtcNow - Epoch + Offset + TimeSpan.FromSeconds(UtcOffset)).Ticks * 100;

        public void Announce()
        {
            byte[] message = Header(0xB, 64, announceSequence++, 5, 0);
            message[7] = 0x0C; // PTP timescale, UTC offset valid
            WriteTime(message, Now);
            message[45] = UtcOffset;
            message[47] = 128; // priority1
            message[48] = 248; // clock class: default
            message[49] = 0xFE; // accuracy unknown
            message[50] = message[51] = 0xFF; // variance
            message[52] = 128; // priority2
            Array.Copy(ClockIdentity, 0, message, 53, 8);
            message[63] = 0xA0; // internal oscillator
            socket.SendTo(message, new IPEndPoint(Group, 320));
        }

        /// <summary>
        /// A Sync on the event port; two-step: with its origin time left 0 and the time sent in a Follow_Up
        /// </summary>
        public void Sync(bool twoStep)
        {
            ushort sequence = syncSequence++;
            byte[] sync = Header(0x0, 44, sequence, 0, -2);
            ulong sent = Now;
            if (twoStep)
                sync[6] = 0x02;
            else
                WriteTime(sync, sent);
            socket.SendTo(sync, new IPEndPoint(Group, 319));

            if (twoStep)
            {
                byte[] followUp = Header(0x8, 44, sequence, 2, -2);
                WriteTime(followUp, sent);
                socket.SendTo(followUp, new IPEndPoint(Group, 320));
            }
        }

        private byte[] Header(byte type, int length, ushort sequence, byte control, sbyte logInterval)
        {
            var message = new byte[length];
            message[0] = type;
            message[1] = 2; // PTPv2
            message[2] = (byte)(length >> 8);
            message[3] = (byte)length;
            message[4] = Domain;
            Array.Copy(ClockIdentity, 0, message, 20, 8);
            message[29] = 1; // port number
            message[30] = (byte)(sequence >> 8);
            message[31] = (byte)sequence;
            message[32] = control;
            message[33] = (byte)logInterval;
            return message;
        }

        private static void WriteTime(byte[] message, ulong nanoseconds)
        {
            ulong seconds = nanoseconds / 1_000_000_000, fraction = nanoseconds % 1_000_000_000;
            for (int i = 0; i < 6; i++)
                message[34 + i] = (byte)(seconds >> (8 * (5 - i)));
            for (int i = 0; i < 4; i++)
                message[40 + i] = (byte)(fraction >> (8 * (3 - i)));
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }
}

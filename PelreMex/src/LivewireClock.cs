/*
 * Receives PTP on the event and general ports. Each socket delivers datagrams, with their arrival
 * clock time, to Handle on its own receive thread. Handle, GetTimeStamp and MasterClock share the
 * master and reference fields under one lock, and each first lets CheckMaster drop a master whose
 * announces have stopped. Sync and Follow_Up are matched by sequence number in either arrival
 * order, and each match stores a pair of local and master times that GetTimeStamp extrapolates
 * from. Start opens the sockets, and Stop closes them but keeps the last master and reference.
 */
using PelreMex.Timers;
using LivewireClock;
using LivewireClock.PTPResources;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelreMex
{
  /// <summary>
  /// A PTPv2 slave: follows the best master announcing on 224.0.1.129 in the configured domain, and gives its time
  /// from the last Sync (with its Follow_Up when the master is two-step) and the timer's clock since.
  /// </summary>
  internal class LivewireClock : INetworkClock, IDisposable
    {
        private static readonly IPAddress PTPGroup = IPAddress.Parse("224.0.1.129");
        private const int EventPort = 319;
        private const int GeneralPort = 320;
        private const long NsPerClockTick = 100; // GetClockTime counts 100 ns, the unit of the PTP constants

        private ITicTimer _timer;
        private AES67Config _config;
        private TPTPConfig _ptpConfig;
        private readonly object _lock = new object();
        private Socket[] _sockets = new Socket[0];

        private byte[] _master; // clock identity of the master
        private byte[] _masterDataset; // priority1, clock quality, priority2 and grandmaster identity of its announce
        /// <summary>
        /// Timer clock time of the current master's last Announce, checked by CheckMaster.
        /// </summary>
        private long _lastAnnounce;
        /// <summary>
        /// Sequence number, arrival time and correction (ns) of a two-step Sync that is still
        /// waiting for its Follow_Up.
        /// </summary>
        private ushort _syncSequence;
        private long _syncReceived;
        private long _syncCorrection;
        private bool _awaitingFollowUp;
        private ushort _followUpSequence; // a Follow_Up read before its Sync (they come on different ports)
        private ulong _followUpOrigin;
        private long _followUpCorrection;
        private bool _followUpPending;
        private bool _synced;
        private long _referenceLocal; // clock time at which the master's time was _referenceMaster
        private ulong _referenceMaster; // ns

        /// <summary>
        /// The domain from configuration is the only domain Handle accepts.
        /// </summary>
        internal LivewireClock(ITicTimer timer, AES67Config config)
        {
            _timer = timer;
            _config = config;
            _ptpConfig = new TPTPConfig { Domain = config.PTPDomain };
        }

        /// <summary>
        /// The master's current time in nanoseconds, 0 while no master is followed
        /// </summary>
        public ulong GetTimeStamp()
        {
            lock (_lock)
            {
                CheckMaster();
                if (!_synced)
                    return 0;
                // For example, with a reference of 1,000,000,000 ns and 25,000 clock ticks elapsed
                // since then: 1,000,000,000 + 25,000 × 100 = 1,002,500,000 ns.
                return (ulong)((long)_referenceMaster + (_timer.GetClockTime() - _referenceLocal) * NsPerClockTick);
            }
        }

        public void Start(ITicTimer timer)
        {
            _timer = timer;
            // Replaces the timer passed to the constructor, so arrival times and GetTimeStamp use
            // the timer given here.
            _sockets = new[] { Open(EventPort), Open(GeneralPort) };
        }

        public void Stop()
        {
            foreach (var socket in _sockets)
                socket.Dispose();
            _sockets = new Socket[0];
        }

        public void Dispose()
        {
            Stop();
        }

        string INetworkClock.MasterClock()
        {
            lock (_lock)
            {
                CheckMaster();
                // The identity is shown as hyphen-separated hex pairs, the format of
                // BitConverter.ToString.
                return _master == null ? null : BitConverter.ToString(_master);
            }
        }

        private Socket Open(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Lets other PTP software on the same host bind ports 319 and 320 as well.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            // Joins the group on the interface that owns SystemAddress.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(PTPGroup, _config.SystemAddress));
            // The arrival time is read in the callback, before the lock, so waiting on the lock
            // does not shift it.
            socket.ReceiveOnThread(1500, "PTP " + port, (data, length) => Handle(data, length, _timer.GetClockTime()));
            return socket;
        }

        /// <summary>
        /// Handles one PTPv2 message received at the given clock time
        /// </summary>
        private void Handle(byte[] data, int length, long received)
        {
            // Drops datagrams shorter than the 34-byte header plus the 10-byte origin timestamp,
            // any that are not version 2 (low nibble of byte 1), and any from another domain.
            if (length < 44 || (data[1] & 0x0F) != 2 || data[4] != _ptpConfig.Domain)
                return;

            var type = (EV2MessageType)(data[0] & 0x0F);
            // Bytes 20–27 are the sender's clock identity. The port number after it is not
            // compared.
            byte[] identity = data[20..28];
            ushort sequence = (ushort)(data[30] << 8 | data[31]);
            // The correction field is a big-endian signed count of ns × 2^16. Reversing the bytes
            // gives a little-endian Int64, and shifting right by 16 gives whole ns, so 0x30000
            // becomes 3.
            long correction = BitConverter.ToInt64(data[8..16].Reverse().ToArray()) >> 16; // ns
            // Read for every message type, but used only by Sync and Follow_Up.
            ulong origin = TV2TimeRepresentation.Read(data, 34).TotalNanoseconds;

            lock (_lock)
            {
                CheckMaster();
                bool fromMaster = _master != null && identity.SequenceEqual(_master);
                switch (type)
                {
                    case EV2MessageType.PTP_ANNOUNCE_MESSAGE when length >= 64:
                        // Bytes 47–60 in order are priority1, clock class, accuracy, variance,
                        // priority2 and grandmaster identity. Comparing them bytewise lets the
                        // lower value win, field by field in that order.
                        byte[] dataset = data[47..61];
                        // A different, better clock becomes master. Its sync state is cleared, so
                        // the time reads 0 until its next Sync.
                        if (!fromMaster && (_master == null || dataset.AsSpan().SequenceCompareTo(_masterDataset) < 0))
                        {
                            _master = identity;
                            _synced = _awaitingFollowUp = false;
                            fromMaster = true;
                        }
                        if (fromMaster)
                        {
                            _masterDataset = dataset;
                            _lastAnnounce = received;
                        }
                        break;
                    case EV2MessageType.PTP_SYNC_MESSAGE when fromMaster:
                        // Flag bit 0x02 of byte 6 marks a two-step Sync. If its Follow_Up already
                        // arrived, the stored origin and correction combine with this Sync's
                        // arrival time.
                        if ((data[6] & 0x02) != 0 && _followUpPending && sequence == _followUpSequence)
                        {
                            _followUpPending = false;
                            SetReference(received, _followUpOrigin, correction + _followUpCorrection);
                        }
                        else if ((data[6] & 0x02) != 0) // two-step: the time follows
                        {
                            (_syncSequence, _syncReceived, _syncCorrection, _awaitingFollowUp) = (sequence, received, correction, true);
                        }
                        else
                        {
                            // A one-step Sync carries the master time in its own origin field.
                            SetReference(received, origin, correction);
                        }
                        break;
                    // The Follow_Up completes the waiting Sync. The Sync's arrival time is paired
                    // with the Follow_Up's precise origin, and the two corrections are summed.
                    case EV2MessageType.PTP_FOLLOWUP_MESSAGE when fromMaster && _awaitingFollowUp && sequence == _syncSequence:
                        _awaitingFollowUp = false;
                        SetReference(_syncReceived, origin, _syncCorrection + correction);
                        break;
                    // A Follow_Up that comes before its Sync is kept until the Sync with the same
                    // sequence number arrives.
                    case EV2MessageType.PTP_FOLLOWUP_MESSAGE when fromMaster:
                        (_followUpSequence, _followUpOrigin, _followUpCorrection, _followUpPending) = (sequence, origin, correction, true);
                        break;
                }
            }
        }

        private void SetReference(long received, ulong origin, long correction)
        {
            _referenceLocal = received;
            // The master time at the moment of arrival is the origin plus the corrections.
            _referenceMaster = (ulong)((long)origin + correction);
            _synced = true;
        }

        /// <summary>
        /// Drops a master that has not announced for PTPMasterAnnounceTimeout
        /// </summary>
        private void CheckMaster()
        {
            // Both sides are in timer clock units: 50,000,000 ticks of 100 ns is 5 s without an
            // Announce.
            if (_master != null && _timer.GetClockTime() - _lastAnnounce > Constants.PTPMasterAnnounceTimeout)
            {
                _master = null;
                _synced = _awaitingFollowUp = false;
            }
        }
    }
}

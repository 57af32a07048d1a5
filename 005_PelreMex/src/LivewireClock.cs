using PelreMex.Timers;
using LivewireClock;
using LivewireClock.PTPResources;
using System;
using System.Net.NetworkInformation;

namespace PelreMex
{
  internal class LivewireClock : INetworkClock
    {
        private ITicTimer _timer;
        private AES67Config _config;

        internal LivewireClock(ITicTimer timer, AES67Config config)
        {
        }

        public ulong GetTimeStamp()
        {
            throw new NotSupportedException();
        }

        public void Start(ITicTimer timer)
        {
            throw new NotSupportedException();
        }

        public void Stop()
        {
            throw new NotSupportedException();
        }


        string INetworkClock.MasterClock()
        {
            throw new NotSupportedException();
        }
    }
}

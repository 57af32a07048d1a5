// Runs the PTP grandmaster stand-in (see Master.cs): Announce every second, Sync and Follow_Up every 250 ms,
// out of the address given as first argument (default 127.0.0.1), until Ctrl+C.
using System;
using System.Net;
using System.Threading;

namespace PtpMaster
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            using (var master = new Master(address))
            {
                Console.WriteLine($"PTP master stand-in {BitConverter.ToString(master.ClockIdentity)} on {address}, domain {master.Domain}; Ctrl+C to stop");
                for (int tick = 0; ; tick++)
                {
                    if (tick % 4 == 0)
                        master.Announce();
                    master.Sync(true);
                    Thread.Sleep(250);
                }
            }
        }
    }
}

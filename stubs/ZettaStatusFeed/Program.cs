// Runs the Zetta StatusFeed stand-in (see StatusFeed.cs) until its input ends:
//   ZettaStatusFeed [port] ID=Name ...
// each line typed, such as "3 Artist - Title", makes that station's now-playing event and tells its subscribers.
using System;

namespace ZettaStatusFeed
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out int given) ? given : 3134;
            using (var feed = new StatusFeed(port))
            {
                foreach (string arg in args)
                {
                    string[] station = arg.Split('=', 2);
                    if (station.Length == 2)
                        feed.AddStation(int.Parse(station[0]), station[1]);
                }
                feed.Start();
                Console.WriteLine($"Zetta StatusFeed stand-in at net.tcp://127.0.0.1:{port}/StatusFeed/TCP; " +
                    "type a change such as '3 Artist - Title', Ctrl+D to stop");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] change = line.Trim().Split(' ', 2);
                    if (change.Length < 2 || !int.TryParse(change[0], out int id) || !feed.Change(id, change[1]))
                        Console.WriteLine("no such station; type 'ID Artist - Title'");
                }
            }
        }
    }
}

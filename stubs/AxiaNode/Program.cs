// Runs the Axia GPIO node stand-in (see Node.cs) until its input ends: each line typed, such as "GPI 1 lhhhh",
// is sent to every connected client.
using System;

namespace AxiaNode
{
    public static class Program
    {
        public static void Main()
        {
            using (var node = new Node())
            {
                node.Start();
                Console.WriteLine("Axia node stand-in on 127.0.0.1:93; type a pin line such as 'GPI 1 lhhhh' to send it, Ctrl+D to stop");
                string line;
                while ((line = Console.ReadLine()) != null)
                    node.Send(line);
            }
        }
    }
}

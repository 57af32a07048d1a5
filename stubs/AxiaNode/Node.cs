// Stand-in for an Axia GPIO node (xNode), a device that can't be had here. It speaks the few LWRP lines
// LuaEngine.AxiaRxDataChannel uses, on TCP 127.0.0.1:93: LOGIN, ADD GPI / ADD GPO (answered with the state of every
// port, "GPI n hhhhh"), CFG GPO (answered with "CFG GPO n SRCA:\"address\""), and it sends pin changes to every client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AxiaNode
{
    public class Node : IDisposable
    {
        private readonly TcpListener listener;
        private readonly List<StreamWriter> clients = new List<StreamWriter>();

        /// <summary>Pin states by port, 'h' high and 'l' low, five pins a port</summary>
        public Dictionary<int, string> GPIs { get; } = new Dictionary<int, string> { { 1, "hhhhh" }, { 2, "hhhhh" } };
        public Dictionary<int, string> GPOs { get; } = new Dictionary<int, string> { { 1, "hhhhh" }, { 2, "hhhhh" } };

        /// <summary>The source each GPO port follows</summary>
        public Dictionary<int, string> GPOSources { get; } = new Dictionary<int, string> { { 1, "239.192.0.1" }, { 2, "239.192.0.2" } };

        public Node(int port = 93)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            lock (clients)
                clients.Add(writer);
            try
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    foreach (string answer in Answer(line.Trim()))
                        lock (clients)
                            writer.WriteLine(answer);
                }
            }
            catch (IOException)
            {
            }
            lock (clients)
                clients.Remove(writer);
            client.Dispose();
        }

        private IEnumerable<string> Answer(string command)
        {
            switch (command.ToUpperInvariant())
            {
                case "ADD GPI":
                    return GPIs.Select(p => $"GPI {p.Key} {p.Value}").ToList();
                case "ADD GPO":
                    return GPOs.Select(p => $"GPO {p.Key} {p.Value}").ToList();
                case "CFG GPO":
                    return GPOSources.Select(p => $"CFG GPO {p.Key} SRCA:\"{p.Value}\"").ToList();
                default:
                    return new string[0]; // LOGIN and anything else need no answer
            }
        }

        /// <summary>
        /// Sends a line to every client; a "GPI n pins" or "GPO n pins" line also changes the node's state
        /// </summary>
        public void Send(string line)
        {
            string[] fields = line.Trim().Split(' ');
            if (fields.Length == 3 && int.TryParse(fields[1], out int port))
            {
                if (fields[0] == "GPI")
                    GPIs[port] = fields[2];
                else if (fields[0] == "GPO")
                    GPOs[port] = fields[2];
            }
            lock (clients)
            {
                foreach (var client in clients)
                {
                    try
                    {
                        client.WriteLine(line.Trim());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                foreach (var client in clients)
                    client.Dispose();
        }
    }
}

// Stand-in for the Zetta StatusFeed server, a WCF service of the Zetta automation system (a host program that can't be had
// here). On net.tcp://127.0.0.1:PORT/StatusFeed/TCP it answers what LuaEngine.ZettaClientDataChannel calls: IsAlive,
// GetStations, GetStationFull, SubscribeToChanges / UnsubscribeToChanges (kept per connection), and it sends OnChanged to the
// connections subscribed to a station whose now-playing event changes. It speaks what the channel's NetTcpBinding does: the
// .NET Message Framing preamble, Windows (Negotiate) transport security, and the binary message encoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using jalratec.com;

namespace ZettaStatusFeed
{
    public class StatusFeed : IDisposable
    {
        private const string Namespace = "http://jalratec.com";
        private static readonly BufferManager buffers = BufferManager.CreateBufferManager(0, 0);
        private readonly TcpListener listener;
        private readonly List<Connection> connections = new List<Connection>();

        /// <summary>The stations served, by ID</summary>
        private readonly Dictionary<int, Station> stations = new Dictionary<int, Station>();

        public StatusFeed(int port = 3134)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void AddStation(int id, string name)
        {
            lock (stations)
                stations[id] = new Station { ID = id, Name = name, Metadata = new StationMetadata(), Queue = new Event[0] };
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return; // stopped
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Makes "Artist - Title" the station's now-playing event and sends OnChanged to its subscribers; false for no such station
        /// </summary>
        public bool Change(int id, string nowPlaying)
        {
            string[] fields = nowPlaying.Split(" - ", 2);
            lock (stations)
            {
                if (!stations.TryGetValue(id, out Station station))
                    return false;
                station.Queue = new[] { new Event { Artist = fields.Length == 2 ? fields[0] : "", Title = fields[fields.Length - 1],
                    Status = (int)EventStatus.Playing, AirTimeUtc = DateTime.UtcNow } };
            }
            Connection[] subscribed;
            lock (connections)
                subscribed = connections.Where(c => c.Stations.Contains(id)).ToArray();
            foreach (var connection in subscribed)
            {
                try
                {
                    connection.Send(Message.CreateMessage(MessageVersion.Soap12WSAddressing10, Namespace + "/IStatusFeed2/OnChanged",
                        new Body("OnChanged", "change", new ChangeData { ChangeType = (int)ChangeType.Station, ChangedID = id })));
                }
                catch (IOException)
                {
                }
            }
            return true;
        }

        private void Serve(TcpClient client)
        {
            var connection = new Connection();
            try
            {
                using (client)
                {
                    var network = client.GetStream();
                    ReadPreamble(network);
                    network.WriteByte(0x0A); // upgrade response: go on with Negotiate
                    var secure = new NegotiateStream(network, false);
                    secure.AuthenticateAsServer(CredentialCache.DefaultNetworkCredentials, ProtectionLevel.EncryptAndSign,
                        TokenImpersonationLevel.Identification);
                    if (secure.ReadByte() != 0x0C)
                        throw new InvalidDataException("no preamble end");
                    secure.WriteByte(0x0B); // preamble ack
                    connection.Stream = secure;
                    lock (connections)
                        connections.Add(connection);

                    int record;
                    while ((record = secure.ReadByte()) == 0x06) // sized envelope
                    {
                        var message = new byte[ReadSize(secure)];
                        secure.ReadExactly(message);
                        connection.Send(Answer(connection.Encoder.ReadMessage(new ArraySegment<byte>(message), buffers), connection));
                    }
                    if (record == 0x07) // end: answered with end
                        lock (connection)
                            secure.WriteByte(0x07);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("StatusFeed connection ended: " + e.Message);
            }
            lock (connections)
                connections.Remove(connection);
        }

        /// <summary>
        /// Reads the framing records up to the upgrade request, which must be for Negotiate (Windows) security
        /// </summary>
        private static void ReadPreamble(Stream stream)
        {
            int record;
            while ((record = stream.ReadByte()) != 0x09)
            {
                switch (record)
                {
                    case 0x00: // version
                        stream.ReadExactly(new byte[2]);
                        break;
                    case 0x01: // mode
                    case 0x03: // known encoding
                        stream.ReadByte();
                        break;
                    // The via is read but never checked, so any endpoint path is served; a WCF
                    // listener refuses a via it does not listen on with a framing fault.
                    case 0x02: // via
                        stream.ReadExactly(new byte[ReadSize(stream)]);
                        break;
                    default:
                        // A bad record only drops the connection here, where a WCF listener would
                        // send a framing fault record before closing.
                        throw new InvalidDataException("unexpected preamble record " + record);
                }
            }
            var upgrade = new byte[ReadSize(stream)];
            stream.ReadExactly(upgrade);
            if (System.Text.Encoding.UTF8.GetString(upgrade) != "application/negotiate")
                throw new InvalidDataException("unsupported upgrade");
        }

        private Message Answer(Message request, Connection connection)
        {
            string action = request.Headers.Action;
            string operation = action.Substring(action.LastIndexOf('/') + 1);
            var body = (XElement)XNode.ReadFrom(request.GetReaderAtBodyContents());
            object result;
            switch (operation)
            {
                case "IsAlive":
                    result = true;
                    break;
                case "GetStations":
                    lock (stations)
                        result = stations.Values.ToArray();
                    break;
                case "GetStationFull":
                    lock (stations)
                        result = stations.GetValueOrDefault((int)body.Element(XName.Get("stationID", Namespace)));
                    break;
                case "SubscribeToChanges":
                    connection.Stations = body.Descendants().Where(e => e.Name.LocalName == "int").Select(e => (int)e).ToHashSet();
                    result = true;
                    break;
                case "UnsubscribeToChanges":
                    connection.Stations = new HashSet<int>();
                    result = true;
                    break;
                default:
                    // An unknown action ends the whole connection here; a WCF service would answer
                    // it with a fault and keep the connection.
                    throw new NotSupportedException(action);
            }
            var reply = Message.CreateMessage(request.Version, action + "Response", new Body(operation + "Response", operation + "Result", result));
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if (b < 0x80)
                    return size;
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (connections)
                foreach (var connection in connections)
                    connection.Stream.Dispose();
        }

        /// <summary>One client connection: its secured stream, its encoder session and the stations it follows</summary>
        private class Connection
        {
            public Stream Stream;
            public readonly MessageEncoder Encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            public HashSet<int> Stations = new HashSet<int>();

            /// <summary>Sends a message as a sized envelope</summary>
            public void Send(Message message)
            {
                lock (this)
                {
                    ArraySegment<byte> bytes = Encoder.WriteMessage(message, int.MaxValue, buffers);
                    var record = new MemoryStream();
                    record.WriteByte(0x06);
                    for (int size = bytes.Count; ; size >>= 7)
                    {
                        record.WriteByte((byte)(size < 0x80 ? size : (size & 0x7F) | 0x80));
                        if (size < 0x80)
                            break;
                    }
                    record.Write(bytes.Array, bytes.Offset, bytes.Count);
                    Stream.Write(record.ToArray());
                    Stream.Flush();
                }
            }
        }

        /// <summary>A body of one element holding one part, written by the DataContractSerializer</summary>
        private class Body : BodyWriter
        {
            private readonly string element, part;
            private readonly object value;

            public Body(string element, string part, object value) : base(true)
            {
                this.element = element;
                this.part = part;
                this.value = value;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(element, Namespace);
                new DataContractSerializer(value?.GetType() ?? typeof(Station), part, Namespace).WriteObject(writer, value); // null: no such station
                writer.WriteEndElement();
            }
        }
    }
}

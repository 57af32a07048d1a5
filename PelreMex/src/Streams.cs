using System.ComponentModel;
using System.Net;
using Microsoft.Extensions.Configuration;

namespace PelreMex
{
    /// <summary>
    /// What sources and destinations share: the RTP address and port, and the audio format
    /// </summary>
    public abstract class RtpStream : INotifyPropertyChanged
    {
        private IPAddress destinationAddress;
        private int destinationPort;

        public int Id { get; set; }
        public IPAddress DestinationAddress { get => destinationAddress; set => Set(ref destinationAddress, value, nameof(DestinationAddress)); }
        public int DestinationPort { get => destinationPort; set => Set(ref destinationPort, value, nameof(DestinationPort)); }
        public int SampleRate { get; set; }
        public int BitsPerSample { get; set; }
        public int Channels { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only on an actual change. SampleRate, BitsPerSample and Channels raise
        /// none.
        /// </summary>
        private void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The streams of a configuration section, numbered from 0 in their order
        /// </summary>
        protected static List<T> Read<T>(IConfigurationSection section, Action<T, IConfigurationSection> readMore) where T : RtpStream, new()
        {
            // Ids follow the order in the section, so reordering the configuration changes them.
            return section.GetChildren().Select((item, index) =>
            {
                // IPAddress.Parse throws when the address is missing or invalid. GetValue<int>
                // gives 0 for a missing key.
                var stream = new T
                {
                    Id = index,
                    DestinationAddress = IPAddress.Parse(item["DestinationAddress"]),
                    DestinationPort = item.GetValue<int>("DestinationPort"),
                    SampleRate = item.GetValue<int>("SampleRate"),
                    BitsPerSample = item.GetValue<int>("BitsPerSample"),
                    Channels = item.GetValue<int>("Channels")
                };
                // Runs after the common fields are set.
                readMore(stream, item);
                return stream;
            }).ToList();
        }
    }

    /// <summary>
    /// An AES67 stream the service sends: from the system address to DestinationAddress:DestinationPort
    /// </summary>
    public class Source : RtpStream
    {
        public string Name { get; set; }

        internal static List<Source> Read(IConfiguration configuration)
        {
            // Name is null when the key is missing.
            return Read<Source>(configuration.GetSection("Sources"), (source, item) => source.Name = item["Name"]);
        }
    }

    /// <summary>
    /// An AES67 stream the service receives, at DestinationAddress:DestinationPort (unicast or multicast)
    /// </summary>
    public class Destination : RtpStream
    {
        /// <summary>Jitter buffer length in ms</summary>
        public int BufferSize { get; set; }

        internal static List<Destination> Read(IConfiguration configuration)
        {
            // BufferSize is 0 when the key is missing.
            return Read<Destination>(configuration.GetSection("Destinations"), (destination, item) => destination.BufferSize = item.GetValue<int>("BufferSize"));
        }
    }

    /// <summary>
    /// The sources of the "Sources" configuration section
    /// </summary>
    public class SourceRepository
    {
        public SourceRepository(IConfiguration configuration)
        {
            // Read once here, so Sources is fixed for the life of the repository.
            Sources = Source.Read(configuration);
        }

        public IReadOnlyList<Source> Sources { get; }

        public event EventHandler<Source> SourceAdded;
        public event EventHandler<Source> SourceRemoved;
    }

    /// <summary>
    /// The destinations of the "Destinations" configuration section
    /// </summary>
    public class DestinationRepository
    {
        public DestinationRepository(IConfiguration configuration)
        {
            Destinations = Destination.Read(configuration);
        }

        public IReadOnlyList<Destination> Destinations { get; }

        public event EventHandler<Destination> DestinationAdded;
        public event EventHandler<Destination> DestinationRemoved;
    }
}

using System.ComponentModel;
using System.Net;
using Microsoft.Extensions.Configuration;

namespace PelreMex
{
    /// <summary>
    /// An AES67 stream the service sends: from the system address to DestinationAddress:DestinationPort
    /// </summary>
    public class Source : INotifyPropertyChanged
    {
        private IPAddress destinationAddress;
        private int destinationPort;

        public int Id { get; set; }
        public string Name { get; set; }
        public IPAddress DestinationAddress { get => destinationAddress; set => Set(ref destinationAddress, value, nameof(DestinationAddress)); }
        public int DestinationPort { get => destinationPort; set => Set(ref destinationPort, value, nameof(DestinationPort)); }
        public int SampleRate { get; set; }
        public int BitsPerSample { get; set; }
        public int Channels { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// An AES67 stream the service receives, at DestinationAddress:DestinationPort (unicast or multicast)
    /// </summary>
    public class Destination : INotifyPropertyChanged
    {
        private IPAddress destinationAddress;
        private int destinationPort;

        public int Id { get; set; }
        public IPAddress DestinationAddress { get => destinationAddress; set => Set(ref destinationAddress, value, nameof(DestinationAddress)); }
        public int DestinationPort { get => destinationPort; set => Set(ref destinationPort, value, nameof(DestinationPort)); }
        public int SampleRate { get; set; }
        public int BitsPerSample { get; set; }
        public int Channels { get; set; }

        /// <summary>Jitter buffer length in ms</summary>
        public int BufferSize { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// The sources of the "Sources" configuration section, numbered from 0 in their order
    /// </summary>
    public class SourceRepository
    {
        public SourceRepository(IConfiguration configuration)
        {
            Sources = configuration.GetSection("Sources").GetChildren().Select((section, index) => new Source
            {
                Id = index,
                Name = section["Name"],
                DestinationAddress = IPAddress.Parse(section["DestinationAddress"]),
                DestinationPort = section.GetValue<int>("DestinationPort"),
                SampleRate = section.GetValue<int>("SampleRate"),
                BitsPerSample = section.GetValue<int>("BitsPerSample"),
                Channels = section.GetValue<int>("Channels")
            }).ToList();
        }

        public IReadOnlyList<Source> Sources { get; }

        public event EventHandler<Source> SourceAdded;
        public event EventHandler<Source> SourceRemoved;
    }

    /// <summary>
    /// The destinations of the "Destinations" configuration section, numbered from 0 in their order
    /// </summary>
    public class DestinationRepository
    {
        public DestinationRepository(IConfiguration configuration)
        {
            Destinations = configuration.GetSection("Destinations").GetChildren().Select((section, index) => new Destination
            {
                Id = index,
                DestinationAddress = IPAddress.Parse(section["DestinationAddress"]),
                DestinationPort = section.GetValue<int>("DestinationPort"),
                SampleRate = section.GetValue<int>("SampleRate"),
                BitsPerSample = section.GetValue<int>("BitsPerSample"),
                Channels = section.GetValue<int>("Channels"),
                BufferSize = section.GetValue<int>("BufferSize")
            }).ToList();
        }

        public IReadOnlyList<Destination> Destinations { get; }

        public event EventHandler<Destination> DestinationAdded;
        public event EventHandler<Destination> DestinationRemoved;
    }
}

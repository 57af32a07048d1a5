/*
 * Holds the AES67 settings bound from the CCSAES67 configuration section. SystemAddress is parsed
 * separately because configuration holds it as text while the property is an IPAddress.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net;


namespace PelreMex
{
    public class AES67Config
    {
        /// <summary>
        /// ActivatorUtilities prefers this constructor over the parameterless one when the service
        /// container builds the object.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public AES67Config(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            configuration.GetSection("CCSAES67").Bind(this);
            // IPAddress.Parse throws if the SystemAddress key is missing or is not an address, so
            // a bad value stops construction.
            SystemAddress = IPAddress.Parse(configuration.GetSection("CCSAES67")["SystemAddress"]);
           
        }
        public AES67Config() {  }

        public string SystemName { get; set; }
        public IPAddress SystemAddress { get; set; }
        public int PacketTimeMs { get; set; }
        public int SampleRate { get; set; }
        public int RTSPPort { get; set; }
        public byte PTPDomain { get; set; }
    }
}

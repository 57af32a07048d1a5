/*
 * Input checks: a port must be 1 to 65535, and an address must be non-null and not IPAddress.None.
 */
using System.Net;

namespace LuaEngine
{
    public static class Helpers
    {
        public static bool PortIsValid(int port)
        {
            return port > IPEndPoint.MinPort && port <= IPEndPoint.MaxPort;
        }

        public static bool AddressIsValid(IPAddress address)
        {
            return address != null && !address.Equals(IPAddress.None);
        }
    }
}

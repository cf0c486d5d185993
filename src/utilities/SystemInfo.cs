/*
 * Reports whether any non-loopback network interface is up; it does not test any server.
 */
using System.Net.NetworkInformation;

namespace utilities
{
    public static class SystemInfo
    {
        public static bool hasConnection()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}

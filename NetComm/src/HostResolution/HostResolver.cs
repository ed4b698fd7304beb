/*
 * Resolves a host name through DNS and keeps its address list, which the other methods read by
 * index or count.
 */
using System.Net;

namespace HostResolution
{
    /// <summary>
    /// Holds the addresses that a host name resolves to.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    class HostResolver
    {
        /// <summary>
        /// Null until ResolveHost runs, so call that before GetAddress or AddressCount.
        /// </summary>
        private IPAddress[] addresses;

        public void ResolveHost(string hostName)
        {
            IPHostEntry hostEntry;
            hostEntry = Dns.GetHostByName(hostName);
            // Each call replaces the previous list.
            addresses = hostEntry.AddressList;
        }

        public IPAddress GetAddress(int index)
        {
            // Index must be from zero to AddressCount() minus one.
            IPAddress address = this.addresses[index];
            return address;
        }

        public int AddressCount()
        {
            int count = this.addresses.Length;
            return count;
        }
    }
}

/*
 * Treats two NetAddressItem instances as equal when their IpString values match exactly, so items
 * with different host or geo data but the same IP count as duplicates.
 */
using System.Collections.Generic;

namespace HackAlarm.Services
{
    public class NetAddressItemEqualityComparer : IEqualityComparer<NetAddressItem>
    {
        public bool Equals(NetAddressItem i1, NetAddressItem i2)
        {
            if (i2 == null && i1 == null)
                return true;
            else if (i1 == null || i2 == null)
                return false;
            else if (i1.IpString == i2.IpString)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes only IpString, to stay consistent with Equals. Null items and null IPs hash to 0.
        /// </summary>
        public int GetHashCode(NetAddressItem item)
        {
            if (item == null || item.IpString == null)
                return 0;
            return item.IpString.GetHashCode();
        }
    }

}

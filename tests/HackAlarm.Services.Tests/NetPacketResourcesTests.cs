using System;
using System.Collections.Generic;
using System.Linq;

using HackAlarm.Services;
using Xunit;

namespace HackAlarm.Services.Tests
{
    public class NetPacketResourcesTests
    {
        public NetPacketResourcesTests()
        {
            TestEnvironment.UseTempAppData();
        }

        [Fact]
        public void ReportHasHostAndGeoIpAndReadsBack()
        {
            NetPacketResources results = new NetPacketResources();
            results.UniqueTargetIPs = new Dictionary<string, DateTime> { { "127.0.0.1", DateTime.Now }, { "81.2.69.160", DateTime.Now } };

            results.ProcessNetAddresses(true);

            List<NetAddressItem> items = results.NetAddresses.ToList();
            Assert.Equal(2, items.Count);
            Assert.Equal("localhost", items[0].HostString);
            Assert.Equal("United Kingdom", items[1].Country);
            Assert.Equal("St Albans", items[1].City);

            Assert.True(results.SaveNetAddressItemsToDisk());
            List<NetAddressItem> read = NetPacketResources.GetNetAddressItemsFromDisk().ToList();
            Assert.Equal(new[] { "127.0.0.1", "81.2.69.160" }, read.Select(i => i.IpString));
            Assert.Equal(new[] { "", "United Kingdom" }, read.Select(i => i.Country));
        }

        [Fact]
        public void DistinctKeepsOneItemPerIP()
        {
            List<NetAddressItem> items = new List<NetAddressItem> { new NetAddressItem("127.0.0.1"), new NetAddressItem("127.0.0.2"), new NetAddressItem("127.0.0.1") };

            List<NetAddressItem> distinct = items.Distinct(new NetAddressItemEqualityComparer()).ToList();

            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, distinct.Select(i => i.IpString));
        }
    }
}

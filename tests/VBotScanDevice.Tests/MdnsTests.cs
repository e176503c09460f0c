/*
 * Feeds DNS packets built with DnsPacket into MdnsBrowser.Records.Parse, along with a sender
 * address. The tests check the rows kept per record and the devices that MdnsDiscovery.Devices
 * builds from them. Announcement gives a PTR from the service to the instance, an SRV for the
 * instance pointing at the host on port 5002, and a TXT record. Other cases cover queries,
 * goodbyes with TTL 0, damaged packets that must leave the stored rows unchanged, and a dot inside
 * a label.
 */
using System;
using System.Linq;
using Xunit;

namespace VBotScanDevice.Tests
{
    public class MdnsTests
    {
        private static readonly byte[] Service = DnsPacket.Name("_vbot-assistant", "_tcp", "local");
        private static readonly byte[] Instance = DnsPacket.Name("Loa phòng khách", "_vbot-assistant", "_tcp", "local");
        private static readonly byte[] Host = DnsPacket.Name("vbot-pi", "local");

        /// <summary>
        /// Record types 12, 33 and 16 are PTR, SRV and TXT; tests add type 1 (A) for the host when
        /// they need an address.
        /// </summary>
        private static DnsPacket Announcement() => new DnsPacket()
            .Add(Service, 12, Instance)
            .Add(Instance, 33, DnsPacket.Srv(5002, Host))
            .Add(Instance, 16, DnsPacket.Txt("id=abc123", "Device_Type=vbot_server", "name=Phòng khách", "debug"));

        [Fact]
        public void AnnouncementBecomesOneDevice()
        {
            var records = new MdnsBrowser.Records();
            records.Parse(Announcement().Add(Host, 1, new byte[] { 192, 168, 1, 20 }).Bytes(), "192.168.1.99");
            var device = Assert.Single(MdnsDiscovery.Devices(records.Values.Values));
            Assert.Equal(("Loa phòng khách._vbot-assistant._tcp.local.", "vbot-pi.local.", 5002, "192.168.1.20"), (device.Instance, device.Host, device.ApiPort, device.IP));
            // TXT keys must match in any case: "device_type" finds "Device_Type" and "NAME" finds
            // "name". A key without "=" and a missing key both give "".
            Assert.Equal("vbot_server", device.Value("device_type"));
            Assert.Equal("Phòng khách", device.Value("NAME"));
            Assert.Equal("", device.Value("debug"));
            Assert.Equal("", device.Value("version"));
        }

        [Fact]
        public void DeviceWithoutARecordTakesTheSenderAddress()
        {
            var records = new MdnsBrowser.Records();
            // With no A record for the host, the device's IP must be the sender address passed to
            // Parse.
            records.Parse(Announcement().Bytes(), "192.168.1.99");
            Assert.Equal("192.168.1.99", Assert.Single(MdnsDiscovery.Devices(records.Values.Values)).IP);
        }

        [Fact]
        public void ReplyRecordsBecomeRows()
        {
            var records = new MdnsBrowser.Records();
            records.Parse(Announcement().Add(Host, 1, new byte[] { 192, 168, 1, 20 }).Bytes(), "192.168.1.99");
            var rows = records.Values.Values.ToDictionary(r => r.Type);
            Assert.Equal("Loa phòng khách._vbot-assistant._tcp.local.", rows["PTR"].Target);
            // For PTR the row's Data repeats the target name, and for SRV Data is "host:port".
            Assert.Equal(rows["PTR"].Target, rows["PTR"].Data);
            Assert.Equal(("vbot-pi.local.", 5002, "vbot-pi.local.:5002"), (rows["SRV"].Target, rows["SRV"].Port, rows["SRV"].Data));
            // TXT entries are joined with " | " in packet order.
            Assert.Equal("id=abc123 | Device_Type=vbot_server | name=Phòng khách | debug", rows["TXT"].Data);
            Assert.Equal("192.168.1.20", rows["A"].Data);
            Assert.All(new[] { "PTR", "SRV", "TXT" }, type => Assert.Equal("_vbot-assistant._tcp.local.", rows[type].Service));
            // Only the service records carry a Service name; the A record's is empty.
            Assert.Equal("", rows["A"].Service);
            // The cache-flush bit set by DnsPacket on every record must show up as CacheFlush.
            Assert.True(rows["A"].CacheFlush);
        }

        [Fact]
        public void QueriesAreIgnoredAndGoodbyesRemove()
        {
            var records = new MdnsBrowser.Records();
            // A header without the response bits is a query, and its records must not be stored.
            records.Parse(new DnsPacket(reply: false).Add(Service, 12, Instance).Bytes(), "192.168.1.99");
            Assert.Empty(records.Values);
            records.Parse(Announcement().Bytes(), "192.168.1.99");
            // The PTR is sent again with TTL 0, which must remove it and leave only the SRV and
            // TXT rows.
            records.Parse(new DnsPacket().Add(Service, 12, Instance, ttl: 0).Bytes(), "192.168.1.99");
            Assert.Equal(new[] { "SRV", "TXT" }, records.Values.Values.Select(r => r.Type).OrderBy(t => t));
        }

        [Fact]
        public void BrokenPacketsThrowAndChangeNothing()
        {
            var records = new MdnsBrowser.Records();
            records.Parse(Announcement().Bytes(), "192.168.1.99");
            var before = records.Values.Keys.ToList();
            // The first record is good; the second is cut short inside its data.
            byte[] whole = new DnsPacket().Add(Host, 1, new byte[] { 10, 0, 0, 1 }).Add(Host, 1, new byte[] { 10, 0, 0, 2 }).Bytes();
            // Cutting the last two bytes leaves the second A record with 2 of its 4 data bytes.
            Assert.Throws<FormatException>(() => records.Parse(whole[..^2], "192.168.1.99"));
            // A name whose compression pointer points at itself.
            byte[] loop = new DnsPacket().Add(new byte[] { 0xc0, 12 }, 1, new byte[] { 10, 0, 0, 3 }).Bytes();
            Assert.Throws<FormatException>(() => records.Parse(loop, "192.168.1.99"));
            // Neither failed parse may change the stored keys, not even for the good first record
            // of the cut packet.
            Assert.Equal(before, records.Values.Keys.ToList());
        }

        [Fact]
        public void LabelWithADotStaysOneLabel()
        {
            byte[] name = DnsPacket.Name("Loa v1.2", "local");
            int offset = 0;
            // A dot inside a label must come out escaped as "\.", and the offset must move past
            // the whole encoded name.
            string parsed = MdnsBrowser.Records.Name(name, ref offset);
            Assert.Equal("Loa v1\\.2.local.", parsed);
            Assert.Equal(name.Length, offset);
            // Skipping the 12-byte header and the last 4 bytes (query type 255 and class) leaves
            // the encoded name, which must equal the original bytes.
            Assert.Equal(name, MdnsBrowser.Query(parsed, 255)[12..^4]);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VBotScanDevice
{
    /// <summary>
    /// VBot devices that announce _vbot-assistant._tcp over mDNS, read from MdnsBrowser's records.
    /// </summary>
    internal static class MdnsDiscovery
    {
        internal const string ServiceType = "_vbot-assistant._tcp.local.";

        internal sealed class Device
        {
            public string Instance { get; init; } = "";
            public string Host { get; init; } = "";
            public int ApiPort { get; init; }
            public string IP { get; init; } = "";
            public Dictionary<string, string> Txt { get; } = new(StringComparer.OrdinalIgnoreCase);
            internal string Value(string key) => Txt.TryGetValue(key, out string? value) ? value : "";
        }

        /// <summary>
        /// Browses for MdnsBrowser's own window; without a local address it listens on 0.0.0.0.
        /// </summary>
        internal static async Task<List<Device>> DiscoverAsync(string? localIP, CancellationToken token)
            => Devices(await MdnsBrowser.DiscoverAsync(localIP ?? "0.0.0.0", token, _ => { }));

        internal static List<Device> Devices(IEnumerable<MdnsBrowser.Record> records)
        {
            var all = records.OrderByDescending(r => r.SeenAt).ToList();
            var devices = new List<Device>();
            var instances = all.Where(r => r.TypeCode == 12 && r.Name.Equals(ServiceType, StringComparison.OrdinalIgnoreCase)).Select(r => r.Target).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string instance in instances)
            {
                var srv = all.FirstOrDefault(r => r.TypeCode == 33 && r.Name.Equals(instance, StringComparison.OrdinalIgnoreCase));
                if (srv == null) continue;
                // The host's own A record wins; else the address the SRV reply came from.
                string ip = all.FirstOrDefault(r => r.TypeCode == 1 && r.Name.Equals(srv.Target, StringComparison.OrdinalIgnoreCase))?.Data ?? srv.Source;
                if (string.IsNullOrEmpty(ip)) continue;
                var device = new Device { Instance = instance, Host = srv.Target, ApiPort = srv.Port, IP = ip };
                var txt = all.FirstOrDefault(r => r.TypeCode == 16 && r.Name.Equals(instance, StringComparison.OrdinalIgnoreCase));
                foreach (string entry in txt?.Txt ?? new List<string>())
                {
                    // A key without "=" is a flag with no value; the first copy of a key counts.
                    int split = entry.IndexOf('=');
                    string key = split < 0 ? entry : entry.Substring(0, split);
                    if (key.Length > 0) device.Txt.TryAdd(key, split < 0 ? "" : entry.Substring(split + 1));
                }
                devices.Add(device);
            }
            return devices;
        }
    }
}

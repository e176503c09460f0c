using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VBotScanDevice
{
    /// <summary>
    /// A host that answered the LAN Inventory sweep.
    /// </summary>
    internal sealed class LanHost
    {
        public string IP { get; init; } = "";
        public string HostName { get; set; } = "";
        public long ReplyTime { get; init; }
    }

    /// <summary>
    /// The LAN Inventory sweep, kept free of WPF so it runs without a window.
    /// </summary>
    internal static class LanScanner
    {
        /// <summary>
        /// The local IPv4 addresses of the adapters that are up, as MainWindow lists them.
        /// </summary>
        internal static List<string> LocalAddresses()
            => NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x.Address))
                .Select(x => x.Address.ToString()).ToList();

        /// <summary>
        /// Pings prefix + 1 to 254, 32 at a time with a 1-second timeout, then looks up the name of
        /// each host that answered. A cancelled sweep returns what it has. The lookup defaults to
        /// reverse DNS.
        /// </summary>
        internal static async Task<List<LanHost>> SweepAsync(string prefix, CancellationToken token, Action<int>? progress = null, Func<IPAddress, Task<string>>? lookup = null)
        {
            lookup ??= async address => (await Dns.GetHostEntryAsync(address)).HostName;
            var found = new SortedDictionary<int, LanHost>();
            int completed = 0;
            using var slots = new SemaphoreSlim(32);
            await Task.WhenAll(Enumerable.Range(1, 254).Select(async host =>
            {
                try { await slots.WaitAsync(token); }
                catch (OperationCanceledException) { return; }
                try
                {
                    using var ping = new Ping();
                    PingReply reply = await ping.SendPingAsync(IPAddress.Parse(prefix + host), TimeSpan.FromSeconds(1), null, null, token);
                    if (reply.Status == IPStatus.Success) lock (found) found[host] = new LanHost { IP = prefix + host, ReplyTime = reply.RoundtripTime };
                }
                catch (PingException) { }
                catch (OperationCanceledException) { }
                finally
                {
                    slots.Release();
                    progress?.Invoke(Interlocked.Increment(ref completed));
                }
            }));
            // Keyed by the last part, so the list is in numeric IP order.
            var hosts = found.Values.ToList();
            if (token.IsCancellationRequested) return hosts;
            await Task.WhenAll(hosts.Select(async host =>
            {
                try { host.HostName = await lookup(IPAddress.Parse(host.IP)); }
                catch (SocketException) { }
            }));
            return hosts;
        }
    }
}

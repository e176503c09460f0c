/*
 * Runs LanScanner.SweepAsync over the "127.0.0." prefix with a name resolver supplied by the test.
 * One test checks the order of the results, the names and the progress count; the other checks
 * that a token cancelled before the start yields nothing and never calls the resolver.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VBotScanDevice.Tests
{
    public class LanScannerTests
    {
        // Loopback only; the names come from the test, so no lookup leaves this machine.
        private static Task<string> Name(IPAddress address) => Task.FromResult("host-" + address.GetAddressBytes()[3]);

        [Fact]
        public async Task LoopbackSweepAnswersInIpOrder()
        {
            int reported = 0;
            // Progress callbacks may come from several tasks, so only the largest count seen is
            // kept.
            var hosts = await LanScanner.SweepAsync("127.0.0.", CancellationToken.None, done => Interlocked.Exchange(ref reported, Math.Max(reported, done)), Name);
            var local = hosts.First();
            Assert.Equal(("127.0.0.1", "host-1"), (local.IP, local.HostName));
            Assert.True(local.ReplyTime >= 0);
            var order = hosts.Select(h => int.Parse(h.IP.Split('.')[3])).ToList();
            // The results must be sorted by the last octet, whatever order the replies came in.
            Assert.Equal(order.OrderBy(n => n), order);
            // A full sweep must report 254 addresses done.
            Assert.Equal(254, reported);
        }

        [Fact]
        public async Task CancelledSweepStopsWithoutThrowing()
        {
            using var cancel = new CancellationTokenSource();
            cancel.Cancel();
            int calls = 0;
            // The token is cancelled before the call, so the sweep must return empty without
            // throwing and without resolving any name.
            var hosts = await LanScanner.SweepAsync("127.0.0.", cancel.Token, null, address => { Interlocked.Increment(ref calls); return Name(address); });
            Assert.Empty(hosts);
            Assert.Equal(0, calls);
        }
    }
}

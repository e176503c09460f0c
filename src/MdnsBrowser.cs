/*
 * Discovers services on the local network over multicast DNS. DiscoverAsync sends PTR and ANY
 * queries to the mDNS group for twelve seconds or until cancelled, reads the replies, and passes
 * each one to a Records cache. Query builds a packet with one question. Records.Parse reads every
 * record in a reply with the Name and U16 helpers and stores it as a Record, keyed by name, type,
 * data and sender. Names learned from replies are queried in later rounds, such as service types,
 * instances and SRV targets, so the search widens as answers arrive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace VBotScanDevice
{
    static class MdnsBrowser
    {
        /// <summary>
        /// A PTR query for this meta-name asks responders to list their service types; each type
        /// returned is queried in a later round.
        /// </summary>
        internal const string Enumeration = "_services._dns-sd._udp.local.";

        /// <summary>
        /// Looks for the first label that starts with an underscore, followed by _tcp or _udp and
        /// then local, and returns the name from that label on. For example, "My
        /// Printer._ipp._tcp.local." matches at index 1 and gives "_ipp._tcp.local.". It returns
        /// null when no such run exists.
        /// </summary>
        internal static string ServiceType(string name)
        {
            string[] parts = name.TrimEnd('.').Split('.');
            for (int i = 0; i + 2 < parts.Length; i++)
                if (parts[i].StartsWith("_") && (parts[i+1].Equals("_tcp",StringComparison.OrdinalIgnoreCase) || parts[i+1].Equals("_udp",StringComparison.OrdinalIgnoreCase)) && parts[i+2].Equals("local", StringComparison.OrdinalIgnoreCase))
                    return string.Join(".", parts.Skip(i)) + ".";
            return null;
        }

        /// <summary>
        /// Builds a DNS query: a 12-byte header with zero ID and flags, then the name as
        /// length-prefixed labels, a zero terminator, the two-byte type and class IN.
        /// </summary>
        internal static byte[] Query(string name, ushort type)
        {
            List<byte> p = new List<byte>(new byte[12]);
            // Byte 5 is the low byte of the question count, which is set to 1.
            p[5] = 1;
            var labels = new List<string>();
            var current = new StringBuilder();
            bool escape = false;
            // Undoes the backslash escapes added by Records.Name, so an escaped dot stays inside
            // its label instead of splitting it.
            foreach (char ch in name.TrimEnd('.'))
            {
                if (escape) { current.Append(ch); escape = false; }
                else if (ch == '\\') escape = true;
                else if (ch == '.') { labels.Add(current.ToString()); current.Clear(); }
                else current.Append(ch);
            }
            if (escape) throw new FormatException("Invalid escaped DNS name");
            labels.Add(current.ToString());
            foreach (string label in labels)
            {
                byte[] b = Encoding.UTF8.GetBytes(label);
                // An empty label, from "a..b" or from the root name ".", and any label over 63
                // bytes cannot be encoded.
                if (b.Length == 0 || b.Length > 63) throw new FormatException("Invalid query name");
                p.Add((byte)b.Length);
                p.AddRange(b);
            }
            // For example, type 255 appends 0, 0, 255, 0, 1: the end of the name, the big-endian
            // type, then class 1.
            p.AddRange(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
            return p.ToArray();
        }

        /// <summary>
        /// Runs on the thread pool. localIP chooses the interface used for multicast, the progress
        /// callback gets snapshots during the scan, and the returned task gives the final snapshot.
        /// </summary>
        internal static Task<List<Record>> DiscoverAsync(string localIP, System.Threading.CancellationToken token, Action<List<Record>> progress)
        {
            return Task.Run(async () =>
            {
                Records records = new Records();
                IPAddress local = IPAddress.Parse(localIP);
                IPAddress group = IPAddress.Parse("224.0.0.251");
                IPEndPoint destination = new IPEndPoint(group, 5353);
                UdpClient socket = new UdpClient(AddressFamily.InterNetwork);
                try
                {
                    // Shares port 5353 with any other responder on this host. ReuseAddress must be
                    // set before Bind.
                    socket.ExclusiveAddressUse = false;
                    socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
                    socket.JoinMulticastGroup(group, local);
                }
                catch (SocketException)
                {
                    socket.Dispose();
                    // If joining fails, falls back to an ephemeral port on the local address; this
                    // socket then receives only datagrams sent to that port.
                    socket = new UdpClient(new IPEndPoint(local, 0));
                }
                using (socket)
                {
                    socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                    // Sets the multicast TTL to 255, the value mDNS uses on its messages.
                    socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                    Stopwatch timer = Stopwatch.StartNew();
                    // Counts how many times each name has been sent, ignoring case, across the
                    // whole scan.
                    Dictionary<string, int> queried = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    Task<UdpReceiveResult> receive = null;
                    // Both timers start at zero, so the first pass sends queries and reports
                    // progress at once.
                    long nextQueries = 0, nextProgress = 0;
                    try
                    {
                        while (!token.IsCancellationRequested && timer.ElapsedMilliseconds < 12000)
                        {
                            if (timer.ElapsedMilliseconds >= nextQueries)
                            {
                                var queries = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase) { { Enumeration, 12 } };
                                foreach (string type in new[] { "_http._tcp.local.", "_https._tcp.local.", "_airplay._tcp.local.", "_raop._tcp.local.", "_googlecast._tcp.local.", "_hap._tcp.local.", "_ipp._tcp.local.", "_smb._tcp.local.", "_vbot-assistant._tcp.local.", "_esphomelib._tcp.local." })
                                {
                                    queries[type] = 12;
                                }
                                // Records already cached add names to query. Service types listed
                                // by the meta-query get PTR queries, while PTR targets (instances)
                                // and SRV targets (hosts) get ANY (255) queries.
                                foreach (var cached in records.Values.Values)
                                    if (cached.TypeCode == 12 && cached.Name.Equals(Enumeration, StringComparison.OrdinalIgnoreCase)) queries[cached.Target] = 12;
                                    else if (cached.TypeCode == 12 && cached.Target.Length > 0) queries[cached.Target] = 255;
                                    else if (cached.TypeCode == 33 && cached.Target.Length > 0) queries[cached.Target] = 255;
                                // A single round sends at most 512 names.
                                foreach (var query in queries.Take(512))
                                {
                                    token.ThrowIfCancellationRequested();
                                    int sent = queried.TryGetValue(query.Key, out int old) ? old : 0;
                                    // A round starts every 1.2 seconds, so each name is sent in at
                                    // most two rounds and then dropped.
                                    if (sent >= 2) continue;
                                    // A name learned from a peer may not encode (the root name, or a
                                    // label past 63 bytes), so it is skipped, not fatal to the scan.
                                    byte[] packet;
                                    // A name learned from a peer may not encode (for example the
                                    // root name, or a label longer than 63 bytes), so it is
                                    // skipped without ending the scan.
                                    try { packet = Query(query.Key, query.Value); }
                                    catch (FormatException) { continue; }
                                    await socket.SendAsync(packet, packet.Length, destination);
                                    // The count goes up only after the send completes.
                                    queried[query.Key] = sent + 1;
                                }
                                nextQueries = timer.ElapsedMilliseconds + 1200;
                            }
                            // A pending receive is kept from one pass to the next rather than
                            // started again, so no datagram is lost to an abandoned call.
                            if (receive == null) receive = socket.ReceiveAsync();
                            // Waits at most 100 ms, so the query and progress timers keep running
                            // when the network is quiet. A cancelled delay just ends the wait, and
                            // the loop condition then stops the scan.
                            if (await Task.WhenAny(receive, Task.Delay(100, token)) == receive)
                            {
                                UdpReceiveResult reply = await receive;
                                receive = null;
                                // Only replies sent from port 5353 are parsed.
                                if (reply.RemoteEndPoint.Port == 5353)
                                {
                                    // Parse stores records only after the whole packet has been
                                    // read, so a malformed packet adds nothing to the cache.
                                    try { records.Parse(reply.Buffer, reply.RemoteEndPoint.Address.ToString()); }
                                    catch (FormatException) { /* Malformed peer packet */ }
                                }
                            }
                            if (timer.ElapsedMilliseconds >= nextProgress)
                            {
                                // Passes a new list each time, so the callback can keep it while
                                // the cache changes. The Record objects are shared.
                                progress(records.Values.Values.ToList());
                                nextProgress = timer.ElapsedMilliseconds + 500;
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                    finally
                    {
                        socket.Close();
                        // Closing the socket ends any pending receive, which is then awaited so
                        // its exception is observed.
                        if (receive != null) { try { await receive; } catch (SocketException) { } catch (ObjectDisposedException) { } }
                    }
                }
                return records.Values.Values.ToList();
            });
        }

        /// <summary>
        /// Holds one resource record from a reply. Change notifications are raised only for Ttl and
        /// SeenAt.
        /// </summary>
        internal sealed class Record : INotifyPropertyChanged
        {
            uint ttl;
            DateTime seenAt;
            public ushort TypeCode { get; set; }
            public string Type
            {
                // Unlisted codes appear as "TYPE" plus the number, for example "TYPE13".
                get => TypeCode == 1 ? "A" : TypeCode == 28 ? "AAAA" : TypeCode == 12 ? "PTR" : TypeCode == 33 ? "SRV" : TypeCode == 16 ? "TXT" : TypeCode == 5 ? "CNAME" : TypeCode == 47 ? "NSEC" : "TYPE" + TypeCode;
            }
            public int Port { get; set; }
            public int Priority { get; set; }
            public int Weight { get; set; }
            public uint Ttl { get => ttl; set { ttl = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Ttl")); } }
            public bool CacheFlush { get; set; }
            public DateTime SeenAt { get => seenAt; set { seenAt = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SeenAt")); } }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Used to remove duplicates. SRV records add priority, weight and target with port;
            /// PTR and CNAME add the lowercased target; other types add the raw rdata as Base64.
            /// The same record from two senders is stored twice.
            /// </summary>
            public string Key => Name.ToLowerInvariant() + "|" + TypeCode + "|" + (TypeCode == 33 ? Priority + ":" + Weight + ":" + Data.ToLowerInvariant() : (TypeCode == 12 || TypeCode == 5) ? Data.ToLowerInvariant() : RawBase64) + "|" + Source;
            public string Name { get; set; } = "";
            public string Service { get; set; } = "";
            public string Data { get; set; } = "";
            public string Target { get; set; } = "";
            public List<string> Txt { get; set; } = new List<string>();
            public string RawBase64 { get; set; } = "";
            public string Source { get; set; } = "";
        }

        /// <summary>
        /// Caches records by Record.Key and holds at most 2048 entries.
        /// </summary>
        internal sealed class Records
        {
            internal readonly Dictionary<string, Record> Values = new Dictionary<string, Record>();

            /// <summary>
            /// Reads a big-endian 16-bit value with a bounds check; for example, bytes 0x01 0xBB
            /// give 443.
            /// </summary>
            internal static ushort U16(byte[] data, int offset)
            {
                if (offset < 0 || offset + 2 > data.Length) throw new FormatException("Truncated DNS record");
                return (ushort)((data[offset] << 8) | data[offset + 1]);
            }

            /// <summary>
            /// Decodes a name that may be compressed. When the call returns, offset is just past
            /// the name at the starting position: after the first pointer, or after the zero byte.
            /// </summary>
            internal static string Name(byte[] data, ref int offset)
            {
                var labels = new List<string>();
                var seen = new HashSet<int>();
                int end = -1, length = 0;
                while (true)
                {
                    // The seen set rejects pointer loops, and more than 128 steps counts as
                    // invalid.
                    if (offset < 0 || offset >= data.Length || !seen.Add(offset) || seen.Count > 128) throw new FormatException("Invalid DNS name");
                    int len = data[offset++];
                    if (len == 0) break;
                    // When the top two bits are set, this is a 14-bit pointer from the start of
                    // the message; for example, C0 0C points to offset 12.
                    if ((len & 0xc0) == 0xc0)
                    {
                        if (offset >= data.Length) throw new FormatException("Truncated DNS pointer");
                        int pointer = ((len & 0x3f) << 8) | data[offset++];
                        // Keeps only the position after the first pointer, because that is where
                        // the record continues.
                        if (end < 0) end = offset;
                        offset = pointer;
                    }
                    else
                    {
                        // The running length counts each label plus its length byte and rejects
                        // names over 254.
                        if (len > 63 || offset + len > data.Length || (length += len + 1) > 254) throw new FormatException("Invalid DNS label");
                        // Backslashes and dots inside a label are escaped, so the joined string
                        // stays unambiguous and Query can split it back.
                        labels.Add(Encoding.UTF8.GetString(data, offset, len).Replace("\\", "\\\\").Replace(".", "\\."));
                        offset += len;
                    }
                }
                offset = end < 0 ? offset : end;
                return string.Join(".", labels) + ".";
            }

            internal void Parse(byte[] data, string source)
            {
                // Ignores packets shorter than the header, packets longer than 16384 bytes, and
                // packets without the response bit, which includes queries echoed back by
                // multicast.
                if (data.Length < 12 || data.Length > 16384 || (data[2] & 0x80) == 0) return;
                // Answer, authority and additional counts are added together, and all three
                // sections are read the same way.
                int offset = 12, qd = U16(data, 4), records = U16(data, 6) + U16(data, 8) + U16(data, 10);
                if (qd > 256 || records > 2048) throw new FormatException("DNS record limit");
                // Skips each question. The U16 read only checks that the four bytes for type and
                // class exist.
                for (int i = 0; i < qd; i++) { Name(data, ref offset); _ = U16(data, offset + 2); offset += 4; }
                var parsed = new List<Record>();
                for (int i = 0; i < records; i++)
                {
                    string name = Name(data, ref offset);
                    ushort type = U16(data, offset), rawClass = U16(data, offset + 2);
                    // The TTL is built from two 16-bit halves.
                    uint ttl = ((uint)U16(data, offset + 4) << 16) | U16(data, offset + 6);
                    int rdlength = U16(data, offset + 8);
                    offset += 10;
                    int next = offset + rdlength, rdataOffset = offset;
                    if (next > data.Length) throw new FormatException("Truncated DNS data");
                    // The top bit of class is cache-flush. Records whose class is not IN are
                    // skipped.
                    if ((rawClass & 0x7fff) != 1) { offset = next; continue; }
                    byte[] raw = data.Skip(offset).Take(rdlength).ToArray();
                    var record = new Record { Name = name, TypeCode = type, Ttl = ttl, CacheFlush = (rawClass & 0x8000) != 0, Source = source, SeenAt = DateTime.Now, RawBase64 = Convert.ToBase64String(raw) };
                    // An A or AAAA record with the wrong length falls through to the hex dump
                    // below.
                    if (type == 1 && rdlength == 4 || type == 28 && rdlength == 16) record.Data = new IPAddress(raw).ToString();
                    else if (type == 12 || type == 5) record.Data = record.Target = Name(data, ref rdataOffset);
                    else if (type == 33)
                    {
                        // Six fixed bytes plus at least one byte of name.
                        if (rdlength < 7) throw new FormatException("Truncated SRV record");
                        record.Priority = U16(data, rdataOffset); record.Weight = U16(data, rdataOffset + 2); record.Port = U16(data, rdataOffset + 4); rdataOffset += 6;
                        record.Target = Name(data, ref rdataOffset);
                        record.Data = record.Target + ":" + record.Port;
                    }
                    else if (type == 16)
                    {
                        // Reads a series of length-prefixed strings. Empty rdata gives an empty
                        // list and empty Data.
                        while (rdataOffset < next)
                        {
                            int len = data[rdataOffset++];
                            if (rdataOffset + len > next) throw new FormatException("Truncated TXT record");
                            record.Txt.Add(Encoding.UTF8.GetString(data, rdataOffset, len));
                            rdataOffset += len;
                        }
                        record.Data = string.Join(" | ", record.Txt);
                    }
                    else record.Data = BitConverter.ToString(raw).Replace("-", " ");
                    // Catches a name inside PTR, CNAME or SRV rdata that ran past rdlength.
                    if (rdataOffset > next) throw new FormatException("DNS data overrun");
                    // For example, a PTR owned by "_ipp._tcp.local." takes its Service from the
                    // owner name.
                    record.Service = ServiceType(name) ?? ServiceType(record.Target) ?? "";
                    parsed.Add(record);
                    offset = next;
                }
                // A TTL of 0 means goodbye and removes the matching entry. When the cache is full,
                // new keys are dropped and existing ones are still updated.
                foreach (var record in parsed)
                {
                    string key = record.Key;
                    if (record.Ttl == 0) Values.Remove(key);
                    else if (Values.Count < 2048 || Values.ContainsKey(key)) Values[key] = record;
                }
            }
        }
    }
}

/*
 * Builds raw DNS response bytes for the mDNS tests. Add appends answer records to a body and
 * counts them, and Bytes puts a 12-byte header carrying that count in front.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VBotScanDevice.Tests
{
    /// <summary>
    /// Builds DNS messages byte by byte, as an mDNS responder would send them.
    /// </summary>
    internal sealed class DnsPacket
    {
        private readonly List<byte> body = new();
        private int answers;
        private readonly bool reply;

        internal DnsPacket(bool reply = true) => this.reply = reply;

        /// <summary>
        /// Each label is written as a length byte and its UTF-8 bytes, with a zero byte at the end:
        /// ("vbot-pi", "local") becomes 7 "vbot-pi" 5 "local" 0.
        /// </summary>
        internal static byte[] Name(params string[] labels)
            => labels.SelectMany(l => new[] { (byte)Encoding.UTF8.GetByteCount(l) }.Concat(Encoding.UTF8.GetBytes(l))).Append((byte)0).ToArray();

        internal static byte[] Txt(params string[] entries)
            => entries.SelectMany(e => new[] { (byte)Encoding.UTF8.GetByteCount(e) }.Concat(Encoding.UTF8.GetBytes(e))).ToArray();

        /// <summary>
        /// Priority and weight are zero, and the port is big-endian: 5002 becomes 0x13, 0x8A.
        /// </summary>
        internal static byte[] Srv(int port, byte[] target) => new byte[] { 0, 0, 0, 0, (byte)(port >> 8), (byte)port }.Concat(target).ToArray();

        internal DnsPacket Add(byte[] name, ushort type, byte[] data, uint ttl = 120)
        {
            body.AddRange(name);
            // Type, then class IN with the top bit set (the mDNS cache-flush bit), then a 32-bit
            // big-endian TTL and a 16-bit data length.
            body.AddRange(new[] { (byte)(type >> 8), (byte)type, (byte)0x80, (byte)1, (byte)(ttl >> 24), (byte)(ttl >> 16), (byte)(ttl >> 8), (byte)ttl, (byte)(data.Length >> 8), (byte)data.Length });
            body.AddRange(data);
            answers++;
            return this;
        }

        /// <summary>
        /// Byte 2 is 0x84 for a reply (response and authoritative bits) and 0 for a query; bytes 6
        /// and 7 hold the answer count.
        /// </summary>
        internal byte[] Bytes()
            => new byte[] { 0, 0, (byte)(reply ? 0x84 : 0), 0, 0, 0, (byte)(answers >> 8), (byte)answers, 0, 0, 0, 0 }.Concat(body).ToArray();
    }
}

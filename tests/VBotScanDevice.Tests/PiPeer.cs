using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VBotScanDevice.Tests
{
    /// <summary>
    /// The Pi side of BTwifiSet, written from the protocol notes: it builds the information value,
    /// decrypts what the client writes (dropping a counter that does not rise) and frames replies.
    /// </summary>
    internal sealed class PiPeer
    {
        private readonly byte[]? key;
        private readonly bool locked;
        private readonly Dictionary<uint, ulong> lastCounter = new();
        private ulong counter = 41;
        internal static readonly byte[] Id = SHA256.HashData(Encoding.UTF8.GetBytes("pi-serial"));
        internal ulong LastCounter { get; private set; }
        internal uint LastClient { get; private set; }

        internal PiPeer(string? password, bool locked)
        {
            key = password == null ? null : SHA256.HashData(Encoding.UTF8.GetBytes(password));
            this.locked = locked;
        }

        internal byte[] Info()
        {
            if (key == null) return Encoding.ASCII.GetBytes("NoPassword");
            byte[] head = locked ? Encoding.ASCII.GetBytes("LOCK") : Array.Empty<byte>();
            return head.Concat(Nonce(counter, 0)).Concat(Id).ToArray();
        }

        /// <summary>
        /// The text the client wrote, or null when the Pi drops it for an old counter.
        /// </summary>
        internal string? Receive(byte[] written, bool encrypted)
        {
            if (!encrypted) return Encoding.UTF8.GetString(written);
            ulong sent = BitConverter.ToUInt64(written, 0);
            uint client = BitConverter.ToUInt32(written, 8);
            if (lastCounter.TryGetValue(client, out ulong last) && sent <= last) return null;
            lastCounter[client] = LastCounter = sent;
            LastClient = client;
            return Encoding.UTF8.GetString(Crypt(written[..12], written[12..], false));
        }

        /// <summary>
        /// One notification: U+001E, then the text; encrypted as 0x1D + nonce + ciphertext.
        /// </summary>
        internal byte[] Notify(string text, bool encrypted) => Frame(Encoding.UTF8.GetBytes("\u001e" + text), encrypted);

        /// <summary>
        /// A long JSON reply in parts of at most 130 bytes, cut by bytes, not characters.
        /// </summary>
        internal List<byte[]> NotifyMulti(string target, int number, string json, bool encrypted)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            var chunks = body.Chunk(130).ToList();
            return chunks.Select((chunk, i) => Frame(Encoding.ASCII.GetBytes($"\u001emulti{target}:{number}|{i + 1}|{chunks.Count}|").Concat(chunk).ToArray(), encrypted)).ToList();
        }

        private byte[] Frame(byte[] plain, bool encrypted)
        {
            if (!encrypted) return plain;
            byte[] nonce = Nonce(++counter, 0);
            return new byte[] { 0x1d }.Concat(nonce).Concat(Crypt(nonce, plain, true)).ToArray();
        }

        private static byte[] Nonce(ulong value, uint client) => BitConverter.GetBytes(value).Concat(BitConverter.GetBytes(client)).ToArray();

        private byte[] Crypt(byte[] nonce, byte[] data, bool encrypt)
        {
            using var aes = Aes.Create();
            aes.Key = key!;
            byte[] iv = nonce.Concat(new byte[4]).ToArray();
            return encrypt ? aes.EncryptCbc(data, iv) : aes.DecryptCbc(data, iv);
        }
    }
}

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VBotScanDevice
{
    /// <summary>
    /// The BTwifiSet wire format: the information characteristic, AES-256-CBC while locked, the
    /// U+001E framing and multi-part replies. No Bluetooth types, so it runs anywhere.
    /// </summary>
    internal sealed class BtWifiProtocol
    {
        internal static bool English { get; set; }
        internal static string Text(string vi, string en) => English ? en : vi;
        internal static readonly Guid ServiceId = new("fda661b6-4ad0-4d5d-b82d-13ac464300ce");
        internal static readonly Guid DataId = new("e622b297-6bfe-4f35-938e-39abfb697ac3");
        internal static readonly Guid InfoId = new("62d77092-41bb-49a7-8e8f-dc254767e3bf");
        internal static readonly Guid VBotCapabilityId = new("446845bd-ab15-437d-92c0-a4493ec1e0af");
        private const char Separator = '\u001e';
        private const byte EncryptedMark = 0x1d;
        private byte[]? key;
        private readonly byte[] clientId = new byte[4];
        private ulong counter;
        // Parts of unfinished multi-part replies, by target and message number.
        private readonly Dictionary<string, SortedDictionary<int, byte[]>> parts = new();
        internal bool Locked { get; private set; }
        internal string DeviceId { get; private set; } = "";

        internal void Initialize(byte[] info, string password)
        {
            // The object outlives a connection, so nothing from the previous Pi may remain.
            key = null; Locked = false; DeviceId = ""; parts.Clear();
            if (Encoding.ASCII.GetString(info) == "NoPassword") return;
            bool locked = info.Length == 48 && Encoding.ASCII.GetString(info, 0, 4) == "LOCK";
            if (!locked && info.Length != 44) throw new FormatException(Text("Thông tin BTwifiSet không hợp lệ.", "Invalid BTwifiSet information."));
            DeviceId = Convert.ToHexString(info, info.Length - 32, 32).ToLowerInvariant();
            if (!locked) return;
            if (string.IsNullOrEmpty(password)) throw new InvalidOperationException(Text("Raspberry Pi đã khóa BTwifiSet. Nhập mật khẩu BTwifiSet rồi kết nối lại.", "BTwifiSet on the Raspberry Pi is locked. Enter the BTwifiSet password and connect again."));
            EnableEncryption(password);
        }

        internal void EnableEncryption(string password)
        {
            key = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            // A fresh identifier per connection starts its own counter on the Pi; zero is avoided.
            do RandomNumberGenerator.Fill(clientId); while (clientId.All(b => b == 0));
            counter = 0;
            Locked = true;
        }

        internal byte[] Encode(string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            if (key == null) return plain;
            byte[] nonce = new byte[12];
            BinaryPrimitives.WriteUInt64LittleEndian(nonce, ++counter);
            clientId.CopyTo(nonce, 8);
            return nonce.Concat(Crypt(nonce, plain, true)).ToArray();
        }

        /// <summary>
        /// Returns "target:message", or null while a multi-part reply still misses parts.
        /// </summary>
        internal string? Decode(byte[] value)
        {
            byte[] plain = value;
            if (value.Length > 0 && value[0] == EncryptedMark)
            {
                if (key == null || value.Length < 13) throw new InvalidOperationException(Text("Nhận được dữ liệu mã hóa khi chưa có mật khẩu BTwifiSet.", "Encrypted data arrived without a BTwifiSet password."));
                byte[] nonce = value[1..13];
                plain = Crypt(nonce, value.AsSpan(13), false);
            }
            // A wrong key can still leave valid padding, so the framing is checked as well.
            if (plain.Length == 0 || plain[0] != (byte)Separator) throw new FormatException(Text("Phản hồi BTwifiSet không hợp lệ.", "Invalid BTwifiSet reply."));
            string text = Encoding.UTF8.GetString(plain, 1, plain.Length - 1);
            if (!text.StartsWith("multi", StringComparison.Ordinal)) return text;
            // multi<target>:<number>|<part>|<parts>|<chunk>; chunks are joined as bytes, since a
            // part boundary may fall inside a UTF-8 character.
            int colon = Array.IndexOf(plain, (byte)':');
            int first = colon < 0 ? -1 : Array.IndexOf(plain, (byte)'|', colon);
            int second = first < 0 ? -1 : Array.IndexOf(plain, (byte)'|', first + 1);
            int third = second < 0 ? -1 : Array.IndexOf(plain, (byte)'|', second + 1);
            if (third < 0 || !int.TryParse(Encoding.ASCII.GetString(plain, first + 1, second - first - 1), out int part)
                || !int.TryParse(Encoding.ASCII.GetString(plain, second + 1, third - second - 1), out int total) || part < 1 || part > total)
                throw new FormatException(Text("Phản hồi nhiều phần không hợp lệ.", "Invalid multi-part reply."));
            string target = Encoding.ASCII.GetString(plain, 6, colon - 6);
            string id = target + ":" + Encoding.ASCII.GetString(plain, colon + 1, first - colon - 1);
            if (!parts.TryGetValue(id, out var received)) parts[id] = received = new SortedDictionary<int, byte[]>();
            received[part] = plain[(third + 1)..];
            if (received.Count < total) return null;
            parts.Remove(id);
            return target + ":" + Encoding.UTF8.GetString(received.Values.SelectMany(chunk => chunk).ToArray());
        }

        /// <summary>
        /// The raw request: SSID alone joins a saved network, "NONE" marks an open one.
        /// </summary>
        internal static string ConnectionRequest(string ssid, string password, bool saved)
        {
            if (string.IsNullOrEmpty(ssid) || Encoding.UTF8.GetByteCount(ssid) > 32 || ssid.Contains(Separator))
                throw new ArgumentException(Text("SSID phải có từ 1 đến 32 byte UTF-8 và không chứa ký tự điều khiển U+001E.", "The SSID must be 1 to 32 UTF-8 bytes without the U+001E control character."), nameof(ssid));
            if (password.Contains(Separator)) throw new ArgumentException(Text("Mật khẩu Wi-Fi chứa ký tự không hợp lệ.", "The Wi-Fi password holds an invalid character."), nameof(password));
            if (saved) return ssid;
            return ssid + Separator + (password.Length == 0 ? "NONE" : password);
        }

        /// <summary>
        /// AES-256-CBC with PKCS7; the IV is the 12-byte nonce followed by four zero bytes.
        /// </summary>
        private byte[] Crypt(byte[] nonce, ReadOnlySpan<byte> data, bool encrypt)
        {
            using var aes = Aes.Create();
            aes.Key = key!;
            byte[] iv = nonce.Concat(new byte[4]).ToArray();
            return encrypt ? aes.EncryptCbc(data, iv) : aes.DecryptCbc(data, iv);
        }
    }
}

using System;

namespace VBotScanDevice
{
    /// <summary>
    /// One Wi-Fi network as BTwifiSet reports it: signal, secured, saved and connected digits,
    /// then the SSID, e.g. "4101Home". "0000" alone means no network.
    /// </summary>
    internal sealed class BleWifiNetwork
    {
        public string Ssid { get; private init; } = "";
        public int Signal { get; private init; }
        private bool Secured { get; init; }
        public bool Saved { get; private init; }
        public bool Connected { get; private init; }
        public string Security => Secured ? BtWifiProtocol.Text("Có mật khẩu", "Secured") : BtWifiProtocol.Text("Mạng mở", "Open");
        public string State => Connected ? BtWifiProtocol.Text("Đang kết nối", "Connected") : Saved ? BtWifiProtocol.Text("Đã lưu trên Pi", "Saved on Pi") : BtWifiProtocol.Text("Chưa lưu", "Not saved");

        internal static BleWifiNetwork Parse(string ap)
        {
            // Anything shorter than the four flag digits carries no network; it is dropped by its
            // empty SSID.
            if (ap.Length < 4 || !char.IsAsciiDigit(ap[0])) return new BleWifiNetwork();
            return new BleWifiNetwork { Signal = ap[0] - '0', Secured = ap[1] == '1', Saved = ap[2] == '1', Connected = ap[3] == '1', Ssid = ap.Substring(4) };
        }
    }
}

namespace VBotScanDevice
{
    internal sealed partial class BtWifiClient
    {
        /// <summary>
        /// Drops the link and everything learned from it, so a later connect to another Pi starts
        /// clean. Safe to call when nothing is connected.
        /// </summary>
        internal void Disconnect()
        {
            if (data != null) data.ValueChanged -= ValueChanged;
            if (device != null) device.ConnectionStatusChanged -= ConnectionChanged;
            service?.Dispose();
            session?.Dispose();
            device?.Dispose();
            service = null;
            session = null;
            device = null;
            data = null;
            SupportsAdmin = false;
            FullName = "";
        }
    }
}

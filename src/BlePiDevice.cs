using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace VBotScanDevice
{
    /// <summary>
    /// A Raspberry Pi that advertises the BTwifiSet service. The device grid binds Name, Mac, Rssi
    /// and IsSelected.
    /// </summary>
    internal sealed class BlePiDevice : INotifyPropertyChanged
    {
        private string name = "";
        private int rssi;
        private bool isSelected;
        public event PropertyChangedEventHandler? PropertyChanged;
        public ulong Address { get; init; }
        public string Mac => string.Join(":", Enumerable.Range(0, 6).Select(i => ((Address >> (40 - 8 * i)) & 0xff).ToString("X2")));
        public string Name { get => name; set => Set(ref name, value); }
        public int Rssi { get => rssi; set => Set(ref rssi, value); }
        public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
        /// <summary>
        /// Set once the Pi reported its full name, so later advertisements no longer rename it.
        /// </summary>
        public bool HasFullName { get; set; }

        private void Set<T>(ref T field, T value, [CallerMemberName] string property = "")
        {
            // Only real changes are raised: the selection handler reacts to every IsSelected event.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}

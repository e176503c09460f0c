using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VBotScanDevice
{
    /// <summary>
    /// What the "Name / Favorite" dialog edits and what DeviceInventory.Merge matches on.
    /// </summary>
    internal interface ISavedDevice
    {
        string DeviceId { get; set; }
        string IP { get; }
        string Alias { get; set; }
        bool Favorite { get; set; }
        bool SeenInScan { get; set; }
        string LastSeen { get; set; }
    }

    /// <summary>
    /// What a server row and a client row share: identity, what the user set and the scan state.
    /// </summary>
    public abstract class SavedDevice : ISavedDevice
    {
        public int Number { get; set; }
        public string DeviceId { get; set; } = "";
        public string IP { get; set; } = "";
        public int Port { get; set; }
        public string DetectionSource { get; set; } = "";
        public string Status { get; set; } = "";
        public string RawJson { get; set; } = "";
        public string Alias { get; set; } = "";
        public bool Favorite { get; set; }
        public bool SeenInScan { get; set; }
        public string LastSeen { get; set; } = "";
    }

    public sealed class ServerDevice : SavedDevice
    {
        public string UserName { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string ProgramReleaseDate { get; set; } = "";
        public string InterfaceReleaseDate { get; set; } = "";
    }

    public sealed class ClientDevice : SavedDevice
    {
        public string ClientName { get; set; } = "";
        public string Version { get; set; } = "";
        public string ChipModel { get; set; } = "";
        public string WifiName { get; set; } = "";
        public bool WifiConnected { get; set; }
        public bool WebSocketConnected { get; set; }
        // An HTTP hit never sets this; only rows known from mDNS alone set it false.
        public bool ApiConfirmed { get; set; } = true;
    }

    /// <summary>
    /// The saved server and client lists, as JSON beside the settings.
    /// </summary>
    internal sealed class DeviceInventory
    {
        private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
        public List<ServerDevice>? Servers { get; set; } = new();
        public List<ClientDevice>? Clients { get; set; } = new();
        private static string FilePath => Path.Combine(AppSettings.Folder, "devices.json");

        /// <summary>
        /// A missing file is an empty inventory; a damaged one throws for the caller to report.
        /// </summary>
        internal static DeviceInventory Load()
            => File.Exists(FilePath) ? JsonSerializer.Deserialize<DeviceInventory>(File.ReadAllText(FilePath)) ?? new DeviceInventory() : new DeviceInventory();

        internal static void Save(IEnumerable<ServerDevice> servers, IEnumerable<ClientDevice> clients)
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new DeviceInventory { Servers = servers.ToList(), Clients = clients.ToList() }, Indented));
        }

        /// <summary>
        /// The scanned device takes the place of the saved one with the same id, else the same IP,
        /// and keeps what the user set; an unknown device is appended.
        /// </summary>
        internal static void Merge<T>(IList<T> list, T scanned) where T : ISavedDevice
        {
            int index = scanned.DeviceId.Length > 0 ? IndexOf(list, d => d.DeviceId == scanned.DeviceId) : -1;
            if (index < 0) index = IndexOf(list, d => d.IP == scanned.IP);
            scanned.SeenInScan = true;
            scanned.LastSeen = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (index < 0) { list.Add(scanned); return; }
            T saved = list[index];
            scanned.Alias = saved.Alias;
            scanned.Favorite = saved.Favorite;
            if (scanned.DeviceId.Length == 0) scanned.DeviceId = saved.DeviceId;
            list[index] = scanned;
        }

        private static int IndexOf<T>(IList<T> list, Func<T, bool> match)
        {
            for (int i = 0; i < list.Count; i++) if (match(list[i])) return i;
            return -1;
        }
    }
}

using System;
using System.IO;
using System.Text.Json;

namespace VBotScanDevice
{
    /// <summary>
    /// The window's saved choices, as JSON in the user's application-data folder.
    /// </summary>
    internal sealed class AppSettings
    {
        private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
        public string Language { get; set; } = "vi";
        public string Subnet { get; set; } = "";
        public string ServerPorts { get; set; } = "5002";
        public string ClientPorts { get; set; } = "80";
        public bool MdnsOnly { get; set; }
        // Off every screen, so RestoreWindowPlacement keeps the first start centred.
        public int WindowX { get; set; } = int.MinValue;
        public int WindowY { get; set; } = int.MinValue;
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public bool Maximized { get; set; }
        internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VBotScanDevice");
        private static string FilePath => Path.Combine(Folder, "settings.json");

        /// <summary>
        /// Runs in a field initializer of the window, so a missing or damaged file gives the
        /// defaults instead of an exception.
        /// </summary>
        internal static AppSettings Load()
        {
            try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
            catch (Exception) { return new AppSettings(); }
        }

        internal void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Indented));
        }
    }
}

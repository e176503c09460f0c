/*
 * Each test points the config root at its own new temporary folder through XDG_CONFIG_HOME.
 * AppSettings and DeviceInventory then read and write settings.json and devices.json under a
 * VBotScanDevice folder there. Dispose puts the variable back and deletes the folder. The tests
 * cover default settings, a settings round trip, damaged files, and the merge rules that keep what
 * the user set while taking scan results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace VBotScanDevice.Tests
{
    /// <summary>
    /// The application-data folder follows XDG_CONFIG_HOME here; it points at a fresh temporary
    /// folder for each test, and the tests of this class run one at a time.
    /// </summary>
    public class SavedStateTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits without dashes, so each test instance gets its own
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "vbot-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The value from before the test, restored in Dispose; null there removes the variable
        /// again.
        /// </summary>
        private readonly string? previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SavedStateTests()
        {
            // GetFolderPath answers "" for a folder that does not exist.
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void SettingsDefaultThenRoundTrip()
        {
            var defaults = AppSettings.Load();
            // Defaults: language "vi", an empty subnet, ports "5002" and "80", no saved size, not
            // maximized.
            Assert.Equal(("vi", "", "5002", "80", 0, 0, false), (defaults.Language, defaults.Subnet, defaults.ServerPorts, defaults.ClientPorts, defaults.WindowWidth, defaults.WindowHeight, defaults.Maximized));
            // The window only restores a position inside the virtual screen, which may start below zero.
            Assert.True(defaults.WindowX < -100000 && defaults.WindowY < -100000);

            defaults.Language = "en"; defaults.Subnet = "10.0.0."; defaults.WindowX = 40; defaults.Maximized = true;
            defaults.Save();
            Assert.True(File.Exists(Path.Combine(folder, "VBotScanDevice", "settings.json")));
            var loaded = AppSettings.Load();
            // Only the changed fields are checked after Save and Load.
            Assert.Equal(("en", "10.0.0.", 40, true), (loaded.Language, loaded.Subnet, loaded.WindowX, loaded.Maximized));
        }

        [Fact]
        public void DamagedSettingsGiveDefaults()
        {
            Directory.CreateDirectory(Path.Combine(folder, "VBotScanDevice"));
            File.WriteAllText(Path.Combine(folder, "VBotScanDevice", "settings.json"), "{ not json");
            // Damaged settings must fall back to the defaults rather than throw.
            Assert.Equal("5002", AppSettings.Load().ServerPorts);
        }

        [Fact]
        public void InventorySavesAndLoads()
        {
            // With no file yet, Load must give an empty, non-null server list.
            Assert.Empty(DeviceInventory.Load().Servers!);
            DeviceInventory.Save(new[] { new ServerDevice { DeviceId = "s1", IP = "192.168.1.5", Alias = "Bếp", Favorite = true } },
                new[] { new ClientDevice { IP = "192.168.1.6", Port = 8080, ApiConfirmed = false } });
            var loaded = DeviceInventory.Load();
            var server = Assert.Single(loaded.Servers!);
            var client = Assert.Single(loaded.Clients!);
            Assert.Equal(("s1", "192.168.1.5", "Bếp", true), (server.DeviceId, server.IP, server.Alias, server.Favorite));
            Assert.Equal((8080, false), (client.Port, client.ApiConfirmed));

            File.WriteAllText(Path.Combine(folder, "VBotScanDevice", "devices.json"), "[1,");
            // Unlike the settings, a damaged device file must make Load throw.
            Assert.ThrowsAny<Exception>(() => DeviceInventory.Load());
        }

        [Fact]
        public void MergeByIdKeepsWhatTheUserSet()
        {
            var list = new List<ServerDevice> { new() { DeviceId = "a", IP = "192.168.1.5", Alias = "Bếp", Favorite = true }, new() { DeviceId = "b", IP = "192.168.1.9" } };
            var scanned = new ServerDevice { DeviceId = "a", IP = "192.168.1.9", Status = "Online" };
            // The scanned entry matches "a" by DeviceId even though its IP now equals the IP of
            // entry "b".
            DeviceInventory.Merge(list, scanned);
            Assert.Equal(2, list.Count);
            // The scanned object must replace the stored one at the same index and take over the
            // user's Alias and Favorite, while keeping its new IP.
            Assert.Same(scanned, list[0]);
            Assert.Equal(("192.168.1.9", "Bếp", true, true), (list[0].IP, list[0].Alias, list[0].Favorite, list[0].SeenInScan));
            Assert.True(DateTime.TryParse(list[0].LastSeen, out _));
            // An entry not found in the scan keeps an empty LastSeen.
            Assert.Equal("", list[1].LastSeen);
        }

        [Fact]
        public void MergeByIpOrAppend()
        {
            var list = new List<ClientDevice> { new() { DeviceId = "c1", IP = "192.168.1.7", Alias = "Phòng ngủ" } };
            // Without a DeviceId the entry matches by IP; the stored id and alias must stay, and
            // the scanned ClientName is taken.
            DeviceInventory.Merge(list, new ClientDevice { IP = "192.168.1.7", ClientName = "esp" });
            Assert.Equal(("c1", "Phòng ngủ", "esp"), (list[0].DeviceId, list[0].Alias, list[0].ClientName));
            // Neither the id nor the IP is known, so the device is appended, marked as seen in the
            // scan, with an empty alias.
            DeviceInventory.Merge(list, new ClientDevice { DeviceId = "c2", IP = "192.168.1.8" });
            Assert.Equal(2, list.Count);
            Assert.True(list[1].SeenInScan);
            Assert.Equal("", list[1].Alias);
        }
    }
}

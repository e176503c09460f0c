using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VBotScanDevice {
    /// <summary>LAN Inventory tab: the hosts of a local /24 that answer a ping.</summary>
    sealed class LanInventoryControl : ScanTabControl {
        readonly ObservableCollection<LanHost> hosts = new ObservableCollection<LanHost>();
        readonly ProgressBar progress = new ProgressBar { Height = 16, Maximum = 254, Margin = new Thickness(4) };
        bool swept;

        internal LanInventoryControl(bool english) : base(english) {
            DockPanel.SetDock(progress, Dock.Top); page.Children.Add(progress);
            page.Children.Add(grid);
            grid.ItemsSource = hosts;
            foreach (string path in new[] { "IP", "HostName", "ReplyTime" }) grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(path), Width = path == "HostName" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(160) });
            ApplyLanguage();
        }

        protected override async Task RunAsync(string ip, CancellationToken token) {
            swept = true;
            hosts.Clear(); progress.Value = 0;
            // Progress arrives from the ping tasks, off the UI thread.
            var found = await LanScanner.SweepAsync(string.Join(".", ip.Split('.').Take(3)) + ".", token,
                done => { if (!closed && !Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(() => { if (IsCurrent(token)) progress.Value = done; })); });
            if (!closed) foreach (LanHost host in found) hosts.Add(host);
        }
        protected override string PhaseText(string phase) {
            return phase == "running" ? L("Đang quét…", "Scanning…") : phase == "done" ? L($"{hosts.Count} thiết bị trả lời", $"{hosts.Count} hosts answered")
                : phase == "stopped" ? L($"Đã dừng - {hosts.Count} thiết bị trả lời", $"Stopped - {hosts.Count} hosts answered") : L("Sẵn sàng", "Ready");
        }

        /// <summary>The window calls this each time the tab is shown or left; the first showing starts a sweep.</summary>
        internal override void SetActive(bool value) {
            if (value && !swept) Run();
            base.SetActive(value);
        }
        protected override void ApplyLanguage() {
            ApplyFrameLanguage(L("Quét", "Scan"), new[] { L("Địa chỉ IP", "IP Address"), L("Tên máy", "Host Name"), L("Thời gian phản hồi (ms)", "Reply Time (ms)") });
        }
    }
}

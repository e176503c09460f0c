using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VBotScanDevice {
    /// <summary>LAN Inventory tab: the hosts of a local /24 that answer a ping.</summary>
    sealed class LanInventoryControl : UserControl, IDisposable {
        readonly ObservableCollection<LanHost> hosts = new ObservableCollection<LanHost>();
        readonly TextBlock addressLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
        readonly ComboBox address = new ComboBox { Width = 200, Margin = new Thickness(4) };
        readonly Button scan = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4) };
        readonly Button stop = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4), IsEnabled = false };
        readonly ProgressBar progress = new ProgressBar { Height = 16, Maximum = 254, Margin = new Thickness(4) };
        readonly TextBlock status = new TextBlock { Margin = new Thickness(4) };
        readonly DataGrid grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(4) };
        CancellationTokenSource? sweep;
        bool english, swept, closed;
        /// <summary>Kept so SetLanguage can redraw the status line: ready, scanning, done, stopped, error or none.</summary>
        string phase = "ready", detail = "";
        string L(string vi, string en) => english ? en : vi;

        internal LanInventoryControl(bool english) {
            this.english = english;
            DockPanel page = new DockPanel { Margin = new Thickness(10) };
            Content = page;
            WrapPanel top = new WrapPanel(); DockPanel.SetDock(top, Dock.Top); page.Children.Add(top);
            top.Children.Add(addressLabel); top.Children.Add(address); top.Children.Add(scan); top.Children.Add(stop);
            DockPanel.SetDock(progress, Dock.Top); page.Children.Add(progress);
            DockPanel.SetDock(status, Dock.Top); page.Children.Add(status);
            page.Children.Add(grid);
            grid.ItemsSource = hosts;
            foreach (string path in new[] { "IP", "HostName", "ReplyTime" }) grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(path), Width = path == "HostName" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(160) });
            foreach (string ip in LanScanner.LocalAddresses()) address.Items.Add(ip);
            if (address.Items.Count > 0) address.SelectedIndex = 0;
            scan.Click += (s, e) => Scan();
            stop.Click += (s, e) => sweep?.Cancel();
            ApplyLanguage();
        }

        async void Scan() {
            if (sweep != null) return;
            if (address.SelectedItem is not string ip) { SetPhase("none"); return; }
            swept = true;
            CancellationTokenSource current = sweep = new CancellationTokenSource();
            hosts.Clear(); progress.Value = 0; SetBusy(true); SetPhase("scanning");
            try {
                // Progress arrives from the ping tasks, off the UI thread.
                var found = await LanScanner.SweepAsync(string.Join(".", ip.Split('.').Take(3)) + ".", current.Token,
                    done => { if (!closed && !Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(() => { if (!closed) progress.Value = done; })); });
                if (closed) return;
                foreach (LanHost host in found) hosts.Add(host);
                SetPhase(current.IsCancellationRequested ? "stopped" : "done");
            } catch (Exception error) {
                if (!closed) SetPhase("error", error.Message);
            } finally {
                current.Dispose(); sweep = null;
                if (!closed) SetBusy(false);
            }
        }
        void SetBusy(bool busy) { scan.IsEnabled = address.IsEnabled = !busy; stop.IsEnabled = busy; }
        void SetPhase(string value, string text = "") { phase = value; detail = text; ShowStatus(); }
        void ShowStatus() {
            status.Text = phase == "scanning" ? L("Đang quét…", "Scanning…") : phase == "done" ? L($"{hosts.Count} thiết bị trả lời", $"{hosts.Count} hosts answered")
                : phase == "stopped" ? L($"Đã dừng - {hosts.Count} thiết bị trả lời", $"Stopped - {hosts.Count} hosts answered") : phase == "error" ? L("Lỗi: ", "Error: ") + detail
                : phase == "none" ? L("Không tìm thấy card mạng IPv4 đang hoạt động.", "No active IPv4 network adapter was found.") : L("Sẵn sàng", "Ready");
        }

        /// <summary>The window calls this each time the tab is shown or left; the first showing starts a sweep.</summary>
        internal void SetActive(bool value) {
            if (value && !swept) Scan();
            else if (!value) sweep?.Cancel();
        }
        internal void SetLanguage(bool useEnglish) { english = useEnglish; ApplyLanguage(); }
        void ApplyLanguage() {
            addressLabel.Text = L("Card mạng", "Network"); scan.Content = L("Quét", "Scan"); stop.Content = L("Dừng", "Stop");
            grid.Columns[0].Header = L("Địa chỉ IP", "IP Address"); grid.Columns[1].Header = L("Tên máy", "Host Name"); grid.Columns[2].Header = L("Thời gian phản hồi (ms)", "Reply Time (ms)");
            ShowStatus();
        }
        public void Dispose() { closed = true; sweep?.Cancel(); }
    }
}

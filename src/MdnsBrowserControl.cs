using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VBotScanDevice {
    /// <summary>mDNS tab: the records that devices announce, as MdnsBrowser collects them.</summary>
    sealed class MdnsBrowserControl : UserControl, IDisposable {
        readonly ObservableCollection<MdnsBrowser.Record> rows = new ObservableCollection<MdnsBrowser.Record>();
        readonly TextBlock addressLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
        readonly ComboBox address = new ComboBox { Width = 200, Margin = new Thickness(4) };
        readonly Button browse = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4) };
        readonly Button stop = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4), IsEnabled = false };
        readonly TextBlock status = new TextBlock { Margin = new Thickness(4) };
        readonly DataGrid grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(4) };
        CancellationTokenSource? browsing;
        bool english, closed;
        /// <summary>Kept so SetLanguage can redraw the status line: ready, browsing, done, stopped, error or none.</summary>
        string phase = "ready", detail = "";
        string L(string vi, string en) => english ? en : vi;

        internal MdnsBrowserControl(bool english) {
            this.english = english;
            DockPanel page = new DockPanel { Margin = new Thickness(10) };
            Content = page;
            WrapPanel top = new WrapPanel(); DockPanel.SetDock(top, Dock.Top); page.Children.Add(top);
            top.Children.Add(addressLabel); top.Children.Add(address); top.Children.Add(browse); top.Children.Add(stop);
            DockPanel.SetDock(status, Dock.Top); page.Children.Add(status);
            page.Children.Add(grid);
            grid.ItemsSource = rows;
            foreach (string path in new[] { "Service", "Name", "Type", "Data", "Ttl", "Source" }) grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(path), Width = path == "Data" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(path == "Type" || path == "Ttl" ? 70 : 180) });
            grid.Columns.Add(new DataGridTextColumn { Binding = new Binding("SeenAt") { StringFormat = "HH:mm:ss" }, Width = 90 });
            foreach (string ip in LanScanner.LocalAddresses()) address.Items.Add(ip);
            if (address.Items.Count > 0) address.SelectedIndex = 0;
            browse.Click += (s, e) => Browse();
            stop.Click += (s, e) => browsing?.Cancel();
            ApplyLanguage();
        }

        async void Browse() {
            if (browsing != null) return;
            if (address.SelectedItem is not string ip) { SetPhase("none"); return; }
            CancellationTokenSource current = browsing = new CancellationTokenSource();
            rows.Clear(); SetBusy(true); SetPhase("browsing");
            try {
                // Progress lists come from the browse task; only the browse that posted them may merge.
                List<MdnsBrowser.Record> final = await MdnsBrowser.DiscoverAsync(ip, current.Token, list => {
                    if (!closed && !Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(() => { if (!closed && browsing == current) Merge(list); }));
                });
                if (closed) return;
                Merge(final);
                SetPhase(current.IsCancellationRequested ? "stopped" : "done");
            } catch (Exception error) {
                if (!closed) SetPhase("error", error.Message);
            } finally {
                current.Dispose(); browsing = null;
                if (!closed) SetBusy(false);
            }
        }
        /// <summary>
        /// A known key only takes the new TTL and time, so its row stays in place; a key that is no
        /// longer listed (a goodbye) drops its row.
        /// </summary>
        void Merge(List<MdnsBrowser.Record> incoming) {
            var fresh = new Dictionary<string, MdnsBrowser.Record>();
            foreach (MdnsBrowser.Record record in incoming) fresh[record.Key] = record;
            for (int i = rows.Count - 1; i >= 0; i--) {
                if (fresh.Remove(rows[i].Key, out MdnsBrowser.Record? record)) { rows[i].Ttl = record.Ttl; rows[i].SeenAt = record.SeenAt; }
                else rows.RemoveAt(i);
            }
            foreach (MdnsBrowser.Record record in incoming) if (fresh.Remove(record.Key)) rows.Add(record);
        }
        void SetBusy(bool busy) { browse.IsEnabled = address.IsEnabled = !busy; stop.IsEnabled = busy; }
        void SetPhase(string value, string text = "") { phase = value; detail = text; ShowStatus(); }
        void ShowStatus() {
            status.Text = phase == "browsing" ? L("Đang duyệt mDNS (12 giây)…", "Browsing mDNS (12 seconds)…") : phase == "done" ? L($"{rows.Count} bản ghi", $"{rows.Count} records")
                : phase == "stopped" ? L($"Đã dừng - {rows.Count} bản ghi", $"Stopped - {rows.Count} records") : phase == "error" ? L("Lỗi: ", "Error: ") + detail
                : phase == "none" ? L("Không tìm thấy card mạng IPv4 đang hoạt động.", "No active IPv4 network adapter was found.") : L("Sẵn sàng", "Ready");
        }

        /// <summary>Leaving the tab stops a running browse.</summary>
        internal void SetActive(bool value) { if (!value) browsing?.Cancel(); }
        internal void SetLanguage(bool useEnglish) { english = useEnglish; ApplyLanguage(); }
        void ApplyLanguage() {
            addressLabel.Text = L("Card mạng", "Network"); browse.Content = L("Duyệt", "Browse"); stop.Content = L("Dừng", "Stop");
            string[] headers = { L("Dịch vụ", "Service"), L("Tên", "Name"), L("Loại", "Type"), L("Dữ liệu", "Data"), "TTL", L("Nguồn", "Source"), L("Lần thấy", "Seen at") };
            for (int i = 0; i < headers.Length; i++) grid.Columns[i].Header = headers[i];
            ShowStatus();
        }
        public void Dispose() { closed = true; browsing?.Cancel(); }
    }
}

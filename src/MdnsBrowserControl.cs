using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VBotScanDevice {
    /// <summary>mDNS tab: the records that devices announce, as MdnsBrowser collects them.</summary>
    sealed class MdnsBrowserControl : ScanTabControl {
        readonly ObservableCollection<MdnsBrowser.Record> rows = new ObservableCollection<MdnsBrowser.Record>();

        internal MdnsBrowserControl(bool english) : base(english) {
            page.Children.Add(grid);
            grid.ItemsSource = rows;
            foreach (string path in new[] { "Service", "Name", "Type", "Data", "Ttl", "Source" }) grid.Columns.Add(new DataGridTextColumn { Binding = new Binding(path), Width = path == "Data" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(path == "Type" || path == "Ttl" ? 70 : 180) });
            grid.Columns.Add(new DataGridTextColumn { Binding = new Binding("SeenAt") { StringFormat = "HH:mm:ss" }, Width = 90 });
            ApplyLanguage();
        }

        protected override async Task RunAsync(string ip, CancellationToken token) {
            rows.Clear();
            // Progress lists come from the browse task; only the browse that posted them may merge.
            List<MdnsBrowser.Record> final = await MdnsBrowser.DiscoverAsync(ip, token, list => {
                if (!closed && !Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(() => { if (IsCurrent(token)) Merge(list); }));
            });
            if (!closed) Merge(final);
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
        protected override string PhaseText(string phase) {
            return phase == "running" ? L("Đang duyệt mDNS (12 giây)…", "Browsing mDNS (12 seconds)…") : phase == "done" ? L($"{rows.Count} bản ghi", $"{rows.Count} records")
                : phase == "stopped" ? L($"Đã dừng - {rows.Count} bản ghi", $"Stopped - {rows.Count} records") : L("Sẵn sàng", "Ready");
        }
        protected override void ApplyLanguage() {
            ApplyFrameLanguage(L("Duyệt", "Browse"), new[] { L("Dịch vụ", "Service"), L("Tên", "Name"), L("Loại", "Type"), L("Dữ liệu", "Data"), "TTL", L("Nguồn", "Source"), L("Lần thấy", "Seen at") });
        }
    }
}

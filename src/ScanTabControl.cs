using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VBotScanDevice {
    /// <summary>
    /// The frame the LAN Inventory and mDNS tabs share: a local IPv4 choice, start and stop, a
    /// status line and a read-only grid. One run at a time; Stop, SetActive(false) and Dispose
    /// cancel it.
    /// </summary>
    abstract class ScanTabControl : UserControl, IDisposable {
        readonly TextBlock addressLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
        readonly ComboBox address = new ComboBox { Width = 200, Margin = new Thickness(4) };
        readonly Button start = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4) };
        readonly Button stop = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4), IsEnabled = false };
        readonly TextBlock status = new TextBlock { Margin = new Thickness(4) };
        protected readonly DockPanel page = new DockPanel { Margin = new Thickness(10) };
        protected readonly DataGrid grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(4) };
        CancellationTokenSource? running;
        protected bool english, closed;
        /// <summary>Kept so SetLanguage can redraw the status line: ready, running, done, stopped, error or none.</summary>
        string phase = "ready", detail = "";
        protected string L(string vi, string en) => english ? en : vi;

        protected ScanTabControl(bool english) {
            this.english = english;
            Content = page;
            WrapPanel top = new WrapPanel(); DockPanel.SetDock(top, Dock.Top); page.Children.Add(top);
            top.Children.Add(addressLabel); top.Children.Add(address); top.Children.Add(start); top.Children.Add(stop);
            DockPanel.SetDock(status, Dock.Top); page.Children.Add(status);
            foreach (string ip in LanScanner.LocalAddresses()) address.Items.Add(ip);
            if (address.Items.Count > 0) address.SelectedIndex = 0;
            start.Click += (s, e) => Run();
            stop.Click += (s, e) => running?.Cancel();
        }

        /// <summary>Does the work of one run on the chosen address; it returns normally when cancelled.</summary>
        protected abstract Task RunAsync(string ip, CancellationToken token);
        /// <summary>The status text of a phase, in the current language; error and none are shared.</summary>
        protected abstract string PhaseText(string phase);
        protected abstract void ApplyLanguage();
        /// <summary>True while this run is the current one, for results that arrive from other threads.</summary>
        protected bool IsCurrent(CancellationToken token) => !closed && running != null && running.Token == token;

        protected async void Run() {
            if (running != null) return;
            if (address.SelectedItem is not string ip) { SetPhase("none"); return; }
            CancellationTokenSource current = running = new CancellationTokenSource();
            SetBusy(true); SetPhase("running");
            try {
                await RunAsync(ip, current.Token);
                if (!closed) SetPhase(current.IsCancellationRequested ? "stopped" : "done");
            } catch (Exception error) {
                // A socket or ping error ends the run in the status line.
                if (!closed) SetPhase("error", error.Message);
            } finally {
                current.Dispose(); running = null;
                if (!closed) SetBusy(false);
            }
        }
        void SetBusy(bool busy) { start.IsEnabled = address.IsEnabled = !busy; stop.IsEnabled = busy; }
        void SetPhase(string value, string text = "") { phase = value; detail = text; ShowStatus(); }
        void ShowStatus() {
            status.Text = phase == "error" ? L("Lỗi: ", "Error: ") + detail
                : phase == "none" ? L("Không tìm thấy card mạng IPv4 đang hoạt động.", "No active IPv4 network adapter was found.") : PhaseText(phase);
        }

        internal virtual void SetActive(bool value) { if (!value) running?.Cancel(); }
        internal void SetLanguage(bool useEnglish) { english = useEnglish; ApplyLanguage(); }
        /// <summary>Sets the shared texts; the tab sets its own, then calls this.</summary>
        protected void ApplyFrameLanguage(string startText, string[] headers) {
            addressLabel.Text = L("Card mạng", "Network"); start.Content = startText; stop.Content = L("Dừng", "Stop");
            for (int i = 0; i < headers.Length; i++) grid.Columns[i].Header = headers[i];
            ShowStatus();
        }
        public void Dispose() { closed = true; running?.Cancel(); }
    }
}

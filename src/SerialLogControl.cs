/*
 * A WPF tab that opens one serial port at a chosen baud rate and shows what arrives in a read-only
 * text box, with the time of arrival at the start of each line. The buttons refresh the port list,
 * toggle between Open and ClosePort depending on whether port is null, and clear the box. Received
 * runs on the port's thread and reads the text, then queues the text or any read failure to the
 * dispatcher. On the UI thread the text goes to Append, and a failure goes to ClosePort. The
 * status line is drawn from phase and detail, so a language switch can redraw it. Dispose sets
 * closed before closing, so queued callbacks and ClosePort leave the UI alone.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VBotScanDevice {
    /// <summary>Serial Logs tab: the text a board prints on a serial port, line by line with the time it arrived.</summary>
    sealed class SerialLogControl : UserControl, IDisposable {
        readonly TextBlock portLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
        readonly ComboBox portChoice = new ComboBox { Width = 140, Margin = new Thickness(4) };
        readonly Button refresh = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4) };
        readonly TextBlock baudLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
        readonly ComboBox baudChoice = new ComboBox { Width = 110, Margin = new Thickness(4) };
        readonly Button openClose = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4) };
        readonly Button clear = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4) };
        readonly TextBlock status = new TextBlock { Margin = new Thickness(4) };
        /// <summary>
        /// Grows by AppendText and is trimmed in Append; wrapping is on, so a long device line
        /// wraps instead of scrolling sideways.
        /// </summary>
        readonly TextBox output = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// Null while no port is open; the Open/Close button and ApplyLanguage both decide the
        /// state from this field alone.
        /// </summary>
        SerialPort? port;
        /// <summary>
        /// lineStart true means the next character starts a line and gets a timestamp; closed is
        /// set only by Dispose and stops late callbacks from touching the UI.
        /// </summary>
        bool english, closed, lineStart = true;
        /// <summary>Kept so SetLanguage can redraw the status line: closed, open, none or error.</summary>
        string phase = "closed", detail = "";
        /// <summary>
        /// Picks the Vietnamese or English text by the current language flag; the Vietnamese text
        /// is the first argument.
        /// </summary>
        string L(string vi, string en) => english ? en : vi;

        internal SerialLogControl(bool english) {
            this.english = english;
            // The output box is added last, so with DockPanel's default last-child fill it takes
            // all the space under the button row and the status line.
            DockPanel page = new DockPanel { Margin = new Thickness(10) };
            Content = page;
            WrapPanel top = new WrapPanel(); DockPanel.SetDock(top, Dock.Top); page.Children.Add(top);
            foreach (UIElement element in new UIElement[] { portLabel, portChoice, refresh, baudLabel, baudChoice, openClose, clear }) top.Children.Add(element);
            DockPanel.SetDock(status, Dock.Top); page.Children.Add(status);
            page.Children.Add(output);
            foreach (int baud in new[] { 9600, 57600, 115200, 230400, 460800, 921600 }) baudChoice.Items.Add(baud);
            // Selects the 115200 entry added just above, so Open's cast of SelectedItem to int has
            // a value until the user picks another rate.
            baudChoice.SelectedItem = 115200;
            refresh.Click += (s, e) => RefreshPorts();
            openClose.Click += (s, e) => { if (port == null) Open(); else ClosePort(null); };
            // Resetting lineStart makes the next text start with a fresh timestamp, even if the
            // cleared text ended in the middle of a line.
            clear.Click += (s, e) => { output.Clear(); lineStart = true; };
            RefreshPorts();
            // ApplyLanguage also sets the Open/Close caption through SetOpen, so the button has no
            // text before this call.
            ApplyLanguage();
        }

        /// <summary>
        /// Keeps the previous selection if that name is still listed; otherwise it selects the
        /// first port. With no ports nothing is selected, and Open then shows the "none" status.
        /// </summary>
        void RefreshPorts() {
            object? current = portChoice.SelectedItem;
            portChoice.Items.Clear();
            // Duplicate names are collapsed, and the names are sorted as strings, so "COM10" comes
            // before "COM3".
            foreach (string name in SerialPort.GetPortNames().Distinct().OrderBy(n => n)) portChoice.Items.Add(name);
            portChoice.SelectedItem = current;
            if (portChoice.SelectedIndex < 0 && portChoice.Items.Count > 0) portChoice.SelectedIndex = 0;
        }
        void Open() {
            if (portChoice.SelectedItem is not string name) { SetPhase("none"); return; }
            // UTF-8 decoding lets ReadExisting return multi-byte characters from the board as
            // text.
            SerialPort opened = new SerialPort(name, (int)baudChoice.SelectedItem) { Encoding = Encoding.UTF8 };
            // The handler is attached before Open, so data that arrives as soon as the port opens
            // is not lost.
            opened.DataReceived += Received;
            try { opened.Open(); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException || error is ArgumentException) {
                // On failure the handler is removed and the port disposed; port stays null and the
                // status shows the exception message.
                opened.DataReceived -= Received; opened.Dispose(); SetPhase("error", error.Message); return;
            }
            // port is set only after a successful Open, and lineStart is reset so the first text
            // gets a timestamp.
            port = opened; lineStart = true;
            // The detail reads, for example, "COM3 @ 115200".
            SetPhase("open", name + " @ " + opened.BaudRate); SetOpen(true);
        }
        /// <summary>Runs on the port's own thread, so the text and its arrival time go to the dispatcher.</summary>
        void Received(object sender, SerialDataReceivedEventArgs args) {
            SerialPort source = (SerialPort)sender;
            // The time is taken here rather than on the UI thread, so queueing delay does not
            // shift the timestamp.
            DateTime at = DateTime.Now;
            string text = "", failure = "";
            // A read failure is kept as a message and handled on the UI thread, because ClosePort
            // touches controls.
            try { text = source.ReadExisting(); }
            catch (Exception error) when (error is IOException || error is InvalidOperationException || error is UnauthorizedAccessException) { failure = error.Message; }
            if (closed || Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(new Action(() => {
                // Checked again on the UI thread: the port may have been closed or replaced after
                // the read, and text from a port that is no longer current is dropped.
                if (closed || port != source) return;
                if (failure.Length > 0) ClosePort(failure); else Append(text, at);
            }));
        }
        /// <summary>
        /// Drops '\r' so a CRLF ending gives one line break, and stamps each line start. lineStart
        /// carries over between calls, so a line split across reads gets one stamp, from its first
        /// chunk: "ok\r\nre" at 10:00:01 and then "ady\n" give "10:00:01 ok\n10:00:01 ready\n".
        /// </summary>
        void Append(string text, DateTime at) {
            StringBuilder lines = new StringBuilder();
            foreach (char ch in text) {
                if (ch == '\r') continue;
                if (lineStart) { lines.Append(at.ToString("HH:mm:ss")).Append(' '); lineStart = false; }
                lines.Append(ch);
                if (ch == '\n') lineStart = true;
            }
            output.AppendText(lines.ToString());
            // Bounded as the Bluetooth log is: past 24,000 characters only the last 18,000 stay.
            if (output.Text.Length > 24000) output.Text = output.Text.Substring(output.Text.Length - 18000);
            output.ScrollToEnd();
        }
        /// <summary>A null error is a normal close; otherwise the port was lost and the message is shown.</summary>
        void ClosePort(string? error) {
            // The field is cleared first, so any callback already queued sees port != source and
            // drops its data.
            SerialPort? current = port; port = null;
            if (current != null) {
                // The handler is removed before Close, so no further reads reach Received for this
                // port; errors from Close are ignored and the port is still disposed.
                current.DataReceived -= Received;
                try { current.Close(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                current.Dispose();
            }
            // After Dispose only the port is released; the status line and buttons are left
            // untouched.
            if (closed) return;
            if (error == null) SetPhase("closed"); else SetPhase("error", error);
            SetOpen(false);
        }
        /// <summary>
        /// While a port is open, the port and baud boxes are disabled, so the choices shown always
        /// match the open port.
        /// </summary>
        void SetOpen(bool open) { portChoice.IsEnabled = baudChoice.IsEnabled = !open; openClose.Content = open ? L("Đóng", "Close") : L("Mở", "Open"); }
        void SetPhase(string value, string text = "") { phase = value; detail = text; ShowStatus(); }
        /// <summary>
        /// Any phase other than open, error or none, including the initial "closed", shows the
        /// closed text.
        /// </summary>
        void ShowStatus() {
            status.Text = phase == "open" ? L("Đang đọc ", "Reading ") + detail : phase == "error" ? L("Lỗi: ", "Error: ") + detail
                : phase == "none" ? L("Chưa chọn cổng serial.", "No serial port is selected.") : L("Cổng đang đóng", "Port closed");
        }

        /// <summary>Showing the tab refreshes the port list; an open port stays open while another tab is shown.</summary>
        internal void SetActive(bool value) { if (value) RefreshPorts(); }
        /// <summary>
        /// Switching language redraws every label, the button caption and the current status from
        /// the stored phase and detail.
        /// </summary>
        internal void SetLanguage(bool useEnglish) { english = useEnglish; ApplyLanguage(); }
        void ApplyLanguage() {
            portLabel.Text = L("Cổng", "Port"); refresh.Content = L("Làm mới", "Refresh"); baudLabel.Text = L("Tốc độ baud", "Baud rate"); clear.Content = L("Xóa", "Clear");
            SetOpen(port != null); ShowStatus();
        }
        /// <summary>
        /// closed is set before ClosePort, so ClosePort skips its UI updates and pending dispatcher
        /// callbacks return at once.
        /// </summary>
        public void Dispose() { closed = true; ClosePort(null); }
    }
}

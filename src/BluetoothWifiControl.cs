/*
 * Builds a WPF user control that scans for BTwifiSet devices over Bluetooth, connects to one
 * through a single BtWifiClient, and drives Wi-Fi setup, device information and management
 * commands on it. Buttons made by AddButton and the grid's context-menu items run through Execute.
 * Execute allows one operation at a time, links that operation's cancellation to the control-wide
 * closing token, pauses the background auto-scan loop and restores the UI afterwards. Device rows
 * are merged by Bluetooth address, and their IsSelected changes keep at most one device checked
 * and drop the link when the check moves away. Text is localized by recording each
 * Vietnamese/English pair in T and swapping registered strings in place in Localize.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace VBotScanDevice {
    /// <summary>Embedded BTwifiSet controller.</summary>
    sealed class BluetoothWifiControl : UserControl, IDisposable {
        /// <summary>
        /// The one client every operation talks through. Its Message and Disconnected events are
        /// hooked at the end of the constructor and unhooked in Dispose before it is disposed.
        /// </summary>
        readonly BtWifiClient client = new BtWifiClient();
        /// <summary>
        /// Cancelled only in Dispose. The per-operation and auto-scan sources are created linked to
        /// it, so closing the control also cancels whatever is running.
        /// </summary>
        readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// Created by each Execute call and disposed and set back to null in its finally block. The
        /// Cancel button cancels it, and Token falls back to the closing token while it is null.
        /// </summary>
        CancellationTokenSource operation;
        readonly ObservableCollection<BlePiDevice> devices = new ObservableCollection<BlePiDevice>();
        readonly ObservableCollection<BleWifiNetwork> networks = new ObservableCollection<BleWifiNetwork>();
        readonly DataGrid deviceGrid = new DataGrid();
        readonly DataGrid wifiGrid = new DataGrid();
        readonly TextBox ssid = new TextBox();
        readonly PasswordBox wifiPassword = new PasswordBox();
        readonly TextBox visibleWifiPassword = new TextBox();
        readonly Button passwordEye = new Button();
        /// <summary>
        /// Holds only the two update buttons, which UpdateInternetControls enables solely when the
        /// speaker's Internet access has been confirmed.
        /// </summary>
        readonly List<Button> updateButtons = new List<Button>();
        readonly TextBlock updateHint = new TextBlock();
        /// <summary>
        /// Three states: null means not checked yet or the check could not run, false means the
        /// device reported no Internet, and true means it reported Internet.
        /// </summary>
        bool? internetAvailable;
        readonly PasswordBox blePassword = new PasswordBox();
        readonly CheckBox saved = new CheckBox();
        readonly TextBlock state = new TextBlock();
        readonly TextBlock connectionState = new TextBlock { Margin = new Thickness(4), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        readonly TextBlock security = new TextBlock();
        readonly TextBox information = new TextBox();
        readonly TextBox adminOutput = new TextBox();
        readonly TextBox log = new TextBox();
        readonly StackPanel controls = new StackPanel();
        readonly ScrollViewer pageScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// Maps the keys "wifi", "info" and "admin" to the card borders made by DetailSection.
        /// ShowDetail makes exactly one of them visible.
        /// </summary>
        readonly Dictionary<string, Border> detailPanels = new Dictionary<string, Border>();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button cancel = new Button();
        readonly CheckBox autoScan = new CheckBox();
        readonly TextBlock autoScanIcon = new TextBlock {
            FontSize = 19,
            Width = 24,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = new RotateTransform()
        };
        readonly TextBlock autoScanStatus = new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        /// <summary>
        /// One of "scanning", "waiting", "error", "stopped" or "paused". It is kept so SetLanguage
        /// can redraw the status text, and so AutoScanLoop's finally block can leave an error phase
        /// in place.
        /// </summary>
        string autoScanPhase = "paused";
        /// <summary>
        /// Every button created by AddButton. Execute disables them all for the duration of an
        /// operation and re-enables them afterwards.
        /// </summary>
        readonly List<Button> actionButtons = new List<Button>();
        /// <summary>
        /// Linked to closing. It is cancelled by Execute, by SetActive(false), by unticking auto
        /// scan and by Dispose, and is replaced on each StartAutoScan.
        /// </summary>
        CancellationTokenSource autoScanCancellation;
        /// <summary>
        /// The running AutoScanLoop, if any. Execute awaits it before its own work, and
        /// StartAutoScan refuses to start a second loop while it is not completed.
        /// </summary>
        Task autoScanTask;
        /// <summary>
        /// active is set by SetActive and gates auto scan. selecting suppresses the IsSelected
        /// handler while code changes checks. busy is true while Execute runs. closed is set once
        /// by Dispose and makes callbacks bail out.
        /// </summary>
        bool active, selecting, busy, closed;
        /// <summary>
        /// Address passed to the last successful Connect; null whenever the link is not known to be
        /// up. RequireConnection and the selection handler compare rows against it.
        /// </summary>
        ulong? connectedAddress;
        string connectedName = "";
        readonly ComboBox diagnostic = new ComboBox();
        readonly ComboBox serviceChoice = new ComboBox();
        readonly ComboBox logChoice = new ComboBox();
        readonly CheckBox errorsOnly = new CheckBox();
        /// <summary>
        /// Set by FindWebAddress from the infoIP reply and cleared by ClearDeviceData and
        /// ReadInformation. OpenWeb refuses to run while it is null.
        /// </summary>
        string webAddress;
        bool english;
        string panelTitle;
        readonly Dictionary<string, string[]> translations = new Dictionary<string, string[]>();
        /// <summary>
        /// Registers both strings as keys to the same pair, so Translate can start from whichever
        /// language is currently displayed. For example, T("Đóng mục này", "Close panel") adds two
        /// keys. Later, Localize finds "Close panel" and, with english false, writes back the
        /// Vietnamese text.
        /// </summary>
        string T(string vi, string en) { translations[vi] = translations[en] = new[] { vi, en }; return english ? en : vi; }
        /// <summary>
        /// Localize only swaps strings that exactly match a registered pair. Texts built by
        /// concatenation are therefore recomputed here from state: the security line, the
        /// connection line, the auto-scan status and the update hint. panelTitle is reassigned
        /// because message boxes read it.
        /// </summary>
        internal void SetLanguage(bool useEnglish) { english = useEnglish; BtWifiProtocol.English = useEnglish; Localize(this); security.Text = client.SecurityDescription; UpdateConnectionState(); SetAutoScanPhase(autoScanPhase); UpdateInternetControls(); panelTitle = T("Quản lý VBot qua Bluetooth", "VBot Bluetooth Manager"); }
        internal BluetoothWifiControl(bool english = false) {
            // Also sets the static BtWifiProtocol.English, so the language applies to every user
            // of that type and not just this instance.
            this.english = english; BtWifiProtocol.English = english;
            panelTitle = T("Quản lý VBot qua Bluetooth", "VBot Bluetooth Manager");
            FontFamily = new FontFamily("Segoe UI"); FontSize = 14; Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            DockPanel page = new DockPanel { Margin = new Thickness(14), Background = Background };
            Content = page;

            StackPanel header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); page.Children.Add(header);
            // panelTitle was registered through T on the line above, so Localize can later swap
            // this heading too.
            header.Children.Add(new TextBlock { Text = panelTitle, FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 0, 4, 8) });
            header.Children.Add(new TextBlock {
                Text = T("Không cần chung mạng Wi-Fi. Raspberry Pi cần bật Bluetooth và chạy btwifiset.service. Nếu không tìm thấy, khởi động lại loa để mở lại thời gian quảng bá Bluetooth.", "No shared Wi-Fi required. Raspberry Pi must have Bluetooth and btwifiset.service running. Reboot the speaker if its Bluetooth advertisement window has expired."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 6)
            });
            WrapPanel scanRow = new WrapPanel(); header.Children.Add(scanRow);
            AddButton(scanRow, T("Quét Raspberry Pi (15 giây)", "Scan Raspberry Pi (15 seconds)"), Scan);
            AddButton(scanRow, T("Kết nối Bluetooth", "Connect Bluetooth"), Connect);
            // Disconnect is synchronous, so it is wrapped to fit the Func<Task> shape Execute
            // expects.
            AddButton(scanRow, T("Ngắt Bluetooth", "Disconnect Bluetooth"), () => { Disconnect(); return Task.CompletedTask; });
            // Cancel sits in the header, not in controls or actionButtons. It therefore stays
            // clickable while Execute disables the rest, and it only cancels the current
            // operation's source.
            cancel.Content = T("Dừng thao tác", "Cancel"); cancel.Margin = new Thickness(4); cancel.IsEnabled = false; cancel.Click += (s, e) => operation?.Cancel();
            scanRow.Children.Add(cancel);
            autoScan.Content = T("Tự động quét Bluetooth — nghỉ 5 giây giữa các lượt", "Auto scan Bluetooth — 5-second interval");
            // IsChecked is set before the Checked handler is attached, so construction does not
            // start scanning. The loop first starts when SetActive(true) calls StartAutoScan.
            autoScan.Margin = new Thickness(4, 8, 4, 6); autoScan.IsChecked = true;
            autoScan.Checked += (s, e) => { SetAutoScanPhase("paused"); StartAutoScan(); };
            // Unticking cancels the running loop. AutoScanLoop's finally block then sees the box
            // unticked and does not restart.
            autoScan.Unchecked += (s, e) => { autoScanCancellation?.Cancel(); SetAutoScanPhase("stopped"); };
            WrapPanel autoScanRow = new WrapPanel();
            header.Children.Add(autoScanRow);
            autoScanRow.Children.Add(autoScan);
            autoScanRow.Children.Add(autoScanIcon);
            autoScanRow.Children.Add(autoScanStatus);
            SetAutoScanPhase("paused");
            progress.Height = 5; progress.Margin = new Thickness(4); progress.Visibility = Visibility.Collapsed;
            header.Children.Add(progress);
            header.Children.Add(connectionState); UpdateConnectionState();
            state.Margin = new Thickness(4); header.Children.Add(state);

            page.Children.Add(pageScroll);
            pageScroll.Content = controls;
            // The Preview event runs before nested grids and text boxes handle the wheel.
            // RouteMouseWheel therefore decides which scroller moves and marks the event handled.
            PreviewMouseWheel += RouteMouseWheel;

            StackPanel devicePanel = Section(T("Raspberry Pi tìm thấy qua Bluetooth", "Raspberry Pi discovered over Bluetooth"));
            ConfigureGrid(deviceGrid, devices, 135);
            // Clicking anywhere on a row ticks that device before the grid processes the click.
            // SelectDeviceFromClick skips clicks that land on the row's check box, which toggles
            // through its binding instead.
            deviceGrid.PreviewMouseLeftButtonDown += (sender, args) => SelectDeviceFromClick(args.OriginalSource as DependencyObject);
            // A right-click selects the row under the pointer only while idle, so the context menu
            // acts on that device. During an operation the selection is left alone.
            deviceGrid.PreviewMouseRightButtonDown += (sender, args) => { if (!busy) SelectDeviceFromClick(args.OriginalSource as DependencyObject); };
            FrameworkElementFactory checkFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            // The TwoWay binding with a PropertyChanged trigger writes IsSelected as soon as the
            // box is clicked. That fires the per-device handler installed in MergeDevice.
            checkFactory.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            deviceGrid.Columns.Add(new DataGridTemplateColumn { Header = T("Chọn", "Select"), Width = 65, CellTemplate = new DataTemplate { VisualTree = checkFactory } });
            Column(deviceGrid, T("Tên thiết bị", "Device"), "Name", 280);
            Column(deviceGrid, "Bluetooth MAC", "Mac", 190);
            Column(deviceGrid, "RSSI (dBm)", "Rssi", 100);
            // Index 1 is the name column, because the check-box template column was added first at
            // index 0.
            DataGridTextColumn nameColumn = (DataGridTextColumn)deviceGrid.Columns[1];
            nameColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star); nameColumn.MinWidth = 220;
            nameColumn.ElementStyle = new Style(typeof(TextBlock)); nameColumn.ElementStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            nameColumn.ElementStyle.Setters.Add(new Setter(ToolTipProperty, new Binding("Name")));
            devicePanel.Children.Add(deviceGrid);
            AddField(devicePanel, T("Mật khẩu BTwifiSet (kết nối thiết bị đã khóa hoặc xác thực quản trị; khác mật khẩu Wi-Fi)", "BTwifiSet password (locked connection or management authentication; not the Wi-Fi password)"), blePassword);
            security.TextWrapping = TextWrapping.Wrap; security.Margin = new Thickness(4); devicePanel.Children.Add(security);
            WrapPanel deviceActions = new WrapPanel(); devicePanel.Children.Add(deviceActions);
            AddButton(deviceActions, T("Cấu hình Wi-Fi", "Connect Raspberry Pi to Wi-Fi"), () => OpenDetail("wifi"));
            AddButton(deviceActions, T("Thông tin thiết bị", "Device information"), () => OpenDetail("info"));
            AddButton(deviceActions, T("Quản trị VBot", "Manage VBot"), () => OpenDetail("admin"));
            ContextMenu deviceMenu = new ContextMenu(); deviceGrid.ContextMenu = deviceMenu;
            AddMenuAction(deviceMenu, T("Kết nối Bluetooth", "Connect Bluetooth"), Connect);
            AddMenuAction(deviceMenu, T("Cấu hình Wi-Fi", "Connect Raspberry Pi to Wi-Fi"), () => OpenDetail("wifi"));
            AddMenuAction(deviceMenu, T("Thông tin thiết bị", "Device information"), () => OpenDetail("info"));
            AddMenuAction(deviceMenu, T("Quản trị VBot", "Manage VBot"), () => OpenDetail("admin"));
            AddMenuAction(deviceMenu, T("Ngắt Bluetooth", "Disconnect Bluetooth"), () => { Disconnect(); return Task.CompletedTask; });
            // Closes the menu as soon as it opens when an operation is running or no device is
            // ticked, so no menu action runs without a target.
            deviceMenu.Opened += (sender, args) => { if (busy || !devices.Any(p => p.IsSelected)) deviceMenu.IsOpen = false; };
            StackPanel wifiPanel = DetailSection("wifi", T("Kết nối Wi-Fi cho Raspberry Pi", "Connect Raspberry Pi to Wi-Fi"));
            WrapPanel wifiActions = new WrapPanel(); wifiPanel.Children.Add(wifiActions);
            AddButton(wifiActions, T("Quét Wi-Fi quanh Raspberry Pi", "Scan Wi-Fi near Raspberry Pi"), RefreshNetworks);
            AddButton(wifiActions, T("Xóa Wi-Fi đã lưu", "Forget saved Wi-Fi"), ForgetNetwork);
            ConfigureGrid(wifiGrid, networks, 155);
            Column(wifiGrid, "SSID", "Ssid", 290);
            Column(wifiGrid, T("Tín hiệu (0–5)", "Signal (0–5)"), "Signal", 120);
            Column(wifiGrid, T("Bảo mật", "Security"), "Security", 120);
            Column(wifiGrid, T("Trạng thái", "Status"), "State", 210);
            // Picking a scanned network copies its SSID and saved flag and clears any typed
            // password. Setting saved.IsChecked also fires the Checked or Unchecked handlers
            // below.
            wifiGrid.SelectionChanged += (s, e) => {
                BleWifiNetwork row = wifiGrid.SelectedItem as BleWifiNetwork;
                if (row != null) { ssid.Text = row.Ssid; saved.IsChecked = row.Saved; wifiPassword.Clear(); }
            };
            wifiPanel.Children.Add(wifiGrid);
            AddField(wifiPanel, T("SSID (có thể nhập mạng ẩn)", "SSID (hidden networks can be entered manually)"), ssid);
            wifiPanel.Children.Add(new TextBlock { Text = T("Mật khẩu Wi-Fi (để trống chỉ với mạng mở)", "Wi-Fi password (empty only for an open network)"), Margin = new Thickness(4, 8, 4, 3) });
            DockPanel passwordRow = new DockPanel { Margin = new Thickness(4) };
            passwordEye.Content = "\uE722"; passwordEye.FontFamily = new FontFamily("Segoe MDL2 Assets");
            passwordEye.ToolTip = T("Hiện / ẩn mật khẩu Wi-Fi", "Show / hide Wi-Fi password");
            DockPanel.SetDock(passwordEye, Dock.Right); passwordRow.Children.Add(passwordEye);
            // Both password inputs share one grid cell and overlap. SetPasswordVisible shows
            // exactly one of them at a time.
            Grid passwordHost = new Grid(); passwordHost.Children.Add(wifiPassword); passwordHost.Children.Add(visibleWifiPassword);
            visibleWifiPassword.Visibility = Visibility.Collapsed;
            wifiPassword.MinHeight = visibleWifiPassword.MinHeight = 30;
            passwordRow.Children.Add(passwordHost);
            wifiPanel.Children.Add(passwordRow);
            passwordEye.Click += (s, e) => SetPasswordVisible(visibleWifiPassword.Visibility != Visibility.Visible);
            // While the plain-text box is shown, it mirrors the password. While it is hidden, its
            // text is cleared, so no readable copy lingers in a collapsed control.
            wifiPassword.PasswordChanged += (s, e) => { if (visibleWifiPassword.Visibility == Visibility.Visible) visibleWifiPassword.Text = wifiPassword.Password; else visibleWifiPassword.Clear(); };
            // Pushes edits back into the PasswordBox. The inequality test stops this handler and
            // the PasswordChanged handler from setting each other in an endless loop.
            visibleWifiPassword.TextChanged += (s, e) => { if (visibleWifiPassword.Visibility == Visibility.Visible && wifiPassword.Password != visibleWifiPassword.Text) wifiPassword.Password = visibleWifiPassword.Text; };
            saved.Content = T("Dùng thông tin Wi-Fi đã lưu trên Raspberry Pi", "Use Wi-Fi credentials already saved on Raspberry Pi");
            saved.Margin = new Thickness(4, 8, 4, 4);
            // Reusing saved credentials sends no password, so the password field and the
            // visibility toggle are cleared, hidden and disabled until the box is unticked.
            saved.Checked += (s, e) => { wifiPassword.Clear(); visibleWifiPassword.Clear(); SetPasswordVisible(false); wifiPassword.IsEnabled = visibleWifiPassword.IsEnabled = passwordEye.IsEnabled = false; };
            saved.Unchecked += (s, e) => wifiPassword.IsEnabled = visibleWifiPassword.IsEnabled = passwordEye.IsEnabled = true;
            wifiPanel.Children.Add(saved);
            wifiPanel.Children.Add(new TextBlock {
                Text = T("Bật để dùng lại mật khẩu mạng Wi-Fi mà Raspberry Pi đã lưu, không cần nhập lại. Nếu là mạng mới hoặc mật khẩu đã đổi, bỏ tích và nhập mật khẩu mới.", "Enable to reuse the Wi-Fi password already saved on Raspberry Pi without entering it again. For a new network or a changed password, uncheck this option and enter the new password."),
                TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.SlateGray, Margin = new Thickness(4, 0, 4, 8)
            });
            WrapPanel connectActions = new WrapPanel(); wifiPanel.Children.Add(connectActions);
            AddButton(connectActions, T("Áp dụng kết nối Wi-Fi", "Apply Wi-Fi connection"), ConnectNetwork);

            StackPanel infoPanel = DetailSection("info", T("Thông tin Raspberry Pi", "Raspberry Pi information"));
            WrapPanel infoActions = new WrapPanel(); infoPanel.Children.Add(infoActions);
            AddButton(infoActions, T("Đọc IP và MAC", "Read IP and MAC"), ReadInformation);
            AddButton(infoActions, T("Kênh Wi-Fi / AP", "Wi-Fi / AP channels"), () => ReadExtra("infoAP"));
            AddButton(infoActions, T("Thông tin bổ sung", "Additional information"), () => ReadExtra("infoOther"));
            AddButton(infoActions, T("Mở WebUI", "Open WebUI"), OpenWeb);
            information.IsReadOnly = true; information.TextWrapping = TextWrapping.Wrap; information.MinHeight = 85; information.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            infoPanel.Children.Add(information);

            StackPanel adminPanel = DetailSection("admin", T("Quản trị VBot qua Bluetooth", "Manage VBot over Bluetooth"));
            adminPanel.Children.Add(new TextBlock { Text = T("Kiểm tra và đặt lại Wi-Fi dùng trực tiếp Bluetooth, không cần mạng. Cập nhật chương trình/giao diện cần loa có Internet; Mở WebUI cần máy tính truy cập được IP loa.", "Diagnostics and Wi-Fi reset work over Bluetooth without a network. Program/WebUI updates require Internet on Pi; WebUI requires a reachable IP."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
            adminPanel.Children.Add(new TextBlock { Text = T("Đọc nhật ký, điều khiển dịch vụ, khởi động lại, reset Wi-Fi và cập nhật cần xác thực BTwifiSet. Nhập mật khẩu BTwifiSet ở phần thiết bị rồi nhấn Xác thực; chức năng này sẽ khóa BTwifiSet trên Pi.", "Logs, service controls, reboot, Wi-Fi reset and updates require BTwifiSet authentication. Enter its password in the device section and click Authenticate; this locks BTwifiSet on Pi."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) });
            WrapPanel adminActions = new WrapPanel(); adminPanel.Children.Add(adminActions);
            AddButton(adminActions, T("Xác thực quản trị", "Authenticate management"), Authenticate);
            AddButton(adminActions, T("Đặt lại toàn bộ Wi-Fi", "Reset all Wi-Fi settings"), () => Management("reset_wifi"));
            updateButtons.Add(AddButton(adminActions, T("Cập nhật chương trình", "Update program"), () => Management("update_program")));
            updateButtons.Add(AddButton(adminActions, T("Cập nhật giao diện", "Update WebUI"), () => Management("update_web")));
            AddButton(adminActions, T("Kiểm tra Internet trên loa", "Check speaker Internet"), RefreshInternet);
            // UpdateInternetControls runs only after updateHint has been added, because it writes
            // that block's text and colour.
            updateHint.Margin = new Thickness(4); updateHint.TextWrapping = TextWrapping.Wrap; adminPanel.Children.Add(updateHint); UpdateInternetControls();
            AddButton(adminActions, T("Xem tác vụ đang chạy", "Check current task"), CheckJob);
            // Each entry is "tag|label". The tag is the argument sent to the device and the label
            // is what the combo shows. Splitting "uptime|Uptime" gives Tag "uptime" and Content
            // "Uptime".
            foreach (string entry in new[] { "overview|" + T("Tổng quan CPU / RAM / nhiệt độ / ổ đĩa", "CPU / RAM / temperature / disk overview"), "uptime|" + T("Thời gian hoạt động", "Uptime"), "memory|RAM", "disk|" + T("Ổ đĩa", "Disk"), "wifi|Wi-Fi / NetworkManager", "services|" + T("Dịch vụ", "Services"), "kernel|" + T("Nhân hệ điều hành", "Kernel") }) {
                string[] parts = entry.Split('|'); diagnostic.Items.Add(new ComboBoxItem { Tag = parts[0], Content = parts[1] });
            }
            diagnostic.SelectedIndex = 0; diagnostic.Margin = new Thickness(4); adminPanel.Children.Add(diagnostic);
            WrapPanel diagnosticActions = new WrapPanel(); adminPanel.Children.Add(diagnosticActions);
            AddButton(diagnosticActions, T("Chạy lệnh kiểm tra", "Run diagnostic command"), RunDiagnostic);
            StackPanel serviceBody = new StackPanel();
            adminPanel.Children.Add(new Expander { Header = T("Quản lý dịch vụ", "Service management"), Content = serviceBody, Margin = new Thickness(4, 8, 4, 4) });
            StackPanel logBody = new StackPanel();
            adminPanel.Children.Add(new Expander { Header = T("Nhật ký hệ thống", "System logs"), Content = logBody, Margin = new Thickness(4, 8, 4, 4) });
            // Both combos receive the same five service entries and start at the first one.
            foreach (ComboBox choice in new[] { serviceChoice, logChoice }) {
                foreach (string entry in new[] { "vbot|VBot", "airplay|AirPlay", "bluetooth|Bluetooth", "btwifi|" + T("Cấu hình Wi-Fi qua Bluetooth", "Wi-Fi setup over Bluetooth"), "bridge|" + T("Bridge âm thanh", "Audio bridge") }) {
                    string[] parts = entry.Split('|'); choice.Items.Add(new ComboBoxItem { Tag = parts[0], Content = parts[1] });
                }
                choice.SelectedIndex = 0; choice.Margin = new Thickness(4);
            }
            serviceBody.Children.Add(serviceChoice);
            // Only the log combo gets an extra leading entry for saved log files. It then becomes
            // the default, which is why SelectedIndex is reset to 0.
            logChoice.Items.Insert(0, new ComboBoxItem { Tag = "vbot_file", Content = T("VBot — tệp nhật ký đã lưu", "VBot — saved log files") });
            logChoice.SelectedIndex = 0;
            WrapPanel serviceActions = new WrapPanel(); serviceBody.Children.Add(serviceActions);
            AddButton(serviceActions, T("Xem trạng thái", "Read status"), ReadServiceStatus);
            AddButton(serviceActions, T("Khởi chạy", "Start"), () => ControlService("start"));
            AddButton(serviceActions, T("Dừng dịch vụ", "Stop service"), () => ControlService("stop"));
            AddButton(serviceActions, T("Khởi động lại dịch vụ", "Restart service"), () => ControlService("restart"));
            logBody.Children.Add(logChoice);
            errorsOnly.Content = T("Chỉ hiển thị lỗi", "Errors only"); errorsOnly.Margin = new Thickness(4); logBody.Children.Add(errorsOnly);
            logBody.Children.Add(new TextBlock { Text = T("Lấy tối đa 40 dòng gần nhất, giới hạn 1.200 ký tự mỗi lượt để truyền nhanh qua Bluetooth. File tải về chỉ chứa phần đang hiển thị.", "Read up to 40 recent lines, limited to 1,200 characters per request for fast Bluetooth transfer. Download saves only the displayed excerpt."), TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.SlateGray, Margin = new Thickness(4) });
            WrapPanel logActions = new WrapPanel(); logBody.Children.Add(logActions);
            AddButton(logActions, T("Đọc nhật ký", "Read logs"), ReadLogs);
            AddButton(logActions, T("Lưu nội dung hiển thị", "Save displayed output"), SaveAdminOutput);
            WrapPanel moreActions = new WrapPanel(); adminPanel.Children.Add(moreActions);
            AddButton(moreActions, T("Khởi động lại loa", "Reboot speaker"), RebootSpeaker);
            adminOutput.IsReadOnly = true; adminOutput.TextWrapping = TextWrapping.Wrap; adminOutput.MinHeight = 85; adminOutput.MaxHeight = 230; adminOutput.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            adminPanel.Children.Add(adminOutput);

            StackPanel logPanel = new StackPanel();
            controls.Children.Add(new Expander { Header = T("Nhật ký thao tác", "Operation log"), Content = logPanel, Margin = new Thickness(4, 8, 4, 4), IsExpanded = false });
            log.IsReadOnly = true; log.Height = 100; log.TextWrapping = TextWrapping.Wrap; log.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            logPanel.Children.Add(log);

            // Hooked last, after every control the handlers touch exists.
            client.Message += OnMessage;
            client.Disconnected += OnDisconnected;
        }

        /// <summary>
        /// Walks up from the element under the pointer to this control and takes the first
        /// ScrollViewer that can still move in the wheel's direction. When none can, it falls back
        /// to the page scroller. Visuals are climbed with VisualTreeHelper and other nodes with
        /// LogicalTreeHelper, because VisualTreeHelper.GetParent rejects non-visual elements.
        /// </summary>
        void RouteMouseWheel(object sender, MouseWheelEventArgs args) {
            // A zero delta, or a system setting of zero lines per notch, means there is nothing to
            // scroll.
            if (args.Delta == 0 || SystemParameters.WheelScrollLines == 0) return;
            ScrollViewer innerViewer = null;
            for (DependencyObject current = args.OriginalSource as DependencyObject; current != null && current != this;
                 current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current)) {
                ScrollViewer candidate = current as ScrollViewer;
                if (candidate != null && CanScroll(candidate, args.Delta)) { innerViewer = candidate; break; }
            }
            if (innerViewer == null && CanScroll(pageScroll, args.Delta)) innerViewer = pageScroll;
            // Neither an inner viewer nor the page can move, so the event is left unhandled for
            // default processing.
            if (innerViewer == null) return;
            // One step per 120-unit notch, and at least one step. A delta of 240 gives 2 steps,
            // while a fine-grained delta of 40 gives Math.Max(1, 0) = 1 step.
            int steps = Math.Max(1, Math.Abs(args.Delta) / 120);
            for (int step = 0; step < steps; step++) {
                // A negative lines-per-notch setting is treated as page-at-a-time scrolling.
                if (SystemParameters.WheelScrollLines < 0) {
                    if (args.Delta > 0) innerViewer.PageUp(); else innerViewer.PageDown();
                } else {
                    for (int line = 0; line < SystemParameters.WheelScrollLines; line++)
                        if (args.Delta > 0) innerViewer.LineUp(); else innerViewer.LineDown();
                }
            }
            // Marks the wheel as consumed so no nested control scrolls the same notch a second
            // time.
            args.Handled = true;
        }
        /// <summary>
        /// Up needs the offset above the top, and down needs it short of ScrollableHeight. The 0.01
        /// margin absorbs fractional offsets, so a viewer resting at 299.995 of 300 counts as at
        /// the bottom.
        /// </summary>
        static bool CanScroll(ScrollViewer viewer, int delta) { return delta > 0 ? viewer.VerticalOffset > .01 : viewer.VerticalOffset < viewer.ScrollableHeight - .01; }

        /// <summary>
        /// Wraps the titled panel in a white card and appends it to controls, so cards appear in
        /// the order the constructor creates them. It returns the inner panel for callers to fill.
        /// </summary>
        StackPanel Section(string title) {
            StackPanel panel = new StackPanel { Orientation = Orientation.Vertical };
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 16, Margin = new Thickness(4, 0, 4, 8) });
            controls.Children.Add(new Border { Background = System.Windows.Media.Brushes.White, CornerRadius = new CornerRadius(9), Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 6), Child = panel });
            return panel;
        }

        /// <summary>
        /// Starts the card collapsed and registers it under key. A repeated key would throw from
        /// Dictionary.Add. A close button is inserted at index 0, above the title.
        /// </summary>
        StackPanel DetailSection(string key, string title) {
            StackPanel panel = Section(title);
            Border border = (Border)panel.Parent;
            border.Visibility = Visibility.Collapsed;
            detailPanels.Add(key, border);
            Button close = new Button { Content = T("Đóng mục này", "Close panel"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4) };
            close.Click += (sender, args) => border.Visibility = Visibility.Collapsed;
            panel.Children.Insert(0, close);
            return panel;
        }

        /// <summary>
        /// Collapses every registered card except key's, then scrolls that card into view. An
        /// unregistered key throws from the dictionary indexer.
        /// </summary>
        void ShowDetail(string key) {
            foreach (KeyValuePair<string, Border> item in detailPanels) item.Value.Visibility = item.Key == key ? Visibility.Visible : Visibility.Collapsed;
            detailPanels[key].BringIntoView();
        }
        /// <summary>
        /// SingleOrDefault relies on the selection handler keeping at most one device ticked. The
        /// panel is shown first, then a connection is made only if the link is down or points at
        /// another device, and then the panel's own data is loaded.
        /// </summary>
        async Task OpenDetail(string key) {
            BlePiDevice selected = devices.SingleOrDefault(p => p.IsSelected);
            if (selected == null) throw new InvalidOperationException(T("Tích chọn một Raspberry Pi trong danh sách.", "Check one Raspberry Pi in the device list."));
            ShowDetail(key);
            if (!client.Connected || connectedAddress != selected.Address) await Connect();
            if (key == "wifi") await RefreshNetworks();
            if (key == "info") await ReadInformation();
            if (key == "admin") await RefreshInternet();
        }

        /// <summary>
        /// Copies the password into the plain box before showing it. Hiding clears the plain box so
        /// only the PasswordBox keeps the value. Either way the toggle glyph is swapped to match.
        /// </summary>
        void SetPasswordVisible(bool show) {
            if (show) {
                visibleWifiPassword.Text = wifiPassword.Password;
                wifiPassword.Visibility = Visibility.Collapsed;
                visibleWifiPassword.Visibility = Visibility.Visible;
            } else {
                visibleWifiPassword.Visibility = Visibility.Collapsed;
                wifiPassword.Visibility = Visibility.Visible;
                visibleWifiPassword.Clear();
            }
            passwordEye.Content = show ? "\uE728" : "\uE722";
        }

        /// <summary>
        /// Update buttons need three things at once: no operation running, a live link and a
        /// confirmed true. Execute's finally block re-enables every action button first and then
        /// calls this to narrow the update buttons again.
        /// </summary>
        void UpdateInternetControls() {
            foreach (Button button in updateButtons) button.IsEnabled = !busy && client.Connected && internetAvailable == true;
            updateHint.Text = internetAvailable != true
                ? (internetAvailable == false ? T("Loa chưa truy cập được Internet/máy chủ cập nhật. Cấu hình Wi-Fi trước, rồi nhấn Kiểm tra Internet trên loa.", "Speaker cannot reach the Internet/update server. Configure Wi-Fi first, then check speaker Internet again.") : T("Chưa xác nhận Internet trên loa. Kết nối Bluetooth và kiểm tra Internet để bật cập nhật.", "Speaker Internet is not verified. Connect Bluetooth and check Internet to enable updates."))
                : T("Loa có Internet: có thể cập nhật và theo dõi tiến trình qua Bluetooth.", "Speaker has Internet: updates and progress monitoring are available over Bluetooth.");
            updateHint.Foreground = internetAvailable == true ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkOrange;
        }
        /// <summary>
        /// Resets the flag to null before asking, so a stale true cannot keep updates enabled.
        /// Devices without admin support return with the flag still null.
        /// </summary>
        async Task RefreshInternet() {
            RequireConnection();
            internetAvailable = null;
            UpdateInternetControls();
            if (!client.SupportsAdmin) return;
            try {
                // A read-only admin command. The final argument is false here, as it is for every
                // read in this control, and true only for commands that change the device.
                JsonElement result = await client.AdminAsync("connectivity", Token, "", false);
                JsonElement value;
                // Only a JSON true counts. A missing property or any other value kind yields
                // false.
                internetAvailable = result.TryGetProperty("internet", out value) && value.ValueKind == JsonValueKind.True;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception) {
                Status(T("Chưa kiểm tra được Internet. Kiểm tra kết nối hoặc cập nhật btwifiset.py trên loa.", "Cannot verify Internet. Check the connection or update btwifiset.py on the speaker."), true);
            }
            UpdateInternetControls();
        }

        void AddMenuAction(ContextMenu menu, string label, Func<Task> action) {
            // Menu items share Execute with the buttons, so they obey the same single-operation
            // rule, though they are not in actionButtons.
            MenuItem item = new MenuItem { Header = label }; item.Click += async (sender, args) => await Execute(action); menu.Items.Add(item);
        }
        static void AddField(Panel panel, string text, Control input) {
            panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(4, 8, 4, 3), TextWrapping = TextWrapping.Wrap });
            input.Margin = new Thickness(4); input.MinHeight = 30; panel.Children.Add(input);
        }
        Button AddButton(Panel panel, string text, Func<Task> action) {
            Button button = new Button { Content = text, Margin = new Thickness(4) };
            actionButtons.Add(button);
            button.Click += async (s, e) => await Execute(action);
            panel.Children.Add(button);
            return button;
        }
        /// <summary>
        /// Grids are read-only, single-selection and without generated columns. Height may grow 80
        /// units past the minimum, so a minimum of 135 allows up to 215.
        /// </summary>
        static void ConfigureGrid<T>(DataGrid grid, ObservableCollection<T> source, int height) {
            grid.ItemsSource = source; grid.AutoGenerateColumns = false; grid.IsReadOnly = true; grid.CanUserAddRows = false;
            grid.SelectionMode = DataGridSelectionMode.Single; grid.MinHeight = height; grid.MaxHeight = height + 80; grid.Margin = new Thickness(4);
        }
        static void Column(DataGrid grid, string title, string path, int width) { grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(path), Width = width }); }
        /// <summary>
        /// The current operation's token when one exists. Otherwise the closing token, so calls
        /// made outside Execute still stop on Dispose.
        /// </summary>
        CancellationToken Token { get { return operation?.Token ?? closing.Token; } }

        /// <summary>
        /// Runs one user action with shared bookkeeping. A second request while busy, or after
        /// Dispose, is silently dropped. Errors become a status line, plus a message box for
        /// non-cancellation failures. The UI is always restored in finally.
        /// </summary>
        async Task Execute(Func<Task> action) {
            if (busy || closed) return;
            // Linked to closing so that either the Cancel button or Dispose stops the action.
            busy = true; operation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            // Auto scan is cancelled before the action starts, and the phase shows paused or
            // stopped depending on the check box.
            autoScanCancellation?.Cancel(); SetAutoScanPhase(autoScan.IsChecked == true ? "paused" : "stopped");
            controls.IsEnabled = false; cancel.IsEnabled = true; progress.IsIndeterminate = true; progress.Visibility = Visibility.Visible;
            foreach (Button button in actionButtons) button.IsEnabled = false;
            // Awaits the cancelled scan loop before the action, so scanning and the action never
            // overlap. AutoScanLoop swallows its own cancellation, so this await does not throw
            // for that reason.
            try { if (autoScanTask != null) await autoScanTask; await action(); }
            catch (OperationCanceledException) {
                if (!closed) {
                    // If the link dropped during the cancelled step, stale device data is cleared
                    // before reporting.
                    if (!client.Connected) ClearDeviceData();
                    Status(T("Thao tác đã dừng hoặc hết thời gian chờ. Kết nối lại để kiểm tra trạng thái; Wi-Fi có thể vẫn hoàn tất trên Raspberry Pi.", "Cancelled or timed out. Reconnect to verify; the task may still complete on Raspberry Pi."), true);
                }
            }
            catch (Exception error) { if (!closed) { Status(error.Message, true); MessageBox.Show(Window.GetWindow(this), error.Message, panelTitle, MessageBoxButton.OK, MessageBoxImage.Warning); } }
            finally {
                operation.Dispose(); operation = null; busy = false;
                // Catches a link lost during the action without a Disconnected event having
                // cleaned up yet. The state and ticks are reset so nothing points at a dead
                // device.
                if (!closed && !client.Connected && connectedAddress != null) { connectedAddress = null; connectedName = ""; ClearDeviceData(); ClearSelection(); }
                // Restores the UI, lets UpdateInternetControls re-disable the update buttons, and
                // restarts auto scan, now that busy is false.
                if (!closed) { controls.IsEnabled = true; cancel.IsEnabled = false; progress.Visibility = Visibility.Collapsed; foreach (Button button in actionButtons) button.IsEnabled = true; UpdateInternetControls(); StartAutoScan(); }
            }
        }
        /// <summary>
        /// Sets the visible status line in red for failures and green otherwise, and appends a
        /// timestamped copy to the operation log.
        /// </summary>
        void Status(string message, bool failed = false) {
            state.Text = message; state.Foreground = failed ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.DarkGreen;
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
            // Trims the log once it passes 24,000 characters by keeping the last 18,000. A
            // 24,010-character log is cut from offset 6,010.
            if (log.Text.Length > 24000) log.Text = log.Text.Substring(log.Text.Length - 18000); log.ScrollToEnd();
        }
        void UpdateConnectionState() {
            // Prefers the row's current name, which may have been upgraded to the full name. It
            // falls back to connectedName, which is the name plus MAC saved at connect time.
            string name = devices.FirstOrDefault(p => p.Address == connectedAddress)?.Name ?? connectedName;
            RenderConnectionState(client.Connected && connectedAddress != null, name);
        }
        void RenderConnectionState(bool connected, string name) {
            connectionState.Text = connected ? T("Đang kết nối Bluetooth tới thiết bị: ", "Connected via Bluetooth to device: ") + name : T("Chưa có thiết bị Bluetooth nào được kết nối", "No Bluetooth device is connected");
            connectionState.Foreground = connected ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Firebrick;
        }
        /// <summary>
        /// Needs both a live client and a ticked row whose address matches the connected one.
        /// Unticking the connected device therefore blocks device commands.
        /// </summary>
        void RequireConnection() { if (!client.Connected || !devices.Any(p => p.IsSelected && p.Address == connectedAddress)) throw new InvalidOperationException(T("Tích chọn và kết nối Raspberry Pi qua Bluetooth trước.", "Check and connect to a Raspberry Pi over Bluetooth first.")); }

        async Task Scan() {
            Status(T("Đang quét dịch vụ BTwifiSet trong 15 giây…", "Scanning for BTwifiSet services for 15 seconds…"));
            // Passes no per-device callback, so results arrive only as the final list.
            List<BlePiDevice> found = await BtWifiClient.ScanAsync(Token, null);
            // Merging keeps earlier rows, so the count reported below includes devices found in
            // previous scans.
            foreach (BlePiDevice item in found) MergeDevice(item);
            // Highlights the first row in the grid without ticking it. Ticking is what Connect and
            // OpenDetail look at.
            if (devices.Count > 0) deviceGrid.SelectedIndex = 0;
            Status(T("Tìm thấy ", "Found ") + devices.Count + T(" Raspberry Pi có BTwifiSet.", " Raspberry Pi devices with BTwifiSet."));
        }
        async Task Connect() {
            BlePiDevice item = devices.SingleOrDefault(p => p.IsSelected);
            if (item == null) throw new InvalidOperationException(T("Tích chọn một Raspberry Pi trong danh sách.", "Check one Raspberry Pi in the device list."));
            Status(T("Đang kết nối Bluetooth: ", "Connecting Bluetooth: ") + item.Name);
            // Previous connection state is cleared before connecting, so a failed attempt leaves
            // nothing stale on screen.
            connectedAddress = null; connectedName = ""; ClearDeviceData();
            try { await client.ConnectAsync(item.Address, blePassword.Password, Token); }
            finally { blePassword.Clear(); }
            // HasFullName stops later scans from overwriting this name with the advertised one in
            // MergeDevice.
            if (!string.IsNullOrWhiteSpace(client.FullName)) { item.Name = client.FullName; item.HasFullName = true; }
            connectedAddress = item.Address; connectedName = item.Name + " (" + item.Mac + ")"; security.Text = client.SecurityDescription; UpdateConnectionState(); Status(T("Đã xác nhận kết nối BTwifiSet: ", "BTwifiSet connection verified: ") + connectedName);
        }
        /// <summary>
        /// Resets everything learned from the connected device and redraws the internet and
        /// connection indicators. It does not touch the device list or ticks.
        /// </summary>
        void ClearDeviceData() { networks.Clear(); information.Clear(); adminOutput.Clear(); security.Text = ""; ssid.Clear(); wifiPassword.Clear(); SetPasswordVisible(false); saved.IsChecked = false; webAddress = null; internetAvailable = null; UpdateInternetControls(); UpdateConnectionState(); }
        /// <summary>
        /// Sets selecting so the IsSelected handler ignores these changes; otherwise each unticked
        /// connected row would trigger Disconnect again. Afterwards all detail cards are collapsed.
        /// </summary>
        void ClearSelection() { selecting = true; try { foreach (BlePiDevice item in devices) item.IsSelected = false; deviceGrid.SelectedItem = null; } finally { selecting = false; } foreach (Border detail in detailPanels.Values) detail.Visibility = Visibility.Collapsed; }
        /// <summary>
        /// clearSelection is false when the user has just ticked a different device, so the new
        /// tick survives the disconnect.
        /// </summary>
        void Disconnect(bool clearSelection = true) { client.Disconnect(); connectedName = ""; connectedAddress = null; ClearDeviceData(); if (clearSelection) ClearSelection(); Status(T("Đã ngắt Bluetooth. Kết nối Wi-Fi của Raspberry Pi được giữ nguyên.", "Bluetooth disconnected. Raspberry Pi Wi-Fi is unchanged.")); }

        async Task RefreshNetworks() {
            RequireConnection(); Status(T("Đang quét Wi-Fi trên Raspberry Pi…", "Scanning Wi-Fi on Raspberry Pi…"));
            List<BleWifiNetwork> result = await client.NetworksAsync(Token);
            networks.Clear(); foreach (BleWifiNetwork item in result) networks.Add(item);
            // Selects the row the device reports as connected. When none is connected, FindIndex
            // returns -1 and Math.Max turns it into row 0. The selection fills the SSID field
            // through SelectionChanged.
            if (networks.Count > 0) wifiGrid.SelectedIndex = Math.Max(0, networks.ToList().FindIndex(n => n.Connected));
            Status(T("Đã nhận ", "Received ") + networks.Count + T(" mạng Wi-Fi.", " Wi-Fi networks."));
        }
        async Task ConnectNetwork() {
            // The SSID is captured before the call and compared against the device's report
            // afterwards.
            RequireConnection(); string requested = ssid.Text; string response;
            try { response = await client.ConnectWifiAsync(requested, wifiPassword.Password, saved.IsChecked == true, Token); }
            finally { wifiPassword.Clear(); }
            // Only the exact reply "wifi:FAIL" is treated as a flat failure. Anything else is
            // parsed as the network the device ended up on.
            if (response == "wifi:FAIL") throw new InvalidOperationException(T("Raspberry Pi chưa kết nối được Wi-Fi. Kiểm tra SSID và mật khẩu.", "Raspberry Pi could not connect. Check the SSID and password."));
            // Substring(5) drops the five-character "wifi:" prefix before parsing the network
            // description.
            BleWifiNetwork actual = BleWifiNetwork.Parse(response.Substring(5));
            // Success requires both a connected state and the requested SSID. Joining some other
            // saved network still counts as a failure.
            if (!actual.Connected || actual.Ssid != requested) throw new InvalidOperationException(T("Chưa kết nối được mạng yêu cầu. Raspberry Pi báo mạng hiện tại: ", "Requested network was not connected. Raspberry Pi reports: ") + actual.Ssid);
            Status(T("Đã kết nối Wi-Fi: ", "Wi-Fi connected: ") + actual.Ssid);
            // After a successful join, the IP, network list and Internet state are refreshed in
            // that order. The new IP sets webAddress, and the Internet check can enable updates.
            await ReadInformation(); await RefreshNetworks(); await RefreshInternet();
        }
        async Task ReadInformation() {
            // Clears the previous web address and text first, so a failed read cannot leave an old
            // IP usable by OpenWeb.
            RequireConnection(); webAddress = null; information.Clear();
            foreach (string command in new[] { "infoIP", "infoMac" }) {
                string response = await client.InformationAsync(command, Token);
                // Each reply carries a five-character prefix that is stripped before the JSON is
                // parsed. Malformed JSON throws to Execute.
                using (JsonDocument parsed = JsonDocument.Parse(response.Substring(5))) {
                    information.AppendText(command + Environment.NewLine + JsonSerializer.Serialize(parsed.RootElement, new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
                    // Only the infoIP reply is searched for a web address.
                    if (command == "infoIP") FindWebAddress(parsed.RootElement); }
            }
            Status(T("Đã đọc IP và MAC: ", "Read IP and MAC: ") + connectedName);
        }
        /// <summary>
        /// Recursively searches the JSON, depth-first in document order. The first string
        /// containing a usable IPv4 address wins, because later strings are skipped once webAddress
        /// is set.
        /// </summary>
        void FindWebAddress(JsonElement value) {
            if (value.ValueKind == JsonValueKind.Object) {
                foreach (JsonProperty property in value.EnumerateObject()) FindWebAddress(property.Value);
            }
            else if (value.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement item in value.EnumerateArray()) FindWebAddress(item);
            }
            else if (value.ValueKind == JsonValueKind.String && webAddress == null) {
                string text = value.GetString() ?? "";
                foreach (string token in text.Split(new[] { ' ', '\n', '\r', '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                    IPAddress address;
                    if (IPAddress.TryParse(token, out address) && address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast)) {
                        webAddress = "http://" + address + "/"; break;
                    }
                }
            }
        }
        /// <summary>
        /// Unlike ReadInformation, this replaces the information box with one pretty-printed reply,
        /// after the same five-character prefix is stripped.
        /// </summary>
        async Task ReadExtra(string command) {
            RequireConnection();
            string response = await client.InformationAsync(command, Token);
            using (JsonDocument parsed = JsonDocument.Parse(response.Substring(5)))
                information.Text = JsonSerializer.Serialize(parsed.RootElement, new JsonSerializerOptions { WriteIndented = true });
            Status(T("Đã nhận thông tin: ", "Received: ") + command);
        }
        Task OpenWeb() {
            if (webAddress == null) throw new InvalidOperationException(T("Đọc IP trước; Raspberry Pi cần có IPv4 và máy tính cần truy cập được mạng đó.", "Read the IP first. Raspberry Pi needs IPv4 and this PC must be able to reach that network."));
            // UseShellExecute hands the URL to the system's default handler instead of treating it
            // as an executable path.
            Process.Start(new ProcessStartInfo(webAddress) { UseShellExecute = true });
            return Task.CompletedTask;
        }
        async Task ForgetNetwork() {
            RequireConnection(); BleWifiNetwork item = wifiGrid.SelectedItem as BleWifiNetwork;
            // Only rows the device reports as saved can be forgotten.
            if (item == null || !item.Saved) throw new InvalidOperationException(T("Chọn mạng Wi-Fi đã lưu để xóa.", "Select a saved Wi-Fi network to forget."));
            if (MessageBox.Show(Window.GetWindow(this), T("Xóa thông tin Wi-Fi đã lưu cho ", "Forget saved Wi-Fi for ") + item.Ssid + "?", panelTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The list is re-read afterwards so the grid shows the device's updated saved state.
            await client.ForgetWifiAsync(item.Ssid, Token); Status(T("Đã xóa mạng: ", "Forgot network: ") + item.Ssid); await RefreshNetworks();
        }
        /// <summary>
        /// Only messages starting with "crypto:" reach the log. Each one is queued to the
        /// dispatcher and dropped if the control is closed by the time it runs.
        /// </summary>
        void OnMessage(string message) { if (!closed && !Dispatcher.HasShutdownStarted && message.StartsWith("crypto:")) Dispatcher.BeginInvoke(new Action(() => { if (!closed) log.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine); })); }
        void OnDisconnected() {
            if (closed || Dispatcher.HasShutdownStarted) return;
            // The address is captured when the event is raised. The queued work compares against
            // it, so a disconnect that arrives late cannot wipe a newer connection.
            ulong? disconnectedAddress = connectedAddress;
            Dispatcher.BeginInvoke(new Action(() => {
                // A newer, user-initiated connection may already own this control.
                if (!closed && connectedAddress == disconnectedAddress) {
                    connectedAddress = null; connectedName = ""; ClearDeviceData(); ClearSelection();
                    Status(T("Mất kết nối Bluetooth. Quét/kết nối lại; Wi-Fi trên Raspberry Pi vẫn giữ nguyên.", "Bluetooth disconnected. Scan/connect again; Raspberry Pi Wi-Fi remains unchanged."), true);
                }
            }));
        }

        /// <summary>
        /// Called when the page becomes visible or hidden. Hiding cancels the loop and shows paused
        /// or stopped according to the check box.
        /// </summary>
        internal void SetActive(bool value) {
            active = value;
            if (value) StartAutoScan(); else { autoScanCancellation?.Cancel(); SetAutoScanPhase(autoScan.IsChecked == true ? "paused" : "stopped"); }
        }
        void SetAutoScanPhase(string phase) {
            autoScanPhase = phase;
            RotateTransform rotation = (RotateTransform)autoScanIcon.RenderTransform;
            // Clearing the animation first, and resetting the angle, stops any previous spin
            // before the new phase is drawn.
            rotation.BeginAnimation(RotateTransform.AngleProperty, null); rotation.Angle = 0;
            autoScanIcon.Foreground = autoScanStatus.Foreground = phase == "scanning" ? System.Windows.Media.Brushes.RoyalBlue
                : phase == "error" ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.SlateGray;
            autoScanIcon.Text = phase == "scanning" ? "↻" : phase == "waiting" ? "◷" : phase == "error" ? "!" : "Ⅱ";
            autoScanStatus.Text = phase == "scanning" ? T("Đang quét…", "Scanning…") : phase == "waiting" ? T("Đang nghỉ — 5 giây", "Waiting — 5 seconds")
                : phase == "error" ? T("Đã dừng do lỗi", "Stopped due to an error") : phase == "stopped" ? T("Đã tắt tự động quét", "Auto scan is off") : T("Tạm dừng", "Paused");
            // Only the scanning phase spins the icon, one full turn per second, repeated until the
            // next phase change clears it.
            if (phase == "scanning") rotation.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }
        /// <summary>
        /// Starts a loop only when open, visible, idle, ticked and no earlier loop is still
        /// running. The previous source is disposed before a new linked one replaces it.
        /// </summary>
        void StartAutoScan() {
            if (closed || !active || busy || autoScan.IsChecked != true || (autoScanTask != null && !autoScanTask.IsCompleted)) return;
            autoScanCancellation?.Dispose();
            autoScanCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            autoScanTask = AutoScanLoop(autoScanCancellation.Token);
        }
        /// <summary>
        /// Scans, merges results, then waits 5 seconds, until cancelled, hidden or unticked. The
        /// code after each await resumes on the UI thread it was started from, so it updates
        /// controls directly.
        /// </summary>
        async Task AutoScanLoop(CancellationToken token) {
            try {
                while (!token.IsCancellationRequested && active && autoScan.IsChecked == true) {
                    SetAutoScanPhase("scanning");
                    // The per-device callback may arrive off the UI thread. Each device is queued
                    // to the dispatcher and merged as soon as it is seen.
                    List<BlePiDevice> result = await BtWifiClient.ScanAsync(token, item => {
                        if (closed || token.IsCancellationRequested || Dispatcher.HasShutdownStarted) return;
                        try {
                            Dispatcher.BeginInvoke(new Action(() => { if (!closed && !token.IsCancellationRequested) MergeDevice(item); }));
                        } catch (InvalidOperationException) {
                            // WPF also reports a dispatcher shutdown/access race as InvalidOperationException.
                        }
                    });
                    // The final list is merged too. Merging by address makes this harmless for
                    // devices the callback already added.
                    foreach (BlePiDevice item in result) MergeDevice(item);
                    // The status line is only overwritten when no user operation is running, so an
                    // operation's own message is not replaced.
                    if (!busy) state.Text = T("Tự động quét: ", "Auto scan: ") + devices.Count + T(" thiết bị; nghỉ 5 giây…", " devices; next scan in 5 seconds…");
                    SetAutoScanPhase("waiting");
                    // The wait takes the token, so cancelling ends the 5-second pause at once.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                }
            } catch (OperationCanceledException) {
            } catch (Exception error) {
                if (!closed) {
                    // Any other error turns auto scan off. Unticking fires the Unchecked handler,
                    // and the phase is then set to error so that message stays visible.
                    autoScan.IsChecked = false;
                    SetAutoScanPhase("error");
                    Status(error.Message, true);
                }
            } finally {
                // Resets the icon to paused or stopped, except after an error, whose phase is
                // kept.
                if (!closed && autoScanPhase != "error") SetAutoScanPhase(autoScan.IsChecked == true ? "paused" : "stopped");
                // Restarts after a cancellation only if the page is still visible, idle and
                // ticked. It is queued rather than called, because this task has not completed yet
                // and StartAutoScan would refuse to start.
                if (!closed && active && !busy && autoScan.IsChecked == true && token.IsCancellationRequested)
                    Dispatcher.BeginInvoke(new Action(StartAutoScan));
            }
        }
        /// <summary>
        /// Walks up from the clicked element to the grid. Reaching a ToggleButton, such as the
        /// row's check box, returns without acting. Reaching a row ticks its device. It only ever
        /// ticks and never unticks.
        /// </summary>
        void SelectDeviceFromClick(DependencyObject source) {
            for (DependencyObject current = source; current != null && current != deviceGrid;
                 current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current)) {
                if (current is System.Windows.Controls.Primitives.ToggleButton) return;
                DataGridRow row = current as DataGridRow;
                if (row != null) {
                    BlePiDevice device = row.Item as BlePiDevice;
                    if (device != null) device.IsSelected = true;
                    return;
                }
            }
        }
        /// <summary>
        /// Rows are keyed by Bluetooth address. A new address gets a handler and is appended; a
        /// known one only refreshes its name and signal.
        /// </summary>
        void MergeDevice(BlePiDevice incoming) {
            BlePiDevice existing = devices.FirstOrDefault(p => p.Address == incoming.Address);
            if (existing == null) {
                // Attached once per device. Any tick change hides the detail cards. Unticking the
                // connected device disconnects fully. Ticking unticks every other row under the
                // selecting guard and drops a link to a different device while keeping the new
                // tick.
                incoming.PropertyChanged += (s, e) => {
                    if (e.PropertyName != "IsSelected" || selecting) return;
                    foreach (Border detail in detailPanels.Values) detail.Visibility = Visibility.Collapsed;
                    if (!incoming.IsSelected) { if (connectedAddress == incoming.Address) Disconnect(); }
                    else {
                        selecting = true;
                        try { foreach (BlePiDevice item in devices.Where(p => p != incoming)) item.IsSelected = false; deviceGrid.SelectedItem = incoming; } finally { selecting = false; }
                        if (connectedAddress != null && connectedAddress != incoming.Address) Disconnect(false);
                    }
                };
                devices.Add(incoming);
            } else {
                // Keeps a full name read from a connection, otherwise takes the latest advertised
                // name. RSSI is always refreshed.
                if (!existing.HasFullName) existing.Name = incoming.Name;
                existing.Rssi = incoming.Rssi;
            }
        }
        public void Dispose() {
            // Guarded so a second call does nothing. closed is set first, so queued callbacks and
            // handlers stop touching the UI. Then auto scan, the closing token and the current
            // operation are cancelled.
            if (closed) return; closed = true; active = false; autoScanCancellation?.Cancel(); closing.Cancel(); operation?.Cancel();
            SetAutoScanPhase("stopped");
            // Events are unhooked before the client is disposed, so no late event reaches this
            // control.
            client.Message -= OnMessage; client.Disconnected -= OnDisconnected; client.Dispose();
        }
        async Task Authenticate() {
            // Needs a live link and a device that reports admin support.
            RequireConnection(); if (!client.SupportsAdmin) throw new InvalidOperationException(T("Cần cập nhật btwifiset.py bản VBot mới trên Raspberry Pi.", "Update the VBot btwifiset.py on Raspberry Pi first."));
            if (client.Authenticated) { Status(T("Đã xác thực quản trị.", "Management already authenticated.")); return; }
            // Authentication locks the device with the entered password, so the user must confirm
            // before the password is sent.
            if (MessageBox.Show(Window.GetWindow(this), T("Khóa BTwifiSet bằng mật khẩu đã nhập để bật quyền quản trị? Các lần kết nối sau cần mật khẩu này.", "Lock BTwifiSet with the entered password to enable management? Future connections will require this password."), panelTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The password is wiped whether authentication succeeds or fails.
            try { await client.AuthenticateAsync(blePassword.Password, Token); security.Text = client.SecurityDescription; Status(T("Đã xác thực quản trị.", "Management authenticated.")); }
            finally { blePassword.Clear(); }
        }
        async Task RunDiagnostic() {
            RequireConnection(); ComboBoxItem selected = (ComboBoxItem)diagnostic.SelectedItem;
            // The overview entry uses its own command and shows the whole JSON reply. Every other
            // entry sends its tag to the diagnostic command.
            if ((string)selected.Tag == "overview") {
                JsonElement overview = await client.AdminAsync("system_status", Token, "", false);
                adminOutput.Text = JsonSerializer.Serialize(overview, new JsonSerializerOptions { WriteIndented = true });
                Status(T("Đã đọc tổng quan hệ thống.", "System overview received."));
                return;
            }
            JsonElement result = await client.AdminAsync("diagnostic", Token, (string)selected.Tag, false);
            // GetProperty throws if "output" is missing, and Execute reports that as an error.
            adminOutput.Text = result.GetProperty("output").GetString() ?? "";
            Status(T("Lệnh kiểm tra hoàn tất; mã trả về: ", "Diagnostic completed; exit code: ") + result.GetProperty("exit_code"));
        }
        /// <summary>
        /// Adds an authentication check on top of RequireConnection, for commands that change or
        /// expose more of the device.
        /// </summary>
        void RequireManagement() { RequireConnection(); if (!client.Authenticated) throw new InvalidOperationException(T("Cần xác thực quản trị trước.", "Authenticate management first.")); }
        /// <summary>
        /// Reading a status needs only a connection, not authentication.
        /// </summary>
        async Task ReadServiceStatus() {
            RequireConnection(); ComboBoxItem choice = (ComboBoxItem)serviceChoice.SelectedItem;
            JsonElement result = await client.AdminAsync("service_status", Token, (string)choice.Tag, false);
            adminOutput.Text = choice.Content + Environment.NewLine + result.GetProperty("output").GetString();
            Status(T("Đã đọc trạng thái dịch vụ: ", "Service status received: ") + choice.Content);
        }
        async Task ControlService(string action) {
            RequireManagement(); ComboBoxItem choice = (ComboBoxItem)serviceChoice.SelectedItem;
            string label = action == "start" ? T("Khởi chạy", "Start") : action == "stop" ? T("Dừng", "Stop") : T("Khởi động lại", "Restart");
            string warning = T("Thao tác thực hiện sau 5 giây. Điều khiển dịch vụ Bluetooth có thể ngắt kết nối; nếu dừng Bluetooth, bạn cần bật lại qua cách khác.", "Action runs after 5 seconds. Bluetooth service controls may disconnect you; stopping Bluetooth requires another way to start it again.");
            if (MessageBox.Show(Window.GetWindow(this), label + " " + choice.Content + " — " + connectedName + "?\n\n" + warning, panelTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The argument is tag and action joined by a colon, for example "vbot:restart".
            JsonElement result = await client.AdminAsync("service_control", Token, (string)choice.Tag + ":" + action, true);
            adminOutput.Text = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            Status(T("Đã lên lịch thao tác dịch vụ sau 5 giây: ", "Service action scheduled in 5 seconds: ") + choice.Content);
            // Bluetooth-related services may drop the link, so the follow-up read is skipped for
            // them. For the others, it waits 6 seconds, just past the 5-second schedule, and
            // re-reads the status if the link is still up.
            if ((string)choice.Tag != "bluetooth" && (string)choice.Tag != "btwifi") {
                await Task.Delay(TimeSpan.FromSeconds(6), Token);
                if (client.Connected) await ReadServiceStatus();
            }
        }
        async Task ReadLogs() {
            RequireManagement(); ComboBoxItem choice = (ComboBoxItem)logChoice.SelectedItem;
            // The argument is the log tag plus a filter, for example "vbot_file:error" when errors
            // only is ticked, or "vbot_file:all" otherwise.
            JsonElement result = await client.AdminAsync("logs", Token, (string)choice.Tag + ":" + (errorsOnly.IsChecked == true ? "error" : "all"), false);
            adminOutput.Text = choice.Content + Environment.NewLine + result.GetProperty("output").GetString();
            Status(T("Đã đọc nhật ký gần nhất: ", "Recent logs received: ") + choice.Content);
        }
        Task SaveAdminOutput() {
            // The default file name carries a timestamp such as VBot_Bluetooth_20240131_154500.
            // Only the text currently in the output box is written.
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Text (*.txt)|*.txt", DefaultExt = ".txt", FileName = "VBot_Bluetooth_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) File.WriteAllText(dialog.FileName, adminOutput.Text);
            return Task.CompletedTask;
        }
        async Task RebootSpeaker() {
            RequireManagement();
            if (MessageBox.Show(Window.GetWindow(this), T("Khởi động lại loa sau 5 giây? Kết nối Bluetooth và âm thanh sẽ bị ngắt.", "Reboot speaker in 5 seconds? Bluetooth and audio will disconnect.") + "\n" + connectedName, panelTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The reboot is acknowledged before it takes effect, so the link is expected to drop
            // soon after this reply.
            JsonElement result = await client.AdminAsync("reboot", Token, "", true);
            adminOutput.Text = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            Status(T("Loa đã nhận lệnh khởi động lại sau 5 giây. Đợi loa khởi động rồi kết nối lại.", "Speaker acknowledged reboot in 5 seconds. Reconnect after it starts."));
        }
        /// <summary>
        /// The parameter named operation holds the command name and hides the cancellation-source
        /// field of the same name within this method.
        /// </summary>
        async Task Management(string operation) {
            RequireConnection();
            if (operation == "update_program" || operation == "update_web") {
                // Updates re-check Internet right before starting, even if an earlier check
                // succeeded, and this happens before the authentication check.
                await RefreshInternet();
                if (internetAvailable != true) throw new InvalidOperationException(T("Chưa có Internet trên loa. Cấu hình Wi-Fi và kiểm tra lại trước khi cập nhật.", "Speaker Internet is unavailable. Configure Wi-Fi and check again before updating."));
            }
            if (!client.Authenticated) throw new InvalidOperationException(T("Cần xác thực quản trị trước.", "Authenticate management first."));
            string label = operation == "reset_wifi" ? T("xóa toàn bộ cấu hình Wi-Fi đã lưu", "delete all saved Wi-Fi profiles") : operation == "update_program" ? T("cập nhật chương trình VBot", "update the VBot program") : T("cập nhật giao diện VBot", "update the VBot WebUI");
            if (MessageBox.Show(Window.GetWindow(this), T("Xác nhận ", "Confirm ") + label + " — " + connectedName + "?", panelTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Shows the job the device started, then polls it until it stops running.
            ShowJob(await client.AdminAsync(operation, Token, "", true));
            await CheckJob();
        }
        /// <summary>
        /// A missing "state" shows as "unknown". Only the state "error" is shown as a failure.
        /// </summary>
        void ShowJob(JsonElement job) { adminOutput.Text = JsonSerializer.Serialize(job, new JsonSerializerOptions { WriteIndented = true }); string state = job.TryGetProperty("state", out JsonElement value) ? value.GetString() ?? "unknown" : "unknown"; Status(T("Tác vụ trên Raspberry Pi: ", "Raspberry Pi task: ") + state, state == "error"); }
        async Task CheckJob() {
            // Polls every 2 seconds while the state is "running". Any other or missing state ends
            // the loop, and cancellation ends the wait.
            RequireConnection(); while (true) { JsonElement job = await client.AdminAsync("job", Token, "", false); ShowJob(job); if (!job.TryGetProperty("state", out JsonElement value) || value.GetString() != "running") return; await Task.Delay(2000, Token); }
        }
        /// <summary>
        /// Strings never registered through T are returned unchanged.
        /// </summary>
        string Translate(string value) { string[] pair; return translations.TryGetValue(value, out pair) ? pair[english ? 1 : 0] : value; }
        /// <summary>
        /// Recursively swaps registered text on text blocks, headers, content and tooltips across
        /// the logical tree. A DataGrid is handled on its own: its column headers and context menu
        /// are not reached through its logical children, and Items.Refresh redraws its cells. The
        /// child list is copied before recursing.
        /// </summary>
        void Localize(DependencyObject node) {
            TextBlock text = node as TextBlock; if (text != null) text.Text = Translate(text.Text);
            HeaderedContentControl headered = node as HeaderedContentControl; if (headered != null && headered.Header as string != null) headered.Header = Translate((string)headered.Header);
            HeaderedItemsControl itemHeader = node as HeaderedItemsControl; if (itemHeader != null && itemHeader.Header as string != null) itemHeader.Header = Translate((string)itemHeader.Header);
            ContentControl content = node as ContentControl; if (content != null && content.Content as string != null) content.Content = Translate((string)content.Content);
            FrameworkElement element = node as FrameworkElement; if (element != null && element.ToolTip as string != null) element.ToolTip = Translate((string)element.ToolTip);
            DataGrid grid = node as DataGrid;
            if (grid != null) {
                foreach (DataGridColumn column in grid.Columns) {
                    string header = column.Header as string;
                    if (header != null) column.Header = Translate(header);
                }
                if (grid.ContextMenu != null) foreach (MenuItem item in grid.ContextMenu.Items) Localize(item);
                grid.Items.Refresh();
            } else foreach (DependencyObject child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToArray()) Localize(child);
        }
    }
}

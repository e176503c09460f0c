/*
 * Scans the local network for VBot servers and clients, keeps a saved inventory of them, and hosts
 * tabs for Bluetooth, LAN inventory, mDNS browsing and serial logs, each created the first time
 * its tab is selected. A scan first gathers mDNS announcements once and caches them in
 * scanAnnouncements, so the server and client passes of Scan All share one discovery round. Each
 * pass then probes every address in the chosen /24 plus the announced IPs over HTTP, with at most
 * 32 requests in flight, and merges the results into Servers and Clients. BeginScan and EndScan
 * bracket every scan: they create and dispose the cancellation source and lock the inputs, and
 * afterwards they mark unconfirmed devices, renumber the rows and save the inventory. All visible
 * text goes through L, and settings are loaded at construction and saved when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
namespace VBotScanDevice
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded in the field initializer, which runs before the constructor body, so the
        /// constructor can already read the stored ports, subnet, language and window geometry.
        /// </summary>
        private readonly AppSettings settings = AppSettings.Load();
        /// <summary>
        /// Each tab control stays null until its tab is first selected, so every call elsewhere
        /// goes through the null-conditional operator.
        /// </summary>
        private BluetoothWifiControl? bluetoothWifiControl;
        private MdnsBrowserControl? mdnsBrowserControl;
        private SerialLogControl? serialLogControl;
        private LanInventoryControl? lanInventoryControl;
        /// <summary>
        /// Non-null only between BeginScan and EndScan; the Stop button and the Closing handler
        /// cancel the running scan through it.
        /// </summary>
        private CancellationTokenSource? scanCancellation;
        private bool isEnglish;
        /// <summary>
        /// isScanning makes ValidateInputs reject new scans and blocks alias edits; isClosing
        /// suppresses message boxes, progress updates and re-enabling of controls while the window
        /// shuts down.
        /// </summary>
        private bool isScanning, isClosing;
        /// <summary>
        /// Reset to null by BeginScan and filled on first use by GetAnnouncementsAsync, so later
        /// passes in the same scan reuse the same list.
        /// </summary>
        private List<MdnsDiscovery.Device>? scanAnnouncements;
        /// <summary>
        /// Bound to the grids through DataContext = this; rows are added by LoadInventory and
        /// DeviceInventory.Merge and removed only by ClearButton_Click.
        /// </summary>
        public ObservableCollection<ServerDevice> Servers { get; } = new();
        public ObservableCollection<ClientDevice> Clients { get; } = new();

        public MainWindow()
        {
            InitializeComponent();
            ServerGrid.FrozenColumnCount = 2; ClientGrid.FrozenColumnCount = 2;
            MdnsOnlyBox.IsChecked = false; DataContext = this;
            // The subnet box is filled from settings before LoadNetworks selects an adapter,
            // because NetworkBox_SelectionChanged only overwrites the subnet when the saved subnet
            // is blank.
            ServerPortsBox.Text = settings.ServerPorts; ClientPortsBox.Text = settings.ClientPorts; SubnetBox.Text = settings.Subnet; LoadNetworks();
            // The window is not loaded yet, so LanguageBox_SelectionChanged only updates isEnglish
            // here, and ApplyLanguage is called explicitly further down.
            LanguageBox.SelectedIndex = settings.Language == "en" ? 1 : 0;
            // A stored size of zero or less means nothing was saved, so the XAML size is kept;
            // otherwise the stored size is clamped up to the minimum.
            if (settings.WindowWidth > 0) Width = Math.Max(MinWidth, settings.WindowWidth);
            if (settings.WindowHeight > 0) Height = Math.Max(MinHeight, settings.WindowHeight);
            RestoreWindowPlacement();
            // Loads the inventory before ApplyLanguage so the restored devices' statuses are
            // translated along with everything else.
            LoadInventory();
            ApplyLanguage();
            // isClosing is set before cancelling, so the EndScan that runs after cancellation
            // skips re-enabling controls and stays silent if saving fails.
            Closing += (_, _) => { isClosing = true; scanCancellation?.Cancel(); SaveSettings(); };
        }
        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from selectors nested inside the tabs, so only
            // events raised by MainTabs itself pass; the null checks cover events fired while
            // InitializeComponent is still assigning the named elements.
            if (MainTabs == null || BluetoothTab == null || e.Source != MainTabs) return;
            // Each of the four hosted tabs follows the same pattern: create it on first selection,
            // place it in its host, register disposal on Closed, then activate it; whenever its
            // tab is not selected, an existing instance is deactivated.
            if (LanInventoryTab != null && LanInventoryTab.IsSelected)
            {
                try
                {
                    // If the constructor throws, the field stays null, so selecting the tab again
                    // retries the creation.
                    if (lanInventoryControl == null)
                    {
                        lanInventoryControl = new LanInventoryControl(isEnglish);
                        LanInventoryTabHost.Content = lanInventoryControl;
                        // Registered inside the null check, so the Closed handler is attached only
                        // once per control.
                        Closed += (_, _) => lanInventoryControl?.Dispose();
                    }
                    lanInventoryControl.SetActive(true);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, L("Không mở được quét LAN", "Cannot open LAN scanner"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
            else lanInventoryControl?.SetActive(false);
            if (BluetoothTab.IsSelected)
            {
                try
                {
                    if (bluetoothWifiControl == null)
                    {
                        bluetoothWifiControl = new BluetoothWifiControl(isEnglish);
                        BluetoothTabHost.Content = bluetoothWifiControl;
                        Closed += (_, _) => bluetoothWifiControl?.Dispose();
                    }
                    bluetoothWifiControl.SetActive(true);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            }
            else bluetoothWifiControl?.SetActive(false);
            if (MdnsTab != null && MdnsTab.IsSelected)
            {
                try
                {
                    if (mdnsBrowserControl == null)
                    {
                        mdnsBrowserControl = new MdnsBrowserControl(isEnglish);
                        MdnsTabHost.Content = mdnsBrowserControl;
                        Closed += (_, _) => mdnsBrowserControl?.Dispose();
                    }
                    mdnsBrowserControl.SetActive(true);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, L("Không mở được mDNS", "Cannot open mDNS"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
            else mdnsBrowserControl?.SetActive(false);
            if (SerialLogsTab != null && SerialLogsTab.IsSelected)
            {
                try
                {
                    if (serialLogControl == null)
                    {
                        serialLogControl = new SerialLogControl(isEnglish);
                        SerialLogsTabHost.Content = serialLogControl;
                        Closed += (_, _) => serialLogControl?.Dispose();
                    }
                    serialLogControl.SetActive(true);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, L("Không mở được Serial Logs", "Cannot open Serial Logs"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
            else serialLogControl?.SetActive(false);
        }
        /// <summary>
        /// Restored devices start with SeenInScan false and a "saved, not scanned" status; a null
        /// list in the file counts as empty. If loading fails partway, the devices added before the
        /// exception stay in the grid.
        /// </summary>
        private void LoadInventory()
        {
            try
            {
                DeviceInventory inventory = DeviceInventory.Load();
                foreach (ServerDevice device in inventory.Servers ?? new()) { device.SeenInScan = false; device.Status = L("Đã lưu - chưa quét", "Saved - not scanned"); Servers.Add(device); }
                foreach (ClientDevice device in inventory.Clients ?? new()) { device.SeenInScan = false; device.Status = L("Đã lưu - chưa quét", "Saved - not scanned"); Clients.Add(device); }
                RefreshInventory();
            }
            catch (Exception ex) { MessageBox.Show(this, L("Không đọc được danh sách đã lưu: ", "Cannot load saved devices: ") + ex.Message); }
        }
        /// <summary>
        /// While the window is closing, a save failure is swallowed instead of being shown, because
        /// a message box would be parented to a window that is going away.
        /// </summary>
        private void SaveInventory() { try { DeviceInventory.Save(Servers, Clients); } catch (Exception ex) { if (!isClosing) MessageBox.Show(this, L("Không lưu được danh sách: ", "Cannot save devices: ") + ex.Message); } }
        /// <summary>
        /// Runs after each scan pass; server rows that were not confirmed get the plain unconfirmed
        /// text, while client rows go through ClientStatusText, which returns the same text for
        /// unseen devices.
        /// </summary>
        private void MarkUnseen()
        {
            foreach (ServerDevice device in Servers.Where(d => !d.SeenInScan)) device.Status = L("Chưa xác nhận trong lượt quét", "Not confirmed in scan");
            foreach (ClientDevice device in Clients.Where(d => !d.SeenInScan)) device.Status = ClientStatusText(device);
        }
        /// <summary>
        /// Renumbers both lists from 1 in their current order, then forces the grids to re-read
        /// every row, since the numbers and statuses are changed in place on existing items.
        /// </summary>
        private void RefreshInventory() { int number = 0; foreach (ServerDevice device in Servers) device.Number = ++number; number = 0; foreach (ClientDevice device in Clients) device.Number = ++number; ServerGrid.Items.Refresh(); ClientGrid.Items.Refresh(); }
        /// <summary>
        /// Ignored while a scan is running. Builds a small modal dialog in code; only the Save
        /// button sets DialogResult, so closing the dialog any other way discards the edits. The
        /// alias is trimmed, so an empty or blank entry clears it.
        /// </summary>
        private void EditSavedDevice_Click(object sender, RoutedEventArgs e)
        {
            if (isScanning || ContextItem(sender) is not ISavedDevice device) return;
            StackPanel panel = new() { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = L("Tên riêng (để trống để bỏ)", "Custom name (empty to clear)") });
            TextBox alias = new() { Text = device.Alias, Margin = new Thickness(0, 8, 0, 8), MaxLength = 128 }; panel.Children.Add(alias);
            CheckBox favorite = new() { Content = L("Yêu thích", "Favorite"), IsChecked = device.Favorite }; panel.Children.Add(favorite);
            // A device without a DeviceId is identified by its IP, and the dialog tells the user
            // so.
            panel.Children.Add(new TextBlock { Text = "ID: " + (device.DeviceId.Length > 0 ? device.DeviceId : L("Chưa có - nhận diện tạm bằng IP", "Unavailable - temporary IP identity")), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) });
            Window dialog = new() { Owner = this, Title = L("Lưu thông tin thiết bị", "Saved device information"), Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ResizeMode = ResizeMode.NoResize };
            Button save = new() { Content = L("Lưu", "Save"), IsDefault = true, Margin = new Thickness(0, 12, 0, 0) };
            save.Click += (_, _) => { dialog.DialogResult = true; }; panel.Children.Add(save);
            // Saves to disk straight away, so the alias and favorite flag survive a restart even
            // if no scan follows.
            if (dialog.ShowDialog() == true) { device.Alias = alias.Text.Trim(); device.Favorite = favorite.IsChecked == true; RefreshInventory(); SaveInventory(); }
        }
        /// <summary>
        /// Returns the Vietnamese text unless English is selected, e.g. L("Lưu", "Save") gives
        /// "Save" when isEnglish is true.
        /// </summary>
        private string L(string vi, string en) => isEnglish ? en : vi;
        private void ApplyLanguage()
        {
            // This static flag also drives BtWifiProtocol.Text, which TryServerAsync uses for the
            // Online status of new server rows.
            BtWifiProtocol.English = isEnglish;
            bluetoothWifiControl?.SetLanguage(isEnglish);
            lanInventoryControl?.SetLanguage(isEnglish);
            mdnsBrowserControl?.SetLanguage(isEnglish);
            serialLogControl?.SetLanguage(isEnglish);
            Assembly appAssembly = typeof(MainWindow).Assembly;
            // Three version components are shown, e.g. 1.2.3 for an assembly version of 1.2.3.0.
            string appVersion = appAssembly.GetName().Version!.ToString(3);
            // Reads the assembly metadata entry keyed BuildDate and falls back to a dash when the
            // build does not supply one.
            string buildDate = appAssembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).Cast<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "—";
            BuildCaption.Text = AboutBuild.Text = L("Phiên bản ", "Version ") + appVersion + "  •  " + L("Ngày build: ", "Build date: ") + buildDate;
            LanTab.Header = L("Mạng LAN / mDNS", "LAN / mDNS"); SerialLogsTab.Header = L("Đọc Logs Serial", "Serial Logs"); AboutTab.Header = L("Giới thiệu", "About");
            AboutDescription.Text = L("VBot Device Manager là phần mềm hỗ trợ tương tác và quản lý loa thông minh VBot Assistant qua mạng LAN và Bluetooth.\n\nCác chức năng chính gồm: tìm kiếm loa và thông tin thiết bị, cấu hình Wi-Fi và thiết lập loa, kiểm tra trạng thái hệ thống, đọc nhật ký và chẩn đoán lỗi, quản lý dịch vụ, hỗ trợ bảo trì và khôi phục kết nối. Một số thao tác cấu hình và chẩn đoán có thể thực hiện qua Bluetooth ngay cả khi loa chưa có kết nối mạng.\n\nPhần mềm cũng hỗ trợ khám phá các dịch vụ được thiết bị quảng bá qua mDNS trong mạng nội bộ. Các chức năng cập nhật chương trình và giao diện yêu cầu loa có Internet.",
                "VBot Device Manager is designed primarily to interact with and manage VBot Assistant smart speakers over LAN and Bluetooth.\n\nIts main features include speaker discovery and device information, Wi-Fi configuration and speaker setup, system status checks, log viewing and troubleshooting, service management, maintenance and connection recovery. Some setup and diagnostic operations work over Bluetooth even when the speaker has no network connection.\n\nThe application also discovers services advertised by devices over mDNS on the local network. Program and WebUI updates require Internet access on the speaker.");
            MdnsOnlyBox.ToolTip = L("DNS-SD trên card mạng đã chọn; bỏ chọn để quét thêm IPv4.", "DNS-SD on the selected network adapter; disable to include IPv4 scanning.");
            // Columns are addressed by index (3 and 5) and the context menu by its first item, so
            // reordering the grid columns or the menu in XAML changes which headers get renamed.
            foreach (DataGrid g in new[] { ServerGrid, ClientGrid })
            { g.Columns[3].Header = L("Tên riêng", "Alias"); g.Columns[5].Header = L("Lần thấy cuối", "Last seen"); ((MenuItem)g.ContextMenu.Items[0]).Header = L("Tên riêng / Yêu thích", "Name / Favorite"); }
            MdnsOnlyBox.Content = L("Chỉ mDNS (nhanh)", "mDNS only (fast)"); Title = "VBot Device Manager " + appVersion + " — " + L("Quản lý LAN & Bluetooth", "LAN & Bluetooth Manager") + " — " + buildDate;
            NetworkLabel.Text = L("Card mạng", "Network"); SubnetLabel.Text = L("IP SubNet", "IP Subnet"); ServerPortsLabel.Text = L("Cổng Server", "Server Ports"); ClientPortsLabel.Text = L("Cổng Client", "Client Ports");
            GetSubnetButton.Content = L("Lấy IP SubNet", "Get IP Subnet"); ScanServerButton.Content = L("⌕  Tìm VBot Server", "⌕  Find VBot Server"); ScanClientButton.Content = L("⌕  Tìm VBot Client", "⌕  Find VBot Client"); ScanAllButton.Content = L("⌕  Quét tất cả", "⌕  Scan All");
            StopButton.Content = L("Dừng quét", "Stop Scan"); ExportButton.Content = L("Xuất dữ liệu", "Export Data"); ClearButton.Content = L("Xóa dữ liệu", "Clear Data");
            ServerTitle.Text = L("Dữ liệu VBot Server", "VBot Server Results"); ClientTitle.Text = L("Dữ liệu VBot Client", "VBot Client Results");
            ServerViewDetailsMenuItem.Header = L("Xem chi tiết", "View details"); ServerOpenBrowserMenuItem.Header = L("Mở trình duyệt", "Open in browser"); ClientViewDetailsMenuItem.Header = L("Xem chi tiết", "View details"); ClientOpenBrowserMenuItem.Header = L("Mở trình duyệt", "Open in browser");
            ServerNumberColumn.Header = ClientNumberColumn.Header = L("STT", "No."); ServerIpColumn.Header = ClientIpColumn.Header = L("Địa chỉ IP", "IP Address"); ServerSourceColumn.Header = L("Nguồn phát hiện", "Detection Source"); ServerNameColumn.Header = L("Tên thiết bị", "Device Name"); ServerProjectColumn.Header = "Project";
            ServerProgramColumn.Header = L("Phiên bản chương trình", "Program Version"); ServerInterfaceColumn.Header = L("Phiên bản giao diện", "Interface Version"); ServerStateColumn.Header = ClientStateColumn.Header = L("Trạng thái", "Status");
            ClientPortColumn.Header = L("Cổng WebUI", "WebUI Port"); ClientChipColumn.Header = "Chip Model"; ClientNameColumn.Header = L("Tên Client", "Client Name"); ClientVersionColumn.Header = L("Phiên bản", "Version"); ClientWifiColumn.Header = "Wi-Fi";
            // Statuses are stored as display text, so switching language rewrites them. Unseen
            // servers get the unconfirmed text directly.
            foreach (ServerDevice device in Servers.Where(d => !d.SeenInScan)) device.Status = L("Chưa xác nhận trong lượt quét", "Not confirmed in scan");
            // Matches a status in either language and maps it to the current one; any status
            // starting with "mDNS - " becomes the unverified text, whatever language it was
            // written in.
            foreach (ServerDevice device in Servers.Where(d => d.SeenInScan))
            { if (device.Status == "Online" || device.Status == "Đang trực tuyến") device.Status = L("Đang trực tuyến", "Online"); else if (device.Status == "Offline" || device.Status == "Ngoại tuyến") device.Status = L("Ngoại tuyến", "Offline"); else if (device.Status.StartsWith("mDNS - ")) device.Status = L("mDNS - chưa xác nhận API", "mDNS - API unverified"); }
            // Client statuses are rebuilt from the device flags rather than translated from the
            // old text.
            ServerGrid.Items.Refresh(); foreach (ClientDevice device in Clients) { device.Status = ClientStatusText(device); } ClientGrid.Items.Refresh();
            // The summary is written only when idle, so an active scan's progress text is not
            // overwritten.
            if (!isScanning) { ServerStatus.Text = Servers.Count == 0 ? L("Sẵn sàng", "Ready") : L($"Tìm thấy {Servers.Count} Server", $"Listed: {Servers.Count} Server(s)"); ClientStatus.Text = Clients.Count == 0 ? L("Sẵn sàng", "Ready") : L($"Tìm thấy {Clients.Count} Client", $"Listed: {Clients.Count} Client(s)"); }
        }
        private void AboutLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) { OpenUrl(e.Uri.AbsoluteUri); e.Handled = true; }
        private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { isEnglish = LanguageBox.SelectedIndex == 1; if (IsLoaded) ApplyLanguage(); }
        sealed class NetworkChoice { public string Name { get; } public string IP { get; } public NetworkChoice(string name, string ip) { Name = name; IP = ip; } public override string ToString() => Name + "  •  " + IP; }
        /// <summary>
        /// Lists every IPv4, non-loopback address of each adapter that is up, so an adapter with
        /// two addresses appears twice; the first entry is selected, which raises
        /// NetworkBox_SelectionChanged.
        /// </summary>
        private void LoadNetworks()
        {
            NetworkBox.Items.Clear();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up))
            {
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(x.Address)))
                {
                    NetworkBox.Items.Add(new NetworkChoice(adapter.Name, address.Address.ToString()));
                }
            }
            if (NetworkBox.Items.Count > 0)
            {
                NetworkBox.SelectedIndex = 0;
            }
        }
        private void NetworkBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Auto-fills the subnet only when no subnet was saved, so a user's stored value
            // survives adapter changes.
            if (NetworkBox.SelectedItem is NetworkChoice choice && string.IsNullOrWhiteSpace(settings.Subnet))
            {
                SubnetBox.Text = ToSubnet(choice.IP);
            }
        }

        private void GetSubnetButton_Click(object sender, RoutedEventArgs e)
        {
            if (NetworkBox.SelectedItem is not NetworkChoice choice)
            {
                MessageBox.Show(this, L("Không tìm thấy card mạng đang hoạt động.", "No active network adapter was found."), L("Lấy IP SubNet thất bại", "Get IP Subnet failed"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string subnet = ToSubnet(choice.IP);
            if (!ValidSubnet(subnet))
            {
                MessageBox.Show(this, L("Không thể xác định IP SubNet từ card mạng đã chọn.", "Unable to determine the IP subnet from the selected network adapter."), L("Lấy IP SubNet thất bại", "Get IP Subnet failed"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            SubnetBox.Text = subnet;
            MessageBox.Show(this, L("Đã lấy IP SubNet thành công: " + subnet, "IP subnet retrieved successfully: " + subnet), L("Thành công", "Success"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void ScanServerButton_Click(object sender, RoutedEventArgs e)
        {
            await ScanServersOnlyAsync();
        }
        private async void ScanClientButton_Click(object sender, RoutedEventArgs e)
        {
            await ScanClientsOnlyAsync();
        }
        /// <summary>
        /// Splits the progress bar 0–50 for servers and 50–100 for clients; the client pass is
        /// skipped when Stop was pressed during the server pass.
        /// </summary>
        private async void ScanAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInputs(true, true))
            {
                return;
            }
            BeginScan();
            // Clears SeenInScan on both lists so that only devices confirmed by this scan count as
            // seen.
            foreach (ServerDevice d in Servers) d.SeenInScan = false;
            foreach (ClientDevice d in Clients) d.SeenInScan = false;
            try { await ScanServersAsync(scanCancellation!.Token, 0, 50); if (!scanCancellation.IsCancellationRequested) await ScanClientsAsync(scanCancellation.Token, 50, 50); }
            finally { EndScan(); }
        }

        /// <summary>
        /// Server-only scan over the full 0–100 progress range; client rows keep their SeenInScan
        /// flags.
        /// </summary>
        private async Task ScanServersOnlyAsync()
        {
            if (!ValidateInputs(false, true))
            {
                return;
            }
            BeginScan();
            foreach (ServerDevice d in Servers) d.SeenInScan = false;
            try { await ScanServersAsync(scanCancellation!.Token); }
            finally { EndScan(); }
        }

        /// <summary>
        /// Client-only scan; ValidateInputs(false, false) checks the client port list instead of
        /// the server list.
        /// </summary>
        private async Task ScanClientsOnlyAsync()
        {
            if (!ValidateInputs(false, false))
            {
                return;
            }
            BeginScan();
            foreach (ClientDevice d in Clients) d.SeenInScan = false;
            try { await ScanClientsAsync(scanCancellation!.Token); }
            finally { EndScan(); }
        }

        /// <summary>
        /// Disposes any previous source before making a new one and clears the mDNS cache, so each
        /// scan starts a fresh discovery round. Every input except Stop is disabled.
        /// </summary>
        private void BeginScan()
        {
            scanAnnouncements = null;
            scanCancellation?.Dispose();
            scanCancellation = new CancellationTokenSource();
            isScanning = true;
            SetControls(false);
            StopButton.IsEnabled = true;
            Progress.Value = 0;
            ProgressText.Text = "0%";
        }
        /// <summary>
        /// Runs in a finally block, so it also runs after cancellation or an exception. It finishes
        /// the bookkeeping and persists the inventory.
        /// </summary>
        private void EndScan()
        {
            isScanning = false;
            MarkUnseen();
            RefreshInventory();
            SaveInventory();
            // While closing, the inputs stay disabled so nothing can start a new scan.
            if (!isClosing) SetControls(true);
            StopButton.IsEnabled = false;
            scanCancellation?.Dispose();
            scanCancellation = null;
        }
        private void SetControls(bool enabled)
        {
            MdnsOnlyBox.IsEnabled = enabled;
            ScanServerButton.IsEnabled = enabled;
            ScanClientButton.IsEnabled = enabled;
            ScanAllButton.IsEnabled = enabled;
            GetSubnetButton.IsEnabled = enabled;
            LanguageBox.IsEnabled = enabled;
            ServerPortsBox.IsEnabled = enabled;
            ClientPortsBox.IsEnabled = enabled;
            SubnetBox.IsEnabled = enabled;
            NetworkBox.IsEnabled = enabled;
            ExportButton.IsEnabled = enabled;
            ClearButton.IsEnabled = enabled;
        }
        private void StopButton_Click(object sender, RoutedEventArgs e) => scanCancellation?.Cancel();
        /// <summary>
        /// Shows "mDNS" in the progress text while discovery runs; it passes the selected adapter's
        /// IP, or null when no adapter is listed.
        /// </summary>
        private async Task<List<MdnsDiscovery.Device>> GetAnnouncementsAsync(CancellationToken token)
        {
            if (scanAnnouncements == null)
            {
                ProgressText.Text = "mDNS";
                string? localIP = (NetworkBox.SelectedItem as NetworkChoice)?.IP;
                scanAnnouncements = await MdnsDiscovery.DiscoverAsync(localIP, token);
            }
            return scanAnnouncements;
        }
        private List<string> ScanAddresses(string subnet, IEnumerable<string> announcedAddresses)
        {
            IEnumerable<string> range = MdnsOnlyBox.IsChecked == true ? Enumerable.Empty<string>() : Enumerable.Range(1, 254).Select(host => subnet + host);
            return range.Concat(announcedAddresses).Distinct().ToList();
        }
        /// <summary>
        /// progressStart and progressSpan map this pass onto part of the bar, e.g. 0 and 50 for the
        /// first half of Scan All.
        /// </summary>
        private async Task ScanServersAsync(CancellationToken token, int progressStart = 0, int progressSpan = 100)
        {
            var announcements = await GetAnnouncementsAsync(token);
            // Announcements whose device_type is vbot_server count as servers; when several share
            // an IP, the first is kept, so the dictionary has one entry per IP.
            var announced = announcements.Where(d => d.Value("device_type") == "vbot_server")
                .GroupBy(d => d.IP).ToDictionary(g => g.Key, g => g.First());
            var ports = ParsePorts(ServerPortsBox.Text);
            var addresses = ScanAddresses(NormalizeSubnet(SubnetBox.Text), announced.Keys);
            // Results are seeded from mDNS, so announced devices that never answer HTTP still
            // appear with the unverified status; a successful probe replaces the entry for that
            // IP.
            var results = announced.Values.ToDictionary(d => d.IP, d => new ServerDevice
            { DeviceId = d.Value("id"), IP = d.IP, Port = d.ApiPort, UserName = d.Value("name"), ProjectName = "VBot",
                DetectionSource = "mDNS", Status = L("mDNS - chưa xác nhận API", "mDNS - API unverified"),
                RawJson = JsonSerializer.Serialize(new { discovery = "mdns", instance = d.Instance, host = d.Host, ip = d.IP, apiPort = d.ApiPort, txt = d.Txt }) });
            ServerStatus.Text = L("Quét mDNS/API Server...", "Scanning Server mDNS/API...");
            using HttpClient client = CreateHttpClient();
            using SemaphoreSlim semaphore = new(32);
            int completed = 0;
            // Starts one task per address at once; the semaphore keeps at most 32 of them probing
            // at a time.
            Task[] tasks = addresses.Select(async ip =>
            {
                bool acquired = false;
                try
                {
                    await semaphore.WaitAsync(token); acquired = true; ServerDevice? found = null;
                    // The announced API port is tried first, then the configured ports without
                    // repeats, e.g. ApiPort 5002 and ports 80,5002 give the order 5002, 80.
                    IEnumerable<int> candidates = announced.TryGetValue(ip, out MdnsDiscovery.Device? device)
                        ? new[] { device.ApiPort }.Concat(ports).Distinct() : ports;
                    foreach (int port in candidates)
                    {
                        token.ThrowIfCancellationRequested();
                        // Tries the all_info query first, then the bare root; the first response
                        // with success true is used.
                        found = await TryServerAsync(client, ip, port, $"http://{ip}:{port}/?type=1&data=all_info", token)
                            ?? await TryServerAsync(client, ip, port, $"http://{ip}:{port}/", token);
                        // The source shows "mDNS + API" for announced devices, otherwise the port
                        // that answered, e.g. "5002".
                        if (found != null) { found.DetectionSource = announced.ContainsKey(ip) ? "mDNS + API" : port.ToString(); break; }
                    }
                    // When no configured port answers, the PHP endpoint on the default port is
                    // tried; a hit there is stored with port 0 and marked Offline.
                    if (found == null && !token.IsCancellationRequested)
                    {
                        found = await TryServerAsync(client, ip, 0, $"http://{ip}/VBot_API.php", token);
                        if (found != null) { found.DetectionSource = "VBot_API.php"; found.Status = L("Ngoại tuyến", "Offline"); }
                    }
                    if (found != null)
                    {
                        // Fills a missing device ID from the mDNS id TXT entry.
                        if (string.IsNullOrEmpty(found.DeviceId) && announced.TryGetValue(ip, out MdnsDiscovery.Device? identity))
                            found.DeviceId = identity.Value("id");
                        // Serializes writes to the shared results dictionary across the probe
                        // tasks.
                        lock (results) results[ip] = found;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Debug.WriteLine(ex.Message); }
                finally
                {
                    // Only tasks that got a semaphore slot release it and count toward progress;
                    // tasks cancelled while still waiting do neither.
                    if (acquired)
                    {
                        semaphore.Release();
                        UpdateProgress(Interlocked.Increment(ref completed), progressStart, progressSpan, addresses.Count);
                    }
                }
            }).ToArray();
            await Task.WhenAll(tasks);
            foreach (ServerDevice item in results.Values.OrderBy(d => IpKey(d.IP)))
                DeviceInventory.Merge(Servers, item);
            MarkUnseen();
            RefreshInventory();
            // Passing completed 1 of total 1 fills this pass's whole span, e.g. 0 + 1*50/1 = 50,
            // since some addresses may not have counted.
            if (!token.IsCancellationRequested) UpdateProgress(1, progressStart, progressSpan, 1);
            ServerStatus.Text = token.IsCancellationRequested ? L($"Đã dừng - {Servers.Count} Server", $"Stopped - {Servers.Count} Server(s)") : L($"Danh sách: {Servers.Count} Server", $"Listed: {Servers.Count} Server(s)");
        }
        private async Task ScanClientsAsync(CancellationToken token, int progressStart = 0, int progressSpan = 100)
        {
            var announcements = await GetAnnouncementsAsync(token);
            // Any announcement that is not a server counts as a client, including ones with no
            // device_type entry.
            var announced = announcements.Where(d => d.Value("device_type") != "vbot_server")
                .GroupBy(d => d.IP).ToDictionary(g => g.Key, g => g.First());
            var ports = ParsePorts(ClientPortsBox.Text);
            var addresses = ScanAddresses(NormalizeSubnet(SubnetBox.Text), announced.Keys);
            // For mDNS-only clients, ChipModel takes the device_type TXT value until an API answer
            // replaces the row.
            var results = announced.Values.ToDictionary(d => d.IP, d => new ClientDevice
            { DeviceId = d.Value("id"), IP = d.IP, Port = d.ApiPort, ClientName = d.Value("name"), Version = d.Value("version"),
                ChipModel = d.Value("device_type"), ApiConfirmed = false, DetectionSource = "mDNS",
                RawJson = JsonSerializer.Serialize(new { discovery = "mdns", instance = d.Instance, host = d.Host, ip = d.IP, apiPort = d.ApiPort, txt = d.Txt }) });
            ClientStatus.Text = L("Quét mDNS/API Client...", "Scanning Client mDNS/API...");
            using HttpClient client = CreateHttpClient();
            using SemaphoreSlim semaphore = new(32);
            int completed = 0;
            Task[] tasks = addresses.Select(async ip =>
            {
                bool acquired = false;
                try
                {
                    await semaphore.WaitAsync(token); acquired = true;
                    IEnumerable<int> candidates = announced.TryGetValue(ip, out MdnsDiscovery.Device? device)
                        ? new[] { device.ApiPort }.Concat(ports).Distinct() : ports;
                    foreach (int port in candidates)
                    {
                        token.ThrowIfCancellationRequested();
                        // Clients are queried at /VBot_Client_Info on each candidate port; the
                        // first response with success true wins.
                        string url = $"http://{ip}:{port}/VBot_Client_Info";
                        string? json = await TryGetBodyAsync(client, url, token);
                        // Unreachable ports, non-2xx answers and success false all move on to the
                        // next port.
                        if (json == null || !Success(json)) continue;
                        using JsonDocument document = JsonDocument.Parse(json);
                        JsonElement root = document.RootElement;
                        ClientDevice found = new()
                        {
                            IP = ip,
                            Port = port,
                            RawJson = json,
                            ClientName = GetString(root, "client_name"),
                            Version = GetString(root, "version"),
                            WifiName = GetString(root, "wifi_ssid", "wifi_name"),
                            ChipModel = GetNestedString(root, "chip", "model"),
                            WifiConnected = GetBool(root, "wifi_connected"),
                            WebSocketConnected = GetBool(root, "websocket_connected"),
                            DetectionSource = announced.ContainsKey(ip) ? "mDNS + API" : "HTTP"
                        };
                        found.DeviceId = GetString(root, "device_id");
                        if (string.IsNullOrEmpty(found.DeviceId) && announced.TryGetValue(ip, out MdnsDiscovery.Device? identity))
                            found.DeviceId = identity.Value("id");
                        // Falls back to a top-level chip_model when the nested chip.model is
                        // absent or empty.
                        if (string.IsNullOrEmpty(found.ChipModel)) found.ChipModel = GetString(root, "chip_model");

                        lock (results) results[ip] = found;
                        break;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Debug.WriteLine(ex.Message); }
                finally
                {
                    if (acquired)
                    {
                        semaphore.Release();
                        UpdateProgress(Interlocked.Increment(ref completed), progressStart, progressSpan, addresses.Count);
                    }
                }
            }).ToArray();
            await Task.WhenAll(tasks);
            // Client rows are marked seen and get their status before merging, so the merged entry
            // carries the current state.
            foreach (ClientDevice item in results.Values.OrderBy(d => IpKey(d.IP)))
            { item.SeenInScan = true; item.Status = ClientStatusText(item); DeviceInventory.Merge(Clients, item); }
            MarkUnseen();
            RefreshInventory();
            if (!token.IsCancellationRequested) UpdateProgress(1, progressStart, progressSpan, 1);
            ClientStatus.Text = token.IsCancellationRequested ? L($"Đã dừng - {Clients.Count} Client", $"Stopped - {Clients.Count} Client(s)") : L($"Danh sách: {Clients.Count} Client", $"Listed: {Clients.Count} Client(s)");
        }
        /// <summary>
        /// Marshals onto the UI thread. Example: start 50, span 50, total 254, completed 127 gives
        /// 50 + 6350/254 = 75 with integer division; Math.Max keeps a total of zero from dividing
        /// by zero.
        /// </summary>
        private void UpdateProgress(int completed, int start, int span, int total = 254)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (isClosing) return;
                    int value = Math.Min(100, start + completed * span / Math.Max(1, total));
                    Progress.Value = value;
                    ProgressText.Text = value.ToString() + "%";
                });
            }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Checked in order: unseen, then API not confirmed, then Wi-Fi down, then WebSocket down,
        /// then connected; the first failing condition decides the text.
        /// </summary>
        private string ClientStatusText(ClientDevice device) => !device.SeenInScan ? L("Chưa xác nhận trong lượt quét", "Not confirmed in scan") : !device.ApiConfirmed ? L("mDNS - chưa xác nhận API", "mDNS - API unverified") : !device.WifiConnected ? L("Mất Wi-Fi", "Wi-Fi offline") : !device.WebSocketConnected ? L("Mất kết nối Server", "Server offline") : L("Đã kết nối Server", "Server connected");
        /// <summary>
        /// Returns null unless the body is JSON with success true. Name, project and version dates
        /// are read case-insensitively; vbot_version is searched anywhere in the tree.
        /// </summary>
        private static async Task<ServerDevice?> TryServerAsync(HttpClient client, string ip, int port, string url, CancellationToken token)
        {
            string? json = await TryGetBodyAsync(client, url, token);
            if (json == null || !Success(json))
            {
                return null;
            }
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            JsonElement? version = Find(root, "vbot_version");
            ServerDevice device = new()
            {
                DeviceId = GetString(root, "device_id"),
                IP = ip,
                Port = port,
                RawJson = json,
                Status = BtWifiProtocol.Text("Đang trực tuyến", "Online"),
                UserName = GetString(root, "user_name"),
                ProjectName = GetString(root, "project_name")
            };
            // Falls back to info.project_name when there is no top-level project name.
            if (string.IsNullOrEmpty(device.ProjectName)) device.ProjectName = GetNestedString(root, "info", "project_name");
            // A reported port_api in 1–65535 replaces the probed port, e.g. a root answer on 80
            // reporting 5002 stores 5002; GetString returns numbers as text, so both numeric and
            // string values parse.
            if (int.TryParse(GetString(root, "port_api"), out int apiPort) && apiPort is > 0 and <= 65535)
                device.Port = apiPort;
            device.ProgramReleaseDate = version.HasValue ? GetNestedString(version.Value, "program", "releaseDate") : "";
            device.InterfaceReleaseDate = version.HasValue ? GetNestedString(version.Value, "interface", "releaseDate") : "";
            return device;
        }
        private async void ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            // Prefers the row under the context menu; otherwise it uses the server grid's
            // selection, then the client grid's.
            object? item = ContextItem(sender) ?? ServerGrid.SelectedItem ?? ClientGrid.SelectedItem;
            if (item != null) await ShowDetailsAsync(item);
        }
        private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid grid && grid.SelectedItem != null)
            {
                await ShowDetailsAsync(grid.SelectedItem);
            }
        }
        /// <summary>
        /// Right-clicking does not select a row by default, so this walks up the visual tree from
        /// the clicked element to its DataGridRow and selects it, so the context menu acts on that
        /// row.
        /// </summary>
        private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid)
            {
                return;
            }
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source != null && source is not DataGridRow)
            {
                source = VisualTreeHelper.GetParent(source);
            }
            if (source is DataGridRow row)
            {
                grid.SelectedItem = row.Item;
                row.IsSelected = true;
            }
        }
        /// <summary>
        /// Resolves the grid that opened the menu and returns its selected item; any other sender
        /// gives null.
        /// </summary>
        private static object? ContextItem(object sender)
            => sender is MenuItem { Parent: ContextMenu { PlacementTarget: DataGrid grid } } ? grid.SelectedItem : null;
        /// <summary>
        /// Tries the live endpoint, then for servers the PHP fallback, then the JSON saved at scan
        /// time. Scanned mDNS-only JSON is accepted through its discovery marker even without a
        /// success flag. It uses a 5-second timeout and no cancellation.
        /// </summary>
        private async Task ShowDetailsAsync(object item)
        {
            string? fallback = null;
            long stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string ip;
            string url;
            string? scannedJson;
            if (item is ClientDevice client)
            {
                ip = client.IP;
                // Port 80 is left out of the URL; other ports are written explicitly.
                url = client.Port == 80 ? $"http://{ip}/VBot_Client_Info" : $"http://{ip}:{client.Port}/VBot_Client_Info";
                scannedJson = client.RawJson;
            }
            else if (item is ServerDevice server)
            {
                ip = server.IP;
                // A port of 0, as stored for PHP-fallback rows, falls back to 5002.
                int port = server.Port > 0 ? server.Port : 5002;
                // The millisecond timestamp makes each request URL unique, so no cached answer is
                // returned.
                url = $"http://{ip}:{port}/?type=1&data=all_info&_ts={stamp}";
                fallback = $"http://{ip}/VBot_API.php";
                scannedJson = server.RawJson;
            }
            else
            {
                return;
            }
            try
            {
                using HttpClient http = CreateHttpClient(TimeSpan.FromSeconds(5));
                string? json = await TryGetBodyAsync(http, url, CancellationToken.None);
                if (json == null || !Success(json))
                {
                    json = fallback != null ? await TryGetBodyAsync(http, fallback, CancellationToken.None) : null;
                }
                if ((json == null || !Success(json)) && !string.IsNullOrWhiteSpace(scannedJson))
                {
                    json = scannedJson;
                }
                if (json == null || (!Success(json) && !HasDiscoveryMetadata(json)))
                {
                    // Thrown so the single catch below shows the same message for every failure.
                    throw new InvalidDataException();
                }
                if (!isClosing) new DetailWindow(ip, json, isEnglish) { Owner = this }.ShowDialog();
            }
            catch
            {
                MessageBox.Show(this, L("Không thể tải dữ liệu chi tiết.", "Unable to load device details."));
            }
        }
        private void OpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            object? item = ContextItem(sender) ?? ServerGrid.SelectedItem ?? ClientGrid.SelectedItem;
            // Clients on port 80 and servers with port 0 open without an explicit port.
            string? url = item switch
            {
                ClientDevice client => client.Port == 80 ? $"http://{client.IP}/" : $"http://{client.IP}:{client.Port}/",
                ServerDevice server => server.Port > 0 ? $"http://{server.IP}:{server.Port}/" : $"http://{server.IP}/",
                _ => null
            };
            OpenUrl(url);
        }
        private void GithubLink_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://repository.example/VBot_Offline");
        }
        /// <summary>
        /// Opens the URL through the shell so the default browser handles it; null or blank input
        /// does nothing.
        /// </summary>
        private void OpenUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(this, L("Không thể mở liên kết.", "Unable to open the link."));
            }
        }
        /// <summary>
        /// Refuses to export when both lists are empty.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (Servers.Count == 0 && Clients.Count == 0)
            {
                MessageBox.Show(this, L("Không có dữ liệu nào để xuất dữ liệu.", "There is no data to export."));
                return;
            }
            SaveFileDialog dialog = new()
            {
                Filter = "JSON (*.json)|*.json|CSV (*.csv)|*.csv",
                DefaultExt = ".json",
                FileName = $"VBotScan_{DateTime.Now:yyyyMMdd_HHmmss}"
            };
            if (dialog.ShowDialog(this) == true)
            {
                try
                {
                    // FilterIndex is 1-based, so 1 is JSON; the extension is forced to match the
                    // chosen format whatever the user typed.
                    if (dialog.FilterIndex == 1)
                    {
                        // Serializes the full device objects, so every public property of each row
                        // is exported.
                        string json = JsonSerializer.Serialize(new { servers = Servers, clients = Clients }, new JsonSerializerOptions { WriteIndented = true });
                        File.WriteAllText(Path.ChangeExtension(dialog.FileName, ".json"), json);
                    }
                    else
                    {
                        // Written as UTF-8 with a byte-order mark, which lets spreadsheet programs
                        // detect the Vietnamese characters.
                        File.WriteAllText(Path.ChangeExtension(dialog.FileName, ".csv"), BuildCsv(), new UTF8Encoding(true));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { MessageBox.Show(this, ex.Message, L("Không xuất được dữ liệu", "Cannot export data"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
        }
        /// <summary>
        /// Wraps the value in quotes and doubles inner quotes, e.g. a"b becomes "a""b".
        /// </summary>
        internal static string CsvQuote(string x) => "\"" + x.Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// The header has 13 columns; server rows leave Version and WiFi empty, client rows leave
        /// both release columns empty.
        /// </summary>
        private string BuildCsv()
        {
            StringBuilder builder = new("Type,IP,Source,Name,Version,WiFi,ProgramRelease,InterfaceRelease,Status,DeviceId,Alias,Favorite,LastSeen\r\n");
            foreach (ServerDevice d in Servers)
            {
                builder.AppendLine("Server," + CsvQuote(d.IP) + "," + CsvQuote(d.DetectionSource) + "," + CsvQuote(d.UserName) + ",,," + CsvQuote(d.ProgramReleaseDate) + "," + CsvQuote(d.InterfaceReleaseDate) + "," + CsvQuote(d.Status) + "," + CsvQuote(d.DeviceId) + "," + CsvQuote(d.Alias) + "," + d.Favorite.ToString() + "," + CsvQuote(d.LastSeen));
            }
            foreach (ClientDevice d in Clients)
            {
                builder.AppendLine($"Client,{CsvQuote(d.IP)},{d.Port},{CsvQuote(d.ClientName)},{CsvQuote(d.Version)},{CsvQuote(d.WifiName)},,,{CsvQuote(d.Status)},{CsvQuote(d.DeviceId)},{CsvQuote(d.Alias)},{d.Favorite},{CsvQuote(d.LastSeen)}");
            }
            return builder.ToString();
        }
        /// <summary>
        /// Asks for confirmation only when there is something to clear; the emptied inventory is
        /// saved, so the saved devices are gone after a restart.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if ((Servers.Count != 0 || Clients.Count != 0) && MessageBox.Show(this, L("Xóa toàn bộ dữ liệu?", "Clear all results?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Servers.Clear();
                Clients.Clear();
                SaveInventory();
                ServerStatus.Text = ClientStatus.Text = L("Sẵn sàng", "Ready");
                Progress.Value = 0;
                ProgressText.Text = "0%";
            }
        }
        /// <summary>
        /// both true checks both port lists; otherwise server selects which list is checked.
        /// mDNS-only mode skips subnet and port validation, since no range scan is done.
        /// </summary>
        private bool ValidateInputs(bool both, bool server = true)
        {
            if (isScanning)
            {
                return false;
            }
            if (MdnsOnlyBox.IsChecked == true)
            {
                return true;
            }
            if (!ValidSubnet(NormalizeSubnet(SubnetBox.Text)) || ((both || server) && ParsePorts(ServerPortsBox.Text).Count == 0) || ((both || !server) && ParsePorts(ClientPortsBox.Text).Count == 0))
            {
                MessageBox.Show(this, L("SubNet hoặc danh sách cổng không hợp lệ.", "Invalid subnet or port list."));
                return false;
            }
            return true;
        }
        /// <summary>
        /// When the window is maximized or minimized, RestoreBounds keeps the normal size and
        /// position; save errors are ignored so closing is never blocked.
        /// </summary>
        private void SaveSettings()
        {
            settings.MdnsOnly = MdnsOnlyBox.IsChecked == true;
            settings.Language = isEnglish ? "en" : "vi";
            settings.Subnet = SubnetBox.Text.Trim();
            settings.ServerPorts = ServerPortsBox.Text.Trim();
            settings.ClientPorts = ClientPortsBox.Text.Trim();
            Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            settings.WindowX = (int)bounds.Left;
            settings.WindowY = (int)bounds.Top;
            settings.WindowWidth = (int)bounds.Width;
            settings.WindowHeight = (int)bounds.Height;
            settings.Maximized = WindowState == WindowState.Maximized;
            try { settings.Save(); } catch { }
        }
        /// <summary>
        /// The saved position is used only if its top-left corner lies on the virtual screen
        /// spanning all monitors; otherwise the XAML startup location applies. Maximized is applied
        /// after the position.
        /// </summary>
        private void RestoreWindowPlacement()
        {
            if (settings.WindowX >= SystemParameters.VirtualScreenLeft && settings.WindowY >= SystemParameters.VirtualScreenTop
                && settings.WindowX < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                && settings.WindowY < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = settings.WindowX;
                Top = settings.WindowY;
            }
            if (settings.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
        /// <summary>
        /// No proxy, gzip and deflate decoding, and a default timeout of 1.5 seconds so that silent
        /// hosts do not stall a /24 scan for long.
        /// </summary>
        private static HttpClient CreateHttpClient(TimeSpan? timeout = null) => new(new HttpClientHandler
        {
            UseProxy = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        })
        {
            Timeout = timeout ?? TimeSpan.FromMilliseconds(1500)
        };
        /// <summary>
        /// Returns the body of a 2xx response and null for other status codes, network errors,
        /// cancellation and timeouts, since HttpClient reports a timeout as a
        /// TaskCanceledException.
        /// </summary>
        private static async Task<string?> TryGetBodyAsync(HttpClient client, string url, CancellationToken token)
        {
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, url);
                // Asks proxies and the device not to serve a cached answer.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
            }
            catch (HttpRequestException) { return null; }
            catch (OperationCanceledException) { return null; }
        }
        /// <summary>
        /// True only for JSON whose discovery property is "mdns", as written by the scan for rows
        /// known only from mDNS.
        /// </summary>
        private static bool HasDiscoveryMetadata(string json)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                return GetString(document.RootElement, "discovery") == "mdns";
            }
            catch (JsonException) { return false; }
        }
        /// <summary>
        /// Requires a JSON boolean true under success in any letter case; a string "true" or
        /// invalid JSON gives false.
        /// </summary>
        private static bool Success(string json)
        {
            try { using JsonDocument d = JsonDocument.Parse(json); return GetBool(d.RootElement, "success"); }
            catch { return false; }
        }
        /// <summary>
        /// The first name that exists wins, even if its value is empty; non-string values come back
        /// as raw JSON text, e.g. 5002 becomes "5002". It returns "" when no name exists.
        /// </summary>
        private static string GetString(JsonElement e, params string[] names)
        {
            foreach (string name in names)
            {
                if (TryProperty(e, name, out JsonElement value))
                {
                    return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();
                }
            }
            return "";
        }
        /// <summary>
        /// Looks up child inside the parent object, e.g. chip.model; it returns "" when the parent
        /// is missing or not an object.
        /// </summary>
        private static string GetNestedString(JsonElement e, string parent, string child)
            => TryProperty(e, parent, out JsonElement value) ? GetString(value, child) : "";
        /// <summary>
        /// Only a literal JSON true counts; a missing property, false, 1 or "true" give false.
        /// </summary>
        private static bool GetBool(JsonElement e, string name)
            => TryProperty(e, name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
        /// <summary>
        /// Case-insensitive lookup among the direct properties of an object; the first match wins,
        /// and non-objects always return false.
        /// </summary>
        private static bool TryProperty(JsonElement e, string name, out JsonElement value)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = p.Value;
                        return true;
                    }
                }
            }
            value = default;
            return false;
        }
        /// <summary>
        /// Depth-first, pre-order search through objects and arrays; the first property with a
        /// matching name at any depth is returned, so vbot_version is found wherever it is nested.
        /// </summary>
        private static JsonElement? Find(JsonElement e, string name)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return p.Value;
                    }
                    JsonElement? found = Find(p.Value, name);
                    if (found.HasValue)
                    {
                        return found;
                    }
                }
            }
            if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in e.EnumerateArray())
                {
                    JsonElement? found = Find(item, name);
                    if (found.HasValue)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Splits on commas, semicolons and spaces and drops invalid, out-of-range and duplicate
        /// entries, e.g. "80, 8080;abc 0 80" gives [80, 8080].
        /// </summary>
        private static List<int> ParsePorts(string text)
            => text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x, out int v) ? v : 0).Where(x => x > 0 && x <= 65535).Distinct().ToList();
        private static string NormalizeSubnet(string value)
        {
            string[] parts = value.Trim().TrimEnd('.').Split('.');
            return parts.Length < 3 ? value : string.Join(".", parts.Take(3)) + ".";
        }
        private static bool ValidSubnet(string value)
        {
            string[] parts = value.TrimEnd('.').Split('.');
            return parts.Length == 3 && parts.All(x => int.TryParse(x, out int n) && n >= 0 && n <= 255);
        }
        private static string ToSubnet(string ip) => string.Join(".", ip.Split('.').Take(3)) + ".";
        private static uint IpKey(string ip)
        {
            if (!IPAddress.TryParse(ip, out IPAddress? address))
            {
                return uint.MaxValue;
            }
            byte[] b = address.GetAddressBytes();
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }
    }
}

/*
 * Finds and talks to a Bluetooth LE peripheral that advertises the BtWifiProtocol service. It
 * scans for advertisers, then connects and reads an info characteristic to set up the protocol,
 * then trades text requests and replies over one data characteristic. Every request goes through
 * RequestAsync, which takes a one-slot semaphore, stores a completion source with a matcher
 * predicate, encodes and writes the packet, and waits. ValueChanged decodes each notification and
 * completes the pending request when the predicate accepts it. Notifications arrive on other
 * threads, so protocol state sits behind protocolGate and the pending reply behind replyGate.
 * ConnectAsync must succeed before the other request methods can reach the peripheral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace VBotScanDevice
{
    internal sealed partial class BtWifiClient : IDisposable
    {
        private BluetoothLEDevice? device;
        private GattDeviceService? service;
        private GattSession? session;
        private GattCharacteristic? data;
        /// <summary>
        /// The pending request's completion source; requests allows only one at a time, and it is
        /// read and written only under replyGate.
        /// </summary>
        private TaskCompletionSource<string>? reply;
        /// <summary>
        /// Matcher for the pending request: ValueChanged completes reply only with a decoded
        /// message for which this returns true.
        /// </summary>
        private Func<string, bool>? expected;
        private readonly BtWifiProtocol protocol = new();
        /// <summary>
        /// protocolGate serializes every use of protocol (encode, decode, state reads); replyGate
        /// guards reply and expected as a pair.
        /// </summary>
        private readonly object protocolGate = new(), replyGate = new();
        /// <summary>
        /// Initial count of one, so only one request is outstanding and each notification is tested
        /// against a single predicate.
        /// </summary>
        private readonly SemaphoreSlim requests = new(1);
        /// <summary>
        /// Replaced on each ConnectAsync; connection setup and RequestAsync link their tokens to
        /// it, so cancelling it in ConnectionChanged aborts any waiting request.
        /// </summary>
        private CancellationTokenSource lifetime = new();
        internal bool Connected => data != null && device?.ConnectionStatus == BluetoothConnectionStatus.Connected;
        internal string SecurityDescription
        {
            get
            {
                // Empty while not connected; otherwise a locked or unlocked description, followed
                // by a device ID line when the protocol reports one.
                lock (protocolGate)
                    return !Connected ? "" : (protocol.Locked ? BtWifiProtocol.Text("Đã khóa — AES-256 tương thích BTwifiSet", "Locked — BTwifiSet-compatible AES-256") : BtWifiProtocol.Text("BTwifiSet chưa khóa — dữ liệu truyền dạng rõ", "BTwifiSet unlocked — data is sent in plain text")) + (string.IsNullOrEmpty(protocol.DeviceId) ? "" : "\nDevice ID: " + protocol.DeviceId);
            }
        }
        /// <summary>
        /// True when the service exposes the capability characteristic; AdminAsync refuses to run
        /// without it.
        /// </summary>
        internal bool SupportsAdmin { get; private set; }
        internal bool Authenticated
        {
            get
            {
                lock (protocolGate) return Connected && protocol.Locked;
            }
        }
        /// <summary>
        /// Set from the admin profile during ConnectAsync, and only when that profile contains
        /// full_name.
        /// </summary>
        internal string FullName { get; private set; } = "";
        /// <summary>
        /// Raised for every decoded notification, after any matching pending request has been
        /// completed.
        /// </summary>
        internal event Action<string>? Message;
        internal event Action? Disconnected;
        /// <summary>
        /// Runs an active scan for a fixed 5 seconds, and returns one entry per address ordered
        /// from strongest to weakest signal. If the token cancels, the delay throws and the finally
        /// block still stops the watcher. discovered receives a new copy on every accepted
        /// advertisement, so callers never share the mutable entry held in found.
        /// </summary>
        internal static async Task<List<BlePiDevice>> ScanAsync(CancellationToken token, Action<BlePiDevice>? discovered = null)
        {
            var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            watcher.SignalStrengthFilter.SamplingInterval = TimeSpan.FromMilliseconds(100);
            watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromSeconds(4);
            watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -100;
            watcher.SignalStrengthFilter.InRangeThresholdInDBm = -100;
            watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(BtWifiProtocol.ServiceId);
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            Radio? radio = adapter == null ? null : await adapter.GetRadioAsync();
            // A radio that reports Off is switched on and given 200 ms before scanning; with no
            // adapter the radio is null and this step is skipped.
            if (radio is { State: RadioState.Off })
            {
                await radio.SetStateAsync(RadioState.On);
                await Task.Delay(200, token);
            }
            var gate = new object();
            var names = new Dictionary<ulong, string>();
            var found = new Dictionary<ulong, BlePiDevice>();
            var scanError = BluetoothError.Success;
            watcher.Received += (_, e) =>
            {
                // Received fires on other threads, so the dictionaries and the callback are
                // serialized on gate.
                lock (gate)
                {
                    var n = e.Advertisement.LocalName;
                    // Names are cached per address from any packet, so a name seen once is kept
                    // even when later packets from the same address carry none.
                    if (!string.IsNullOrWhiteSpace(n)) names[e.BluetoothAddress] = n;
                    if (!found.TryGetValue(e.BluetoothAddress, out var item))
                    {
                        // Only a packet listing the service UUID creates an entry; later packets
                        // from a known address just refresh its name and RSSI.
                        if (!e.Advertisement.ServiceUuids.Contains(BtWifiProtocol.ServiceId)) return;
                        item = new BlePiDevice { Address = e.BluetoothAddress };
                        found[item.Address] = item;
                    }
                    item.Name = names.TryGetValue(item.Address, out var cached) ? cached : "Raspberry Pi / BTwifiSet";
                    item.Rssi = e.RawSignalStrengthInDBm;
                    discovered?.Invoke(new BlePiDevice { Address = item.Address, Name = item.Name, Rssi = item.Rssi });
                }
            };
            watcher.Stopped += (_, e) => scanError = e.Error;
            watcher.Start();
            try { await Task.Delay(5000, token); }
            finally { watcher.Stop(); }
            // A watcher that stopped early on its own (radio off, access denied) fails the scan
            // rather than returning a partial list.
            if (scanError != BluetoothError.Success) throw new InvalidOperationException(BtWifiProtocol.Text("Quét Bluetooth", "Bluetooth scan") + ": " + scanError);
            // Example: entries at -50 dBm and -80 dBm come back with the -50 dBm device first.
            lock (gate) return found.Values.OrderByDescending(p => p.Rssi).ToList();
        }

        /// <summary>
        /// Drops any previous link and creates a fresh lifetime. The whole setup runs under one
        /// token linked to the caller, to lifetime and to a 30-second limit. The order is: resolve
        /// the device, take the first matching service, find the characteristics, read info,
        /// initialize the protocol, subscribe, then the CheckIn handshake and an optional profile
        /// fetch. Any failure, cancellation included, calls Disconnect and rethrows.
        /// </summary>
        internal async Task ConnectAsync(ulong address, string password, CancellationToken token)
        {
            Disconnect();
            lifetime.Dispose();
            // A new source is needed per connection because a cancelled CancellationTokenSource
            // cannot be reset.
            lifetime = new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(30));
            var ct = linked.Token;
            try
            {
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(ct) ?? throw new InvalidOperationException(BtWifiProtocol.Text("Không truy cập được thiết bị Bluetooth. Kiểm tra quyền Bluetooth và khoảng cách.", "Cannot access the Bluetooth device. Check Bluetooth permissions and distance."));
                // Uncached makes the system query the device instead of using a stored copy of its
                // GATT services.
                var services = await device.GetGattServicesForUuidAsync(BtWifiProtocol.ServiceId, BluetoothCacheMode.Uncached).AsTask(ct);
                Check(services.Status, BtWifiProtocol.Text("Dịch vụ BTwifiSet", "BTwifiSet service"));
                if (services.Services.Count == 0) throw new InvalidOperationException(BtWifiProtocol.Text("Thiết bị không có dịch vụ BTwifiSet; kiểm tra btwifiset.service trên Raspberry Pi.", "BTwifiSet service not found; check btwifiset.service on Raspberry Pi."));
                service = services.Services[0];
                // Only the first matching service is kept; the others are disposed right away.
                foreach (var extra in services.Services.Skip(1)) extra.Dispose();
                session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(ct);
                // FromDeviceIdAsync can return null, in which case the keep-alive request is
                // simply not made.
                if (session != null) session.MaintainConnection = true;
                var characteristics = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(ct);
                Check(characteristics.Status, BtWifiProtocol.Text("Đặc tính BTwifiSet", "BTwifiSet characteristics"));
                data = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == BtWifiProtocol.DataId);
                var info = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == BtWifiProtocol.InfoId);
                // Admin support depends only on whether the capability characteristic is present;
                // its value is never read.
                SupportsAdmin = characteristics.Characteristics.Any(c => c.Uuid == BtWifiProtocol.VBotCapabilityId);
                if (data == null || info == null) throw new InvalidOperationException(BtWifiProtocol.Text("Thiếu đặc tính Wi-Fi hoặc thông tin BTwifiSet.", "Missing BTwifiSet Wi-Fi or information characteristic."));
                var read = await info.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(ct);
                // A ProtocolError on the info read is taken as a need to pair: an existing bond is
                // removed, pairing is redone and the read is tried once more. Any other failing
                // status goes straight to Check.
                if (read.Status == GattCommunicationStatus.ProtocolError)
                {
                    await EnsurePairedAsync(device, ct, true);
                    read = await info.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(ct);
                }
                Check(read.Status, BtWifiProtocol.Text("Đọc thông tin BTwifiSet (hãy ghép đôi Bluetooth)", "Read BTwifiSet information (pair Bluetooth first)"));
                // The protocol must be initialized from the raw info bytes and the password before
                // any packet is encoded or decoded.
                lock (protocolGate) protocol.Initialize(Bytes(read.Value), password);
                // The handler is attached before notifications are enabled, so no message sent
                // after subscribing is lost.
                data.ValueChanged += ValueChanged;
                var cccd = await data.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(ct);
                Check(cccd, BtWifiProtocol.Text("Đăng ký thông báo BTwifiSet", "Subscribe BTwifiSet notifications"));
                // Handshake that must get exactly "crypto:CheckedIn" within 12 seconds.
                await RequestAsync("CheckIn", m => m == "crypto:CheckedIn", ct, 12);
                if (SupportsAdmin)
                {
                    var profile = await AdminAsync("profile", ct);
                    if (profile.TryGetProperty("full_name", out var fullName)) FullName = fullName.GetString() ?? "";
                }
                ct.ThrowIfCancellationRequested();
                // The disconnect handler is hooked up only after a final cancellation check, so a
                // drop during setup surfaces as that setup's own exception.
                device.ConnectionStatusChanged += ConnectionChanged;
            }
            catch
            {
                Disconnect();
                throw;
            }
        }
        private static void Check(GattCommunicationStatus status, string operation)
        {
            if (status != GattCommunicationStatus.Success) throw new InvalidOperationException(operation + ": " + status);
        }
        /// <summary>
        /// Returns at once when already bonded, unless forceRepair is set. With forceRepair, the
        /// existing bond is removed first, and any result other than Unpaired or AlreadyUnpaired
        /// throws. A ConfirmOnly pairing with encryption is then tried. One failed attempt leads to
        /// a best-effort unpair and a single retry before throwing.
        /// </summary>
        private static async Task EnsurePairedAsync(BluetoothLEDevice target, CancellationToken ct, bool forceRepair = false)
        {
            var pairing = target.DeviceInformation.Pairing;
            if (pairing.IsPaired && !forceRepair) return;
            if (pairing.IsPaired && forceRepair)
            {
                var stale = await pairing.UnpairAsync().AsTask(ct);
                if (stale.Status != DeviceUnpairingResultStatus.Unpaired && stale.Status != DeviceUnpairingResultStatus.AlreadyUnpaired)
                    throw new InvalidOperationException(BtWifiProtocol.Text("Không thể xóa khóa ghép đôi Bluetooth LE cũ: " + stale.Status, "The stale Bluetooth LE bond could not be removed: " + stale.Status));
            }
            if (!pairing.CanPair) throw new InvalidOperationException(BtWifiProtocol.Text("BTwifiSet yêu cầu ghép đôi Bluetooth LE. Hãy chấp nhận yêu cầu ghép đôi rồi thử lại.", "BTwifiSet requires Bluetooth LE pairing. Accept the pairing request and try again."));
            var result = await CustomPairAsync(pairing, ct);
            if (result.Status != DevicePairingResultStatus.Paired && result.Status != DevicePairingResultStatus.AlreadyPaired)
            {
                // Errors here are ignored; the retry's result decides whether pairing failed.
                try { await pairing.UnpairAsync().AsTask(ct); }
                catch { }
                result = await CustomPairAsync(pairing, ct);
            }
            if (result.Status != DevicePairingResultStatus.Paired && result.Status != DevicePairingResultStatus.AlreadyPaired)
                throw new InvalidOperationException(BtWifiProtocol.Text("Ghép đôi Bluetooth LE thất bại sau khi tự xóa liên kết cũ: " + result.Status, "Bluetooth LE pairing failed after automatic stale-bond removal: " + result.Status));
        }
        private static async Task<DevicePairingResult> CustomPairAsync(DeviceInformationPairing pairing, CancellationToken ct)
        {
            var custom = pairing.Custom;
            // Accepts only ConfirmOnly requests; prompts of any other kind are not accepted.
            TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> handler = (_, a) => { if (a.PairingKind == DevicePairingKinds.ConfirmOnly) a.Accept(); };
            custom.PairingRequested += handler;
            // The handler is removed in finally, so repeated pairing attempts do not stack
            // handlers on the same Custom object.
            try { return await custom.PairAsync(DevicePairingKinds.ConfirmOnly, DevicePairingProtectionLevel.Encryption).AsTask(ct); }
            finally { custom.PairingRequested -= handler; }
        }
        private static byte[] Bytes(IBuffer buffer)
        {
            // Copies the whole buffer; an empty buffer gives an empty array.
            var result = new byte[buffer.Length];
            using var reader = DataReader.FromBuffer(buffer);
            reader.ReadBytes(result);
            return result;
        }
        private void ConnectionChanged(BluetoothLEDevice sender, object args)
        {
            // Ignores events from a device that has since been replaced, and every status other
            // than Disconnected.
            if (sender != device || sender.ConnectionStatus != BluetoothConnectionStatus.Disconnected) return;
            // Cancelling lifetime ends waits made with linked tokens; an already disposed source
            // means the client was disposed, so nothing more is done.
            try { lifetime.Cancel(); }
            catch (ObjectDisposedException) { return; }
            // The pending reply is also failed directly, so its awaiter gets a disconnect error
            // instead of a plain cancellation when this runs first.
            lock (replyGate) reply?.TrySetException(new InvalidOperationException(BtWifiProtocol.Text("Thiết bị Bluetooth đã ngắt kết nối.", "The Bluetooth device disconnected.")));
            try { Disconnected?.Invoke(); }
            catch (InvalidOperationException) { }
        }
        private void ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Ignores notifications from a characteristic that is no longer the current data
            // characteristic.
            if (sender != data) return;
            try
            {
                string? message;
                // A null result from Decode is dropped without completing anything or raising
                // Message.
                lock (protocolGate) message = protocol.Decode(Bytes(args.CharacteristicValue));
                if (message == null) return;
                lock (replyGate)
                {
                    // A message the pending predicate accepts completes the request. Otherwise any
                    // "crypto:" message other than "crypto:CheckedIn" fails it as rejected
                    // authentication. The predicate is checked first, so "crypto:Locked" still
                    // completes AuthenticateAsync.
                    if (reply != null && expected != null && expected(message)) reply.TrySetResult(message);
                    else if (message.StartsWith("crypto:") && !message.Equals("crypto:CheckedIn", StringComparison.Ordinal))
                        reply?.TrySetException(new InvalidOperationException(BtWifiProtocol.Text("BTwifiSet từ chối xác thực. Kiểm tra mật khẩu Bluetooth và kết nối lại.", "BTwifiSet rejected authentication. Check the Bluetooth password and reconnect.")));
                }
                Message?.Invoke(message);
            }
            catch (Exception) { lock (replyGate) reply?.TrySetException(new InvalidOperationException(BtWifiProtocol.Text("Không đọc được phản hồi Bluetooth. Kiểm tra mật khẩu BTwifiSet rồi kết nối lại.", "Cannot read the Bluetooth response. Check the BTwifiSet password and reconnect."))); }
        }
        /// <summary>
        /// Sends one command and waits for the first notification the predicate accepts, for up to
        /// 45 seconds by default. The timeout also counts time spent waiting on the semaphore. A
        /// timeout, caller cancellation or disconnect arrives as OperationCanceledException, which
        /// disconnects the client before rethrowing.
        /// </summary>
        private async Task<string> RequestAsync(string command, Func<string, bool> predicate, CancellationToken token, int seconds = 45, bool raw = false)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token); linked.CancelAfter(TimeSpan.FromSeconds(seconds)); var ct = linked.Token;
            await requests.WaitAsync(ct);
            try
            {
                if (data == null) throw new InvalidOperationException(BtWifiProtocol.Text("Chưa kết nối Raspberry Pi.", "Raspberry Pi is not connected."));
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside ValueChanged while replyGate is held.
                var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The reply slot is filled before writing, so a fast notification always finds its
                // pending request.
                lock (replyGate) { reply = completion; expected = predicate; }
                // Cancellation completes the source as cancelled, so the await below throws
                // TaskCanceledException.
                using var registration = ct.Register(() => completion.TrySetCanceled());
                // Unless raw is set, the command gets a fixed one-character prefix before
                // encoding.
                byte[] packet; lock (protocolGate) packet = protocol.Encode(raw ? command : "\u001e" + command);
                using var writer = new DataWriter(); writer.WriteBytes(packet);
                // WriteWithResponse waits for the peripheral to acknowledge the write; a failing
                // status throws through Check.
                var status = await data.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse).AsTask(ct);
                Check(status, "Send BTwifiSet request");
                return await completion.Task;
            }
            catch (OperationCanceledException) { Disconnect(); throw; }
            finally { lock (replyGate) { reply = null; expected = null; } requests.Release(); }
        }
        internal async Task<List<BleWifiNetwork>> NetworksAsync(CancellationToken token)
        {
            // Substring(5) strips the five-character "wifi:" prefix that the predicate has already
            // confirmed.
            var response = await RequestAsync("AP2s", m => m.StartsWith("wifi:{") && m.Contains("\"allAps\""), token, 60);
            using var json = JsonDocument.Parse(response.Substring(5));
            var all = json.RootElement.GetProperty("allAps");
            // Each array element is a string parsed into a network; entries with an empty SSID are
            // dropped. Connected networks come first and are then ordered by signal, so a weak
            // connected network is listed above a strong unconnected one.
            return all.EnumerateArray().Select(item => BleWifiNetwork.Parse(item.GetString() ?? "")).Where(item => !string.IsNullOrEmpty(item.Ssid)).OrderByDescending(item => item.Connected).ThenByDescending(item => item.Signal).ToList();
        }
        internal async Task<string> ConnectWifiAsync(string ssid, string password, bool saved, CancellationToken token)
        {
            var command = BtWifiProtocol.ConnectionRequest(ssid, password, saved);
            // The request is already built by ConnectionRequest, so it is sent raw with no prefix.
            // Accepts "wifi:FAIL" or "wifi:" followed by four digits: "wifi:1234" matches,
            // "wifi:12a4" does not.
            return await RequestAsync(command, m => m == "wifi:FAIL" || (m.StartsWith("wifi:") && m.Length >= 9 && char.IsDigit(m[5]) && char.IsDigit(m[6]) && char.IsDigit(m[7]) && char.IsDigit(m[8])), token, 60, raw: true);
        }
        internal Task<string> InformationAsync(string command, CancellationToken token)
        {
            // Only these four commands are allowed; anything else throws before a packet is sent.
            if (command is not ("infoIP" or "infoMac" or "infoAP" or "infoOther")) throw new ArgumentException(BtWifiProtocol.Text("Yêu cầu thông tin không được hỗ trợ.", "Unsupported information request."));
            // Any reply holding a JSON object or array is accepted, within 35 seconds.
            return RequestAsync(command, m => m.StartsWith("wifi:{") || m.StartsWith("wifi:["), token, 35);
        }
        internal Task<string> ForgetWifiAsync(string ssid, CancellationToken token)
        {
            BtWifiProtocol.ConnectionRequest(ssid, "", true);
            // Succeeds only on an exact "wifi:DELETED" reply within the default 45 seconds.
            return RequestAsync("DEL-" + ssid, m => m == "wifi:DELETED", token);
        }
        internal async Task AuthenticateAsync(string password, CancellationToken token)
        {
            if (!Connected) throw new InvalidOperationException(BtWifiProtocol.Text("Chưa kết nối Raspberry Pi.", "Raspberry Pi is not connected."));
            // Does nothing if the protocol is already locked on a live connection.
            if (Authenticated) return;
            // Encryption is enabled locally before LockRequest goes out; a missing "crypto:Locked"
            // reply, or any other failure, disconnects and rethrows.
            lock (protocolGate) protocol.EnableEncryption(password);
            try { await RequestAsync("LockRequest", m => m == "crypto:Locked", token, 15); }
            catch { Disconnect(); throw; }
        }
        /// <summary>
        /// Sends "vbot:" followed by a JSON payload whose random 32-hex-digit id ties the reply to
        /// this call. The predicate parses every "wifi:{" message and accepts only one carrying the
        /// same id, skipping any that fail to parse. A reply with ok set to false throws with its
        /// error text; otherwise result is returned. Clone keeps that result valid after the parsed
        /// document is disposed.
        /// </summary>
        internal async Task<JsonElement> AdminAsync(string operation, CancellationToken token, string command = "", bool confirmed = false)
        {
            if (!SupportsAdmin) throw new InvalidOperationException(BtWifiProtocol.Text("Cần cập nhật btwifiset.py bản VBot mới trên Raspberry Pi để dùng chức năng này.", "Update the VBot btwifiset.py on Raspberry Pi to use this feature."));
            var id = Guid.NewGuid().ToString("N");
            var payload = JsonSerializer.Serialize(new { id, operation, command, confirmed });
            var response = await RequestAsync("vbot:" + payload, message =>
            {
                if (!message.StartsWith("wifi:{")) return false;
                try
                {
                    using var document = JsonDocument.Parse(message.Substring(5));
                    return document.RootElement.TryGetProperty("id", out var value) && value.GetString() == id;
                }
                catch (JsonException) { return false; }
            }, token, 35);
            using var doc = JsonDocument.Parse(response.Substring(5));
            if (!doc.RootElement.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(doc.RootElement.GetProperty("error").GetString());
            return doc.RootElement.GetProperty("result").Clone();
        }
        /// <summary>
        /// Disconnect runs before lifetime is disposed; a later ConnectionChanged then finds the
        /// source disposed and returns.
        /// </summary>
        public void Dispose() { Disconnect(); lifetime.Dispose(); }
    }
}

/*
 * Checks BtWifiProtocol against the Pi side built by PiPeer. Each connection test passes
 * PiPeer.Info and a password to Initialize, then checks Locked and DeviceId. It then checks that
 * text makes the round trip from Encode to the Pi's Receive, and from the Pi's Notify to Decode,
 * in clear or encrypted form. The last tests cover the text built by ConnectionRequest and the
 * parsing of an access-point string by BleWifiNetwork.Parse.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace VBotScanDevice.Tests
{
    public class BtWifiProtocolTests
    {
        [Fact]
        public void UnlockedPiShowsItsIdAndTalksInClearText()
        {
            var pi = new PiPeer("secret", locked: false);
            var protocol = new BtWifiProtocol();
            // The user's password is not used on an unlocked Pi.
            protocol.Initialize(pi.Info(), "secret");
            Assert.False(protocol.Locked);
            // DeviceId must be the lowercase hex of PiPeer.Id, the 32 SHA-256 bytes that follow
            // the nonce in the information value.
            Assert.Equal(Convert.ToHexString(PiPeer.Id).ToLowerInvariant(), protocol.DeviceId);
            // On an unlocked Pi, Encode must write the text's plain UTF-8 bytes, U+001E prefix
            // included.
            Assert.Equal("\u001eCheckIn", pi.Receive(protocol.Encode("\u001eCheckIn"), encrypted: false));
            // Notify adds a leading U+001E to each message, and Decode must return the text
            // without it.
            Assert.Equal("crypto:CheckedIn", protocol.Decode(pi.Notify("crypto:CheckedIn", encrypted: false)));
        }

        [Fact]
        public void PiWithoutPasswordHasNoId()
        {
            var protocol = new BtWifiProtocol();
            // A null password makes PiPeer.Info return "NoPassword", which leaves the protocol
            // unlocked with no device id.
            protocol.Initialize(new PiPeer(null, false).Info(), "");
            Assert.False(protocol.Locked);
            Assert.Equal("", protocol.DeviceId);
        }

        [Fact]
        public void LockedPiNeedsThePassword()
        {
            var protocol = new BtWifiProtocol();
            var error = Assert.Throws<InvalidOperationException>(() => protocol.Initialize(new PiPeer("secret", locked: true).Info(), ""));
            // Initialize must refuse a locked Pi when no password is given, and the error must
            // name BTwifiSet.
            Assert.Contains("BTwifiSet", error.Message);
        }

        [Fact]
        public void LockedPiReadsEncryptedCommandsAndRepliesInParts()
        {
            var pi = new PiPeer("secret", locked: true);
            var protocol = new BtWifiProtocol();
            protocol.Initialize(pi.Info(), "secret");
            Assert.True(protocol.Locked);
            // PiPeer reads the first 8 bytes of each write as a counter and the next 4 as a client
            // id, and drops a counter that does not rise, so both commands getting through shows
            // Encode increases its counter.
            Assert.Equal("\u001eCheckIn", pi.Receive(protocol.Encode("\u001eCheckIn"), encrypted: true));
            ulong first = pi.LastCounter;
            Assert.Equal("\u001eAP2s", pi.Receive(protocol.Encode("\u001eAP2s"), encrypted: true));
            Assert.True(pi.LastCounter > first);
            Assert.NotEqual(0u, pi.LastClient);
            Assert.Equal("crypto:CheckedIn", protocol.Decode(pi.Notify("crypto:CheckedIn", encrypted: true)));

            // Long enough for three parts, with "ữ" (three UTF-8 bytes) across a part boundary.
            string aps = "{\"allAps\": [\"4101Home\", \"3100" + new string('x', 100) + "ữ\", \"2000Cafe " + new string('y', 120) + "\"]}";
            // The JSON is 268 UTF-8 bytes: with 130-byte parts that gives 130, 130 and 8, and the
            // first part ends on the first byte of "ữ".
            var parts = pi.NotifyMulti("wifi", 7, aps, encrypted: true);
            Assert.Equal(3, parts.Count);
            // The parts are fed in the order 1, 3, 2: the full text prefixed with its target comes
            // back only when the last missing part arrives, and null before that.
            Assert.Null(protocol.Decode(parts[0]));
            // Clear messages may arrive between the parts.
            Assert.Equal("wifi:{\"other\": \"x\"}", protocol.Decode(pi.Notify("wifi:{\"other\": \"x\"}", encrypted: false)));
            Assert.Null(protocol.Decode(parts[2]));
            Assert.Equal("wifi:" + aps, protocol.Decode(parts[1]));
        }

        [Fact]
        public void WrongPasswordCannotDecode()
        {
            var pi = new PiPeer("secret", locked: true);
            var protocol = new BtWifiProtocol();
            // "Secret" differs only in case, and the test only requires that decoding then throws
            // some exception.
            protocol.Initialize(pi.Info(), "Secret");
            Assert.ThrowsAny<Exception>(() => protocol.Decode(pi.Notify("crypto:CheckedIn", encrypted: true)));
        }

        [Fact]
        public void LockRequestIsSentEncryptedAndTheNextPiStartsClear()
        {
            var pi = new PiPeer("secret", locked: false);
            var protocol = new BtWifiProtocol();
            protocol.Initialize(pi.Info(), "");
            // The Pi's key is the SHA-256 of "secret", so the Pi's successful Receive shows
            // EnableEncryption set a key matching the Pi's.
            protocol.EnableEncryption("secret");
            Assert.True(protocol.Locked);
            Assert.Equal("\u001eLockRequest", pi.Receive(protocol.Encode("\u001eLockRequest"), encrypted: true));
            Assert.Equal("crypto:Locked", protocol.Decode(pi.Notify("crypto:Locked", encrypted: true)));

            // The same object serves the next connection, which must not inherit the key.
            var other = new PiPeer("other", locked: false);
            // Calling Initialize again for another Pi must clear Locked, so Encode goes back to
            // clear text.
            protocol.Initialize(other.Info(), "");
            Assert.False(protocol.Locked);
            Assert.Equal("\u001eCheckIn", other.Receive(protocol.Encode("\u001eCheckIn"), encrypted: false));
        }

        [Fact]
        public void ConnectionRequestForms()
        {
            // For a saved network only the SSID is sent, and the password argument is ignored.
            Assert.Equal("Home", BtWifiProtocol.ConnectionRequest("Home", "ignored", saved: true));
            Assert.Equal("Home\u001epass word", BtWifiProtocol.ConnectionRequest("Home", "pass word", saved: false));
            // An empty password is sent as "NONE" after the U+001E separator, and non-ASCII SSIDs
            // pass unchanged.
            Assert.Equal("Nhà Mở\u001eNONE", BtWifiProtocol.ConnectionRequest("Nhà Mở", "", saved: false));
            // Eleven characters, but 33 UTF-8 bytes: one more than an SSID may hold.
            Assert.Throws<ArgumentException>(() => BtWifiProtocol.ConnectionRequest(string.Concat(Enumerable.Repeat("ữ", 11)), "", saved: true));
            // A password containing the U+001E separator is rejected, since it would split the
            // request.
            Assert.Throws<ArgumentException>(() => BtWifiProtocol.ConnectionRequest("Home", "a\u001eb", saved: false));
        }

        [Fact]
        public void ApStringParses()
        {
            // Going by the assertion, the first four characters of "4101Home Wi-Fi" give signal 4,
            // secured, not saved and connected, and the rest is the SSID.
            var home = BleWifiNetwork.Parse("4101Home Wi-Fi");
            Assert.Equal(("Home Wi-Fi", 4, true, false, true), (home.Ssid, home.Signal, home.Security == BtWifiProtocol.Text("Có mật khẩu", "Secured"), home.Saved, home.Connected));
            // Four flag characters and nothing after them give an empty SSID.
            var none = BleWifiNetwork.Parse("0000");
            Assert.Equal("", none.Ssid);
            Assert.False(none.Connected);
        }
    }
}

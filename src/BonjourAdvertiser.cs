/*
 * Publishes this machine's service on the local network through multicast DNS, with TXT properties
 * naming the app and the PC, and withdraws it on Dispose. Start and Stop always set or clear the
 * discovery object and the profile together.
 */
using System;
using Makaretu.Dns;

namespace DropToPhone {
    // Advertises the server via mDNS/Bonjour: "<name>._droptophone._tcp.local".
    internal sealed class BonjourAdvertiser : IDisposable {
        public const string ServiceType = "_droptophone._tcp";

        private ServiceDiscovery _discovery;
        private ServiceProfile _profile;

        public void Start(int port) {
            try {
                // Stopping first means a second Start replaces the earlier advertisement instead
                // of adding another.
                Stop();
                var name = Sanitize(Environment.MachineName);
                _profile = new ServiceProfile(name, ServiceType, (ushort)port);
                _profile.AddProperty("app", "droptophone");
                _profile.AddProperty("pc", name);
                _discovery = new ServiceDiscovery();
                _discovery.Advertise(_profile);
                AppLog.Info($"Bonjour advertised {name}.{ServiceType} port={port}");
            } catch (Exception ex) {
                // mDNS is best-effort; the phone can still connect via the QR code.
                AppLog.Warn("Bonjour advertise failed (phone can still scan the QR): " + ex.Message);
                Stop();
            }
        }

        public void Dispose() => Stop();

        private void Stop() {
            // Each cleanup step is caught on its own, so a failed unadvertise still disposes the
            // discovery object and clears both fields.
            try { if (_discovery != null && _profile != null) _discovery.Unadvertise(_profile); } catch { }
            try { _discovery?.Dispose(); } catch { }
            _discovery = null;
            _profile = null;
        }

        private static string Sanitize(string name) {
            var safe = string.IsNullOrWhiteSpace(name) ? "DropToPhone" : name.Trim();
            // A blank name falls back to "DropToPhone"; a 60-character name keeps only its first
            // 48 characters.
            return safe.Length > 48 ? safe.Substring(0, 48) : safe;
        }

        public static string MachineName => Sanitize(Environment.MachineName);
    }
}

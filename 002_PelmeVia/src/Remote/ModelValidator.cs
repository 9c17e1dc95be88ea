/*
 * Checks and repairs the vault model and its WireGuard tunnels and RDP connections, throwing
 * InvalidOperationException with a Russian user message for anything it cannot repair.
 * ValidateVault walks the whole document. It resets out-of-range settings, replaces null
 * collections with empty ones and enforces count limits. It passes every tunnel to
 * ValidateWireGuardProfile, which runs ValidateWireGuardPeer on each peer, and every connection to
 * ValidateConnection. It then applies rules that span entries: unique ids, one level of child
 * connections and cleared tunnel references. Arguments are changed in place (trimmed text, new
 * ids, normalised lists), and those changes stay even when a later check throws.
 */
namespace PelmeVia.Remote
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    internal static class ModelValidator
    {
        public static void ValidateVault(VaultDocument document)
        {
            // A null document or any schema version other than 1 is rejected before any field is
            // touched, so nothing is repaired in an unsupported document.
            if (document == null || document.SchemaVersion != 1)
            {
                throw new InvalidOperationException("Неподдерживаемая версия хранилища.");
            }

            if (document.Settings == null) document.Settings = new AppSettings();
            // Out-of-range settings are replaced rather than rejected. An AutoLockMinutes of 0 or
            // 300 becomes 10, and a CredentialLifetimeSeconds of 5 or 121 becomes 20. The bound
            // values 1, 240, 10 and 120 are kept.
            if (document.Settings.AutoLockMinutes < 1 || document.Settings.AutoLockMinutes > 240)
                document.Settings.AutoLockMinutes = 10;
            if (document.Settings.CredentialLifetimeSeconds < 10 || document.Settings.CredentialLifetimeSeconds > 120)
                document.Settings.CredentialLifetimeSeconds = 20;
            // Used both as the set of allowed keys and, in this order, as the reset value.
            string[] defaultColumns = new string[] { "name", "server", "port", "group", "profile", "wireguard" };
            // The order must be a permutation of the six known column keys, compared
            // case-insensitively, plus at most one "session" key (the Admin edition's seventh
            // column) at any place. Any missing, extra or repeated key resets the whole order, for
            // example a list of six that holds "name" twice.
            List<string> columnKeys = document.Settings.ConnectionColumnOrder == null ? null : document.Settings.ConnectionColumnOrder.Where(value => !string.Equals(value, "session", StringComparison.OrdinalIgnoreCase)).ToList();
            // The original count minus the filtered count is the number of "session" keys. A
            // seven-item list with one session key passes (7 > 6 + 1 is false), while eight items
            // with two session keys give 8 > 7 and reset. A null entry survives the filter and
            // then fails the Contains test.
            if (columnKeys == null || document.Settings.ConnectionColumnOrder.Count > columnKeys.Count + 1 ||
                columnKeys.Count != defaultColumns.Length ||
                columnKeys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != defaultColumns.Length ||
                columnKeys.Any(value => !defaultColumns.Contains(value, StringComparer.OrdinalIgnoreCase)))
            {
                // The reset list is a fresh copy without a session column.
                document.Settings.ConnectionColumnOrder = new List<string>(defaultColumns);
            }
            // Null lists become empty ones, so the loops below always have something to walk, and
            // a vault with no connections or tunnels is valid.
            if (document.Connections == null) document.Connections = new List<ConnectionEntry>();
            if (document.WireGuardProfiles == null) document.WireGuardProfiles = new List<WireGuardProfile>();
            // The size limits are checked before any per-entry work.
            if (document.Connections.Count > 5000)
            {
                throw new InvalidOperationException("В хранилище слишком много подключений.");
            }
            if (document.WireGuardProfiles.Count > 100)
            {
                throw new InvalidOperationException("В хранилище слишком много профилей WireGuard.");
            }

            foreach (WireGuardProfile profile in document.WireGuardProfiles)
            {
                // Passing true means every stored tunnel must carry a private key.
                ValidateWireGuardProfile(profile, true);
            }
            // This runs after the per-profile pass because that pass replaces missing or malformed
            // ids with new GUIDs, so only final ids are compared. The comparison ignores case, so
            // hex ids differing only in letter case count as equal.
            if (document.WireGuardProfiles.Select(profile => profile.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.WireGuardProfiles.Count)
            {
                throw new InvalidOperationException("Обнаружены повторяющиеся идентификаторы WireGuard.");
            }
            // Names were already trimmed by ValidateWireGuardProfile and are compared by current
            // culture ignoring case, so "Office", " office" and "OFFICE" all collide.
            if (document.WireGuardProfiles.Select(profile => profile.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != document.WireGuardProfiles.Count)
            {
                throw new InvalidOperationException("Названия профилей WireGuard должны отличаться.");
            }
            // Connections are validated first for the same reason as the tunnels:
            // ValidateConnection may assign new ids before the duplicate test below.
            foreach (ConnectionEntry connection in document.Connections) ValidateConnection(connection);
            if (document.Connections.Select(c => c.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.Connections.Count)
                throw new InvalidOperationException("Обнаружены повторяющиеся идентификаторы подключений.");
            foreach (ConnectionEntry connection in document.Connections)
            {
                Guid parentId;
                if (string.IsNullOrEmpty(connection.ParentConnectionId)) continue;
                // A child's parent id must be a 32-hex-digit GUID in "N" form and must differ from
                // its own id. A hyphenated GUID fails here.
                if (!Guid.TryParseExact(connection.ParentConnectionId, "N", out parentId) || string.Equals(connection.ParentConnectionId, connection.Id, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Некорректное основное подключение дочернего профиля.");
                // If A points to B and B has no parent, A passes. If B itself points to C, A
                // throws. A parent id that matches no connection is not rejected by this loop.
                ConnectionEntry parent = document.Connections.FirstOrDefault(c => string.Equals(c.Id, connection.ParentConnectionId, StringComparison.OrdinalIgnoreCase));
                if (parent != null && !string.IsNullOrEmpty(parent.ParentConnectionId))
                    throw new InvalidOperationException("Поддерживается один уровень дочерних профилей.");
            }
            // The set is built after profile validation, so it holds the final, possibly
            // regenerated ids.
            HashSet<string> wireGuardProfileIds = new HashSet<string>(
                document.WireGuardProfiles.Select(profile => profile.Id),
                StringComparer.OrdinalIgnoreCase);
            foreach (ConnectionEntry connection in document.Connections)
            {
                if (!string.IsNullOrWhiteSpace(connection.WireGuardProfileId) &&
                    !wireGuardProfileIds.Contains(connection.WireGuardProfileId))
                {
                    // An unknown tunnel reference is dropped rather than rejected, so the
                    // connection stays but has no tunnel. Whitespace-only ids are left as they
                    // are.
                    connection.WireGuardProfileId = null;
                }
            }
        }

        /// <summary>
        /// When requirePrivateKey is true an empty key throws. When it is false an empty key is
        /// allowed, but a non-empty one must still be valid. Import passes true, as ValidateVault
        /// does.
        /// </summary>
        public static void ValidateWireGuardProfile(WireGuardProfile profile, bool requirePrivateKey)
        {
            if (profile == null)
                throw new InvalidOperationException("Профиль WireGuard отсутствует.");

            // Every field is normalised and stored back first, so all checks below read the
            // trimmed or normalised values, and null text becomes empty.
            profile.Name = (profile.Name ?? string.Empty).Trim();
            profile.InterfaceAddresses = WireGuardProfile.NormalizeList(profile.InterfaceAddresses);
            profile.DnsServers = WireGuardProfile.NormalizeList(profile.DnsServers);
            profile.PrivateKey = (profile.PrivateKey ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 100)
                throw new InvalidOperationException("Введите название профиля WireGuard (до 100 символов).");

            Guid profileId;
            // A missing or malformed id is replaced with a new GUID in "N" form (32 hex digits, no
            // hyphens) instead of throwing. A hyphenated "D" form id is also replaced.
            if (string.IsNullOrWhiteSpace(profile.Id) ||
                !Guid.TryParseExact(profile.Id, "N", out profileId))
                profile.Id = Guid.NewGuid().ToString("N");

            // Both branches run the same check. They differ only in whether an empty key is
            // accepted.
            if (requirePrivateKey)
                ValidateWireGuardKey(profile.PrivateKey, false, "закрытый ключ клиента");
            else if (!string.IsNullOrWhiteSpace(profile.PrivateKey))
                ValidateWireGuardKey(profile.PrivateKey, false, "закрытый ключ клиента");

            // At least one interface address is required, and each must be written as
            // address/prefix.
            ValidateCidrs(profile.InterfaceAddresses, false, "адрес интерфейса");
            if (!string.IsNullOrWhiteSpace(profile.DnsServers))
            {
                foreach (string dns in SplitList(profile.DnsServers))
                {
                    IPAddress ignored;
                    if (!IPAddress.TryParse(dns, out ignored))
                        throw new InvalidOperationException("Некорректный DNS-сервер WireGuard: " + dns);
                }
            }
            // Mtu 0 passes. Any other value must lie in 576 to 9000 inclusive, so 575 and 9001
            // throw.
            if (profile.Mtu != 0 && (profile.Mtu < 576 || profile.Mtu > 9000))
                throw new InvalidOperationException("MTU должен быть 0 либо от 576 до 9000.");

            // Called before Peers is read, so the count checks below act on a prepared collection.
            // At least one peer and at most 100 are allowed.
            profile.EnsurePeerCollection();
            if (profile.Peers.Count == 0)
                throw new InvalidOperationException("Добавь хотя бы один Peer WireGuard.");
            if (profile.Peers.Count > 100)
                throw new InvalidOperationException("В профиле WireGuard не может быть больше 100 Peer.");
            // The index is passed so that unnamed peers get position-based names.
            for (int index = 0; index < profile.Peers.Count; index++)
                ValidateWireGuardPeer(profile.Peers[index], index);
            // The check runs after default names are filled in. Peers ["", "peer 1"] become "Peer
            // 1" and "peer 1", which collide ignoring case and throw.
            if (profile.Peers.Select(peer => peer.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != profile.Peers.Count)
                throw new InvalidOperationException("Названия Peer внутри профиля WireGuard должны отличаться.");
            // Reached only when every check above has passed.
            profile.SyncLegacyPeer();
        }

        /// <summary>
        /// The public key and AllowedIPs are required. The preshared key and endpoint may be empty,
        /// but if present they must be valid.
        /// </summary>
        internal static void ValidateWireGuardPeer(WireGuardPeer peer, int index)
        {
            if (peer == null)
                throw new InvalidOperationException("Peer WireGuard отсутствует.");

            peer.Name = (peer.Name ?? string.Empty).Trim();
            peer.PublicKey = (peer.PublicKey ?? string.Empty).Trim();
            peer.PresharedKey = (peer.PresharedKey ?? string.Empty).Trim();
            peer.Endpoint = (peer.Endpoint ?? string.Empty).Trim();
            peer.AllowedIps = WireGuardProfile.NormalizeList(peer.AllowedIps);

            // Naming is 1-based, so the peer at index 0 becomes "Peer 1".
            if (string.IsNullOrWhiteSpace(peer.Name)) peer.Name = "Peer " + (index + 1);
            if (peer.Name.Length > 100)
                throw new InvalidOperationException("Название Peer не должно превышать 100 символов.");
            Guid peerId;
            if (string.IsNullOrWhiteSpace(peer.Id) || !Guid.TryParseExact(peer.Id, "N", out peerId))
                peer.Id = Guid.NewGuid().ToString("N");

            ValidateWireGuardKey(peer.PublicKey, false, "открытый ключ Peer");
            ValidateWireGuardKey(peer.PresharedKey, true, "предварительный ключ Peer");
            ValidateCidrs(peer.AllowedIps, false, "AllowedIPs Peer");
            ValidateEndpoint(peer.Endpoint, true);
            // PersistentKeepalive 0 passes. The range is inclusive, so 65536 throws.
            if (peer.PersistentKeepalive < 0 || peer.PersistentKeepalive > 65535)
                throw new InvalidOperationException("PersistentKeepalive Peer должен быть от 0 до 65535 секунд.");
        }

        /// <summary>
        /// Whitespace-only counts as absent. Otherwise the text must be base64 that decodes to
        /// exactly 32 bytes: a 44-character string ending in one "=" gives 32 bytes and passes. Bad
        /// base64 (FormatException) and a wrong length both end in the same labelled
        /// InvalidOperationException.
        /// </summary>
        private static void ValidateWireGuardKey(string value, bool optional, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (optional) return;
                throw new InvalidOperationException("Не указан " + label + " WireGuard.");
            }

            try
            {
                byte[] rawKey = Convert.FromBase64String(value);
                if (rawKey.Length != 32) throw new FormatException();
                // The decoded key bytes are zeroed once the length is confirmed.
                Array.Clear(rawKey, 0, rawKey.Length);
            }
            catch
            {
                throw new InvalidOperationException("Некорректный " + label + " WireGuard.");
            }
        }

        private static void ValidateCidrs(string value, bool optional, string label)
        {
            string[] cidrs = SplitList(value);
            if (cidrs.Length == 0)
            {
                if (optional) return;
                throw new InvalidOperationException("Не указан " + label + " WireGuard.");
            }

            foreach (string cidr in cidrs)
            {
                string[] parts = cidr.Split('/');
                IPAddress address;
                int prefix;
                if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out address) ||
                    !int.TryParse(parts[1], out prefix) || prefix < 0 ||
                    prefix > (address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128))
                    throw new InvalidOperationException("Некорректный " + label + " WireGuard: " + cidr);
            }
        }

        /// <summary>
        /// Accepts host:port or [IPv6]:port up to 300 characters. An empty endpoint returns early
        /// when optional is true.
        /// </summary>
        private static void ValidateEndpoint(string endpoint, bool optional)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                if (optional) return;
                throw new InvalidOperationException("Не указан Endpoint WireGuard.");
            }
            if (endpoint.Length > 300)
                throw new InvalidOperationException("Endpoint WireGuard слишком длинный.");

            string host;
            string portText;
            if (endpoint.StartsWith("[", StringComparison.Ordinal))
            {
                int closing = endpoint.IndexOf(']');
                // For "[fd00::1]:51820" the closing bracket is at 8, the next character is ':',
                // the host is "fd00::1" and the port text is "51820". "[]:1" (closing 1) and
                // "[a]:" (closing + 2 equals the length, so the port is empty) are rejected.
                if (closing < 2 || closing + 2 >= endpoint.Length || endpoint[closing + 1] != ':')
                    throw new InvalidOperationException("Endpoint WireGuard должен иметь вид host:port.");
                host = endpoint.Substring(1, closing - 1);
                portText = endpoint.Substring(closing + 2);
            }
            else
            {
                // The last colon splits host from port, so "host:51820" gives "host" and "51820".
                // A leading or trailing colon throws.
                int separator = endpoint.LastIndexOf(':');
                if (separator <= 0 || separator == endpoint.Length - 1)
                    throw new InvalidOperationException("Endpoint WireGuard должен иметь вид host:port.");
                host = endpoint.Substring(0, separator);
                portText = endpoint.Substring(separator + 1);
            }

            int port;
            // The host must be a form Uri.CheckHostName recognises (DNS name, IPv4 or IPv6), and
            // the port must parse within 1 to 65535.
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown ||
                !int.TryParse(portText, out port) || port < 1 || port > 65535)
                throw new InvalidOperationException("Некорректный Endpoint WireGuard.");
        }

        private static string[] SplitList(string value)
        {
            // Splits on commas and semicolons, trims each item and drops empty ones. "a, ;b" gives
            // ["a", "b"], and null gives an empty array.
            string[] parts = (value ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
        }

        /// <summary>
        /// Checks run on the raw values, and Host and Name are trimmed only at the end. Length
        /// limits therefore count surrounding spaces, while the host-name check uses the trimmed
        /// host.
        /// </summary>
        public static void ValidateConnection(ConnectionEntry connection)
        {
            if (connection == null) throw new InvalidOperationException("Подключение отсутствует.");
            if (string.IsNullOrWhiteSpace(connection.Name) || connection.Name.Length > 200)
                throw new InvalidOperationException("Введите название подключения (до 200 символов).");
            if (string.IsNullOrWhiteSpace(connection.Host) || connection.Host.Length > 255 || Uri.CheckHostName(connection.Host.Trim()) == UriHostNameType.Unknown)
                throw new InvalidOperationException("Введите корректный IP-адрес или DNS-имя.");
            // Host and port are required. Group, Description and the user-facing fields may be
            // null, which counts as length 0.
            if (connection.Port < 1 || connection.Port > 65535)
                throw new InvalidOperationException("Порт RDP должен быть от 1 до 65535.");
            if ((connection.Group ?? string.Empty).Length > 100 || (connection.Description ?? string.Empty).Length > 2000)
                throw new InvalidOperationException("Группа или описание слишком длинные.");
            if ((connection.UserDescription ?? string.Empty).Length > 2000 ||
                (connection.Organisation ?? string.Empty).Length > 200 ||
                (connection.SupportContact ?? string.Empty).Length > 500)
                throw new InvalidOperationException("Информация для пользователя слишком длинная (заметка: 2000, организация: 200, поддержка: 500 символов).");
            if (connection.PortKnocking == null) connection.PortKnocking = new PortKnockOptions();
            PortKnockOptions pk = connection.PortKnocking;
            // Out-of-range knock values throw only when knocking is enabled. A disabled entry
            // with, for example, Icmp1Bytes 0 is replaced by a new PortKnockOptions, which
            // discards all of its stored values. An enabled entry with PacketTimeoutMilliseconds
            // 50 throws.
            bool invalidPortKnocking = pk.Icmp1Bytes < 1 || pk.Icmp1Bytes > 65000 ||
                pk.Icmp2Bytes < 1 || pk.Icmp2Bytes > 65000 ||
                pk.Icmp3Bytes < 1 || pk.Icmp3Bytes > 65000 ||
                pk.StepDelayMilliseconds < 0 || pk.StepDelayMilliseconds > 60000 ||
                pk.PacketTimeoutMilliseconds < 100 || pk.PacketTimeoutMilliseconds > 60000;
            if (invalidPortKnocking && pk.Enabled)
                throw new InvalidOperationException("Некорректные параметры PortKnocking.");
            if (invalidPortKnocking) connection.PortKnocking = new PortKnockOptions();
            if (connection.Options == null) connection.Options = new RdpOptions();
            // char.IsControl is true for CR, LF and tab, so any line break in the value throws.
            if ((connection.Options.LoadBalanceInfo ?? string.Empty).Length > 1024 ||
                (connection.Options.LoadBalanceInfo ?? string.Empty).Any(char.IsControl))
                throw new InvalidOperationException("loadbalanceinfo: не более 1024 символов, без переносов строк и управляющих символов.");
            // Width must be 640 to 7680 and height 480 to 4320, inclusive.
            if (connection.Options.Width < 640 || connection.Options.Width > 7680 ||
                connection.Options.Height < 480 || connection.Options.Height > 4320)
                throw new InvalidOperationException("Некорректный размер окна RDP.");

            if (connection.Options.RedirectedDrives == null) connection.Options.RedirectedDrives = new List<string>();
            // The count limit applies before duplicates are removed, so 27 entries throw even if
            // most of them repeat.
            if (connection.Options.RedirectedDrives.Count > 26)
                throw new InvalidOperationException("Выбрано слишком много локальных дисков.");
            List<string> admittedDrives = new List<string>();
            foreach (string rawDrive in connection.Options.RedirectedDrives)
            {
                // Each entry is trimmed and upper-cased, "c:" is completed to "C:\", and anything
                // not of the form letter-colon-backslash throws, including a null entry.
                // Duplicates are dropped with first-seen order kept, and the list is replaced by
                // the cleaned copy.
                string drive = (rawDrive ?? string.Empty).Trim().ToUpperInvariant();
                if (drive.Length == 2 && drive[1] == ':') drive += "\\";
                if (drive.Length != 3 || drive[0] < 'A' || drive[0] > 'Z' || drive[1] != ':' || drive[2] != '\\')
                    throw new InvalidOperationException("Некорректная буква локального диска.");
                if (!admittedDrives.Contains(drive, StringComparer.OrdinalIgnoreCase)) admittedDrives.Add(drive);
            }
            connection.Options.RedirectedDrives = admittedDrives;
            if (connection.Credentials == null) connection.Credentials = new List<CredentialProfile>();
            if (connection.Credentials.Count > 100)
                throw new InvalidOperationException("В подключении слишком много пользователей.");

            int defaults = 0;
            // Every credential needs a label and a username. A missing or malformed id is
            // regenerated, as for connections.
            foreach (CredentialProfile credential in connection.Credentials)
            {
                Guid parsed;
                if (credential == null) throw new InvalidOperationException("Повреждён профиль пользователя.");
                if (string.IsNullOrWhiteSpace(credential.Label) || credential.Label.Length > 100)
                    throw new InvalidOperationException("Введите название профиля пользователя.");
                if (string.IsNullOrWhiteSpace(credential.Username) || credential.Username.Length > 512)
                    throw new InvalidOperationException("Введите имя пользователя.");
                if ((credential.Domain ?? string.Empty).Length > 255 || (credential.Password ?? string.Empty).Length > 1024)
                    throw new InvalidOperationException("Данные пользователя слишком длинные.");
                if (string.IsNullOrWhiteSpace(credential.Id) || !Guid.TryParseExact(credential.Id, "N", out parsed)) credential.Id = Guid.NewGuid().ToString("N");
                if (credential.IsDefault) defaults++;
            }
            // Two or more defaults throw. With none, the first credential becomes the default, and
            // an empty list stays empty.
            if (defaults > 1) throw new InvalidOperationException("Можно выбрать только одного пользователя по умолчанию.");
            if (connection.Credentials.Count > 0 && defaults == 0) connection.Credentials[0].IsDefault = true;
            Guid connectionId;
            if (string.IsNullOrWhiteSpace(connection.Id) || !Guid.TryParseExact(connection.Id, "N", out connectionId)) connection.Id = Guid.NewGuid().ToString("N");
            // Trimming comes last, after all checks have passed.
            connection.Host = connection.Host.Trim();
            connection.Name = connection.Name.Trim();
        }
    }
}

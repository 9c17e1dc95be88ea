/*
 * Holds the serializable data model for a remote-connection vault. A VaultDocument holds app
 * settings, connection entries and WireGuard profiles. A TransferDocument carries connections and
 * profiles with a flag for whether credentials are included. Clone methods take an
 * includeSecret(s) flag; when it is false they blank passwords, preshared keys and private keys,
 * passing the flag from ConnectionEntry to its credentials and from WireGuardProfile to its peers.
 * WireGuardProfile keeps single-peer fields beside its Peers list: EnsurePeerCollection moves them
 * into the list, SyncLegacyPeer copies the first peer back, and every profile method that reads
 * Peers calls EnsurePeerCollection first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PelmeVia.Remote
{
    /// <summary>
    /// Root of the vault. The constructor sets schema version 1, default settings and empty
    /// connection and profile lists, so a new document has no null collections.
    /// </summary>
    [DataContract]
    public sealed class VaultDocument
    {
        [DataMember(Order = 1)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2)] public AppSettings Settings { get; set; }
        [DataMember(Order = 3)] public List<ConnectionEntry> Connections { get; set; }
        [DataMember(Order = 4)] public List<WireGuardProfile> WireGuardProfiles { get; set; }

        public VaultDocument()
        {
            SchemaVersion = 1;
            Settings = new AppSettings();
            Connections = new List<ConnectionEntry>();
            WireGuardProfiles = new List<WireGuardProfile>();
        }
    }

    /// <summary>
    /// Application-wide settings. The constructor supplies a 10-minute auto-lock, a 20-second
    /// credential lifetime and a six-key column order; the other members start at false, zero or
    /// null.
    /// </summary>
    [DataContract]
    public sealed class AppSettings
    {
        [DataMember(Order = 1)] public int AutoLockMinutes { get; set; }
        [DataMember(Order = 2)] public int CredentialLifetimeSeconds { get; set; }
        [DataMember(Order = 3)] public List<string> ConnectionColumnOrder { get; set; }
        /// <summary>
        /// With EmitDefaultValue set to false, this and the later flagged members are left out of
        /// serialized output while they hold false, zero or null.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)] public bool AutoConnectSingle { get; set; }
        [DataMember(Order = 5, EmitDefaultValue = false)] public bool WarnOnRdpCertificateErrors { get; set; }
        [DataMember(Order = 6, EmitDefaultValue = false)] public Dictionary<string, int> ConnectionColumnWidths { get; set; }
        [DataMember(Order = 7, EmitDefaultValue = false)] public int WindowClientWidth { get; set; }
        [DataMember(Order = 8, EmitDefaultValue = false)] public int WindowClientHeight { get; set; }
        [DataMember(Order = 9, EmitDefaultValue = false)] public bool UseNormalWindowWithSingleConnection { get; set; }

        public AppSettings()
        {
            AutoLockMinutes = 10;
            CredentialLifetimeSeconds = 20;
            ConnectionColumnOrder = new List<string> { "name", "server", "port", "group", "profile", "wireguard" };
        }
    }

    /// <summary>
    /// One saved connection with its RDP options, credentials, port-knock settings and an optional
    /// WireGuard profile id. Each new entry gets a 32-hex-digit id from Guid format "N", port 3389
    /// and default option objects.
    /// </summary>
    [DataContract]
    public sealed class ConnectionEntry
    {
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public string Host { get; set; }
        [DataMember(Order = 4)] public int Port { get; set; }
        [DataMember(Order = 5)] public string Group { get; set; }
        [DataMember(Order = 6)] public string Description { get; set; }
        [DataMember(Order = 7)] public RdpOptions Options { get; set; }
        [DataMember(Order = 8)] public List<CredentialProfile> Credentials { get; set; }
        [DataMember(Order = 9)] public PortKnockOptions PortKnocking { get; set; }
        [DataMember(Order = 10)] public string WireGuardProfileId { get; set; }
        [DataMember(Order = 11, EmitDefaultValue = false)] public string UserDescription { get; set; }
        [DataMember(Order = 12, EmitDefaultValue = false)] public string Organisation { get; set; }
        [DataMember(Order = 13, EmitDefaultValue = false)] public string SupportContact { get; set; }
        [DataMember(Order = 14, EmitDefaultValue = false)] public bool IsFavorite { get; set; }
        [DataMember(Order = 15, EmitDefaultValue = false)] public string IssuedProfileId { get; set; }
        [DataMember(Order = 16, EmitDefaultValue = false)] public string ParentConnectionId { get; set; }
        [DataMember(Order = 17, EmitDefaultValue = false)] public bool ChildrenExpanded { get; set; }

        public ConnectionEntry()
        {
            Id = Guid.NewGuid().ToString("N");
            Port = 3389;
            Options = new RdpOptions();
            Credentials = new List<CredentialProfile>();
            PortKnocking = new PortKnockOptions();
        }

        /// <summary>
        /// Picks the credential to use by falling back in three steps. Example: for [temporary A,
        /// permanent B, default C] it returns C; without a default it returns B; if all are
        /// temporary it returns A. It returns null when the list is null or empty.
        /// </summary>
        public CredentialProfile DefaultCredential()
        {
            if (Credentials == null || Credentials.Count == 0) return null;
            return Credentials.FirstOrDefault(c => c.IsDefault) ?? Credentials.FirstOrDefault(c => !c.IsTemporary) ?? Credentials[0];
        }

        /// <summary>
        /// Copies the entry while keeping its Id, so the copy stands for the same connection. Null
        /// Options or PortKnocking become fresh defaults rather than staying null.
        /// </summary>
        public ConnectionEntry Clone(bool includeSecrets)
        {
            var copy = new ConnectionEntry
            {
                Id = Id,
                Name = Name,
                Host = Host,
                Port = Port,
                Group = Group,
                Description = Description,
                UserDescription = UserDescription,
                Organisation = Organisation,
                SupportContact = SupportContact,
                IsFavorite = IsFavorite,
                IssuedProfileId = IssuedProfileId,
                ParentConnectionId = ParentConnectionId,
                ChildrenExpanded = ChildrenExpanded,
                Options = Options == null ? new RdpOptions() : Options.Clone(),
                PortKnocking = PortKnocking == null ? new PortKnockOptions() : PortKnocking.Clone(),
                WireGuardProfileId = WireGuardProfileId
            };
            copy.Credentials.Clear();
            // Each credential is cloned, so the copy shares no CredentialProfile objects with the
            // source; passwords become empty when includeSecrets is false.
            if (Credentials != null) foreach (var c in Credentials) copy.Credentials.Add(c.Clone(includeSecrets));
            return copy;
        }

        /// <summary>
        /// Duplicates the entry as a separate connection. It gets a new entry id, no
        /// IssuedProfileId, collapsed children and a new id for every credential.
        /// ParentConnectionId, each ParentCredentialId and WireGuardProfileId are carried over
        /// unchanged.
        /// </summary>
        public ConnectionEntry CloneAsNew(bool includeSecrets)
        {
            var copy = Clone(includeSecrets);
            copy.Id = Guid.NewGuid().ToString("N");
            copy.IssuedProfileId = null;
            copy.ChildrenExpanded = false;
            foreach (var c in copy.Credentials) c.Id = Guid.NewGuid().ToString("N");
            return copy;
        }

        public override string ToString() { return Name ?? string.Empty; }
    }

    /// <summary>
    /// A WireGuard tunnel definition with interface data and a list of peers. The constructor gives
    /// a fresh id, a keepalive of 25 and an empty peer list.
    /// </summary>
    [DataContract]
    public sealed class WireGuardProfile
    {
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public string InterfaceAddresses { get; set; }
        [DataMember(Order = 4)] public string DnsServers { get; set; }
        [DataMember(Order = 5)] public string PrivateKey { get; set; }
        /// <summary>
        /// ServerPublicKey, PresharedKey, Endpoint, AllowedIps and PersistentKeepalive double as
        /// single-peer fields. SyncLegacyPeer overwrites them from the first peer, and
        /// EnsurePeerCollection turns them into a peer when the list is empty.
        /// </summary>
        [DataMember(Order = 6)] public string ServerPublicKey { get; set; }
        [DataMember(Order = 7)] public string PresharedKey { get; set; }
        [DataMember(Order = 8)] public string Endpoint { get; set; }
        [DataMember(Order = 9)] public string AllowedIps { get; set; }
        [DataMember(Order = 10)] public int PersistentKeepalive { get; set; }
        [DataMember(Order = 11)] public int Mtu { get; set; }
        [DataMember(Order = 12)] public bool DisconnectAfterRdpCloses { get; set; }
        [DataMember(Order = 13)] public List<WireGuardPeer> Peers { get; set; }

        public WireGuardProfile()
        {
            Id = Guid.NewGuid().ToString("N");
            PersistentKeepalive = 25;
            Peers = new List<WireGuardPeer>();
        }

        /// <summary>
        /// Runs EnsurePeerCollection on the source first, so single-peer fields become a peer
        /// before the copy. MemberwiseClone copies the Id and scalars, and the peer list is
        /// replaced with cloned peers. Without secrets, the private key and every peer's preshared
        /// key become empty.
        /// </summary>
        public WireGuardProfile Clone(bool includeSecret)
        {
            EnsurePeerCollection();
            var copy = (WireGuardProfile)MemberwiseClone();
            copy.Peers = Peers.Select(peer => peer.Clone(includeSecret)).ToList();
            if (!includeSecret)
            {
                copy.PrivateKey = string.Empty;
                copy.PresharedKey = string.Empty;
            }
            // Re-derives the copy's single-peer fields from its cloned first peer, so they match
            // Peers, including the blanked preshared key.
            copy.SyncLegacyPeer();
            return copy;
        }

        /// <summary>
        /// Repairs Peers in place. A null list becomes empty. An empty list gets a "Peer 1" built
        /// from any non-blank single-peer field. Null entries are replaced with new peers, and
        /// blank names are set by position. Example: [null, unnamed] becomes ["Peer 1", "Peer 2"].
        /// </summary>
        public void EnsurePeerCollection()
        {
            if (Peers == null) Peers = new List<WireGuardPeer>();
            if (Peers.Count == 0 && (!string.IsNullOrWhiteSpace(ServerPublicKey) || !string.IsNullOrWhiteSpace(PresharedKey) || !string.IsNullOrWhiteSpace(Endpoint) || !string.IsNullOrWhiteSpace(AllowedIps)))
            {
                Peers.Add(new WireGuardPeer { Name = "Peer 1", PublicKey = ServerPublicKey, PresharedKey = PresharedKey, Endpoint = Endpoint, AllowedIps = AllowedIps, PersistentKeepalive = PersistentKeepalive });
            }
            for (int i = 0; i < Peers.Count; i++)
            {
                if (Peers[i] == null) Peers[i] = new WireGuardPeer();
                if (string.IsNullOrWhiteSpace(Peers[i].Name)) Peers[i].Name = "Peer " + (i + 1);
            }
        }

        /// <summary>
        /// Mirrors the first peer into the single-peer fields. With no peers, the strings become
        /// empty and the keepalive becomes 0.
        /// </summary>
        public void SyncLegacyPeer()
        {
            EnsurePeerCollection();
            var first = Peers.FirstOrDefault();
            ServerPublicKey = first == null ? string.Empty : first.PublicKey;
            PresharedKey = first == null ? string.Empty : first.PresharedKey;
            Endpoint = first == null ? string.Empty : first.Endpoint;
            AllowedIps = first == null ? string.Empty : first.AllowedIps;
            PersistentKeepalive = first == null ? 0 : first.PersistentKeepalive;
        }

        /// <summary>
        /// Yields one AllowedIps string per peer, unnormalized; values may be null or blank.
        /// </summary>
        public IEnumerable<string> AllowedIpValues()
        {
            EnsurePeerCollection();
            return Peers.Select(peer => peer.AllowedIps);
        }

        /// <summary>
        /// Shows the first non-blank peer endpoint and, when there is more than one peer, the
        /// count. Example: endpoints ["", "E", "F"] give "E (3 Peer)"; two peers with no endpoint
        /// give "(2 Peer)".
        /// </summary>
        public string EndpointSummary()
        {
            EnsurePeerCollection();
            var first = Peers.Select(peer => peer.Endpoint).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
            if (Peers.Count > 1) return first + (first.Length == 0 ? string.Empty : " ") + "(" + Peers.Count + " Peer)";
            return first;
        }

        /// <summary>
        /// Builds a fixed-length name from the first 20 characters of the id with dashes removed,
        /// right-padded with '0'. Example: Id "ab-c" gives "LSR-abc00000000000000000". A default
        /// 32-digit id is cut to 20.
        /// </summary>
        public string TunnelName()
        {
            var id = (Id ?? string.Empty).Replace("-", string.Empty);
            if (id.Length < 20) id = id.PadRight(20, '0');
            return "LSR-" + id.Substring(0, 20);
        }

        /// <summary>
        /// Writes the profile as INI-style text. PrivateKey and Address are always written, even
        /// when empty. DNS appears only when non-blank, and MTU only when above zero.
        /// </summary>
        public string BuildConfiguration()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("[Interface]");
            sb.AppendLine("PrivateKey = " + (PrivateKey ?? string.Empty).Trim());
            sb.AppendLine("Address = " + NormalizeList(InterfaceAddresses));
            if (!string.IsNullOrWhiteSpace(DnsServers)) sb.AppendLine("DNS = " + NormalizeList(DnsServers));
            if (Mtu > 0) sb.AppendLine("MTU = " + Mtu);
            // Called before the peer loop so that single-peer fields are turned into a [Peer]
            // section rather than dropped.
            EnsurePeerCollection();
            foreach (var peer in Peers)
            {
                // Each peer gets a blank separator line and its own section. PublicKey and
                // AllowedIPs are always written; PresharedKey and Endpoint only when non-blank,
                // and PersistentKeepalive only when above zero.
                sb.AppendLine();
                sb.AppendLine("[Peer]");
                sb.AppendLine("PublicKey = " + (peer.PublicKey ?? string.Empty).Trim());
                if (!string.IsNullOrWhiteSpace(peer.PresharedKey)) sb.AppendLine("PresharedKey = " + peer.PresharedKey.Trim());
                sb.AppendLine("AllowedIPs = " + NormalizeList(peer.AllowedIps));
                if (!string.IsNullOrWhiteSpace(peer.Endpoint)) sb.AppendLine("Endpoint = " + peer.Endpoint.Trim());
                if (peer.PersistentKeepalive > 0) sb.AppendLine("PersistentKeepalive = " + peer.PersistentKeepalive);
            }
            return sb.ToString();
        }

        public override string ToString() { return Name ?? string.Empty; }

        /// <summary>
        /// Splits on commas, semicolons, line breaks and tabs, trims items, drops empty ones and
        /// joins with ", ". Example: "a; b\n,,c" gives "a, b, c"; null gives an empty string.
        /// </summary>
        internal static string NormalizeList(string value)
        {
            return string.Join(", ", (value ?? string.Empty).Split(new[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0).ToArray());
        }
    }

    /// <summary>
    /// One WireGuard peer. The constructor gives a fresh id and a keepalive of 25.
    /// </summary>
    [DataContract]
    public sealed class WireGuardPeer
    {
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public string PublicKey { get; set; }
        [DataMember(Order = 4)] public string PresharedKey { get; set; }
        [DataMember(Order = 5)] public string Endpoint { get; set; }
        [DataMember(Order = 6)] public string AllowedIps { get; set; }
        [DataMember(Order = 7)] public int PersistentKeepalive { get; set; }

        public WireGuardPeer()
        {
            Id = Guid.NewGuid().ToString("N");
            PersistentKeepalive = 25;
        }

        /// <summary>
        /// All members are strings or ints, so MemberwiseClone yields an independent copy with the
        /// same Id; only the preshared key is blanked without secrets.
        /// </summary>
        public WireGuardPeer Clone(bool includeSecret)
        {
            var copy = (WireGuardPeer)MemberwiseClone();
            if (!includeSecret) copy.PresharedKey = string.Empty;
            return copy;
        }

        public override string ToString() { return Name ?? string.Empty; }
    }

    /// <summary>
    /// Settings for knocking with three ICMP payload sizes. Knocking starts disabled, with 1000 ms
    /// step delay and packet timeout.
    /// </summary>
    [DataContract]
    public sealed class PortKnockOptions
    {
        [DataMember(Order = 1)] public bool Enabled { get; set; }
        [DataMember(Order = 2)] public int Icmp1Bytes { get; set; }
        [DataMember(Order = 3)] public int Icmp2Bytes { get; set; }
        [DataMember(Order = 4)] public int Icmp3Bytes { get; set; }
        [DataMember(Order = 5)] public int StepDelayMilliseconds { get; set; }
        [DataMember(Order = 6)] public int PacketTimeoutMilliseconds { get; set; }

        public PortKnockOptions()
        {
            Icmp1Bytes = 340;
            Icmp2Bytes = 594;
            Icmp3Bytes = 193;
            StepDelayMilliseconds = 1000;
            PacketTimeoutMilliseconds = 1000;
        }

        /// <summary>
        /// A shallow copy is complete here because every member is a bool or int.
        /// </summary>
        public PortKnockOptions Clone()
        {
            return (PortKnockOptions)MemberwiseClone();
        }
    }

    /// <summary>
    /// A login for a connection. Password is the secret member that Clone can blank.
    /// </summary>
    [DataContract]
    public sealed class CredentialProfile
    {
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public string Label { get; set; }
        [DataMember(Order = 3)] public string Username { get; set; }
        [DataMember(Order = 4)] public string Domain { get; set; }
        [DataMember(Order = 5)] public string Password { get; set; }
        [DataMember(Order = 6)] public bool IsDefault { get; set; }
        [DataMember(Order = 7)] public bool IsTemporary { get; set; }
        [DataMember(Order = 8, EmitDefaultValue = false)] public string ParentCredentialId { get; set; }

        public CredentialProfile()
        {
            Id = Guid.NewGuid().ToString("N");
        }

        public string QualifiedUsername()
        {
            var u = Username ?? string.Empty;
            if (string.IsNullOrWhiteSpace(Domain) || u.Contains("\\") || u.Contains("@")) return u;
            return Domain.Trim() + "\\" + u.Trim();
        }

        /// <summary>
        /// Keeps the same Id and parent link. Password becomes empty unless includeSecret is true.
        /// </summary>
        public CredentialProfile Clone(bool includeSecret)
        {
            return new CredentialProfile
            {
                Id = Id,
                Label = Label,
                Username = Username,
                Domain = Domain,
                Password = includeSecret ? Password : string.Empty,
                IsDefault = IsDefault,
                IsTemporary = IsTemporary,
                ParentCredentialId = ParentCredentialId
            };
        }
    }

    /// <summary>
    /// Display and redirection settings for an RDP session. The constructor defaults to full screen
    /// at 1280x800, with clipboard and printers redirected and drives and audio off.
    /// </summary>
    [DataContract]
    public sealed class RdpOptions
    {
        [DataMember(Order = 1)] public bool FullScreen { get; set; }
        [DataMember(Order = 2)] public int Width { get; set; }
        [DataMember(Order = 3)] public int Height { get; set; }
        [DataMember(Order = 4)] public bool RedirectClipboard { get; set; }
        [DataMember(Order = 5)] public bool RedirectPrinters { get; set; }
        [DataMember(Order = 6)] public bool RedirectDrives { get; set; }
        [DataMember(Order = 7)] public bool PlayRemoteAudio { get; set; }
        [DataMember(Order = 8)] public List<string> RedirectedDrives { get; set; }
        [DataMember(Order = 9)] public bool RedirectSmartCards { get; set; }
        [DataMember(Order = 10)] public bool RedirectComPorts { get; set; }
        [DataMember(Order = 11)] public bool RedirectMicrophone { get; set; }
        [DataMember(Order = 12)] public bool RedirectDynamicDrives { get; set; }
        [DataMember(Order = 13)] public bool RedirectCameras { get; set; }
        [DataMember(Order = 14)] public bool RedirectPnPDevices { get; set; }
        [DataMember(Order = 15)] public bool RedirectDynamicDevices { get; set; }
        [DataMember(Order = 16)] public bool AdminSession { get; set; }
        [DataMember(Order = 17, EmitDefaultValue = false)] public string LoadBalanceInfo { get; set; }

        /// <summary>
        /// Turns user input into a load-balance value, or null when it is blank.
        /// </summary>
        internal static string NormalizeLoadBalanceInfo(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            // Checked on the raw input, so a trailing newline is rejected even though Trim would
            // remove it.
            if (input.Length > 1024 || input.Any(char.IsControl))
                throw new InvalidOperationException("Коллекция / loadbalanceinfo: не более 1024 символов, без переносов строк и управляющих символов.");
            var normalized = input.Trim();
            // Input already written as an RDP-file line, matched case-insensitively, has its
            // prefix stripped and the rest returned without the tsv prefix.
            if (normalized.StartsWith("loadbalanceinfo:s:", StringComparison.OrdinalIgnoreCase))
                return normalized.Substring("loadbalanceinfo:s:".Length).Trim();
            normalized = normalized.StartsWith("tsv://", StringComparison.OrdinalIgnoreCase) ? normalized : "tsv://MS Terminal Services Plugin.1." + normalized;
            // Checked again because the added prefix can push a value that passed the first check
            // over 1024 characters.
            if (normalized.Length > 1024) throw new InvalidOperationException("Значение loadbalanceinfo слишком длинное (не более 1024 символов).");
            return normalized;
        }

        public RdpOptions()
        {
            FullScreen = true;
            Width = 1280;
            Height = 800;
            RedirectClipboard = true;
            RedirectPrinters = true;
            RedirectDrives = false;
            PlayRemoteAudio = false;
            RedirectedDrives = new List<string>();
        }

        /// <summary>
        /// MemberwiseClone copies every flag and size, and the drive list is rebuilt so edits to
        /// the copy do not change the source. A null list becomes empty.
        /// </summary>
        public RdpOptions Clone()
        {
            var copy = (RdpOptions)MemberwiseClone();
            copy.RedirectedDrives = RedirectedDrives == null ? new List<string>() : new List<string>(RedirectedDrives);
            return copy;
        }
    }

    /// <summary>
    /// Envelope for moving connections and profiles between vaults. IncludesCredentials records
    /// whether secrets were kept, and CreatedUtc is stamped with the current UTC time at
    /// construction.
    /// </summary>
    [DataContract]
    internal sealed class TransferDocument
    {
        [DataMember(Order = 1)] public int SchemaVersion { get; set; }
        [DataMember(Order = 2)] public bool IncludesCredentials { get; set; }
        [DataMember(Order = 3)] public DateTime CreatedUtc { get; set; }
        [DataMember(Order = 4)] public List<ConnectionEntry> Connections { get; set; }
        [DataMember(Order = 5)] public List<WireGuardProfile> WireGuardProfiles { get; set; }

        public TransferDocument()
        {
            SchemaVersion = 1;
            CreatedUtc = DateTime.UtcNow;
            Connections = new List<ConnectionEntry>();
            WireGuardProfiles = new List<WireGuardProfile>();
        }
    }
}

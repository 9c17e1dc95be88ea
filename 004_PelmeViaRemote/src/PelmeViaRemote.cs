/*
 * Data contracts for the stored vault: a document holding settings, connections and a second
 * profile list, with defaults set by the constructors.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PelmeVia.Remote
{
    [DataContract]
    public sealed class VaultDocument
    {
        [DataMember(Order=1)] public int SchemaVersion { get; set; }
        [DataMember(Order=2)] public AppSettings Settings { get; set; }
        [DataMember(Order=3)] public List<ConnectionEntry> Connections { get; set; }
        [DataMember(Order=4)] public List<WireGuardProfile> WireGuardProfiles { get; set; }
        /// <summary>
        /// These defaults hold only for objects built in code. DataContractSerializer does not run
        /// constructors when it deserializes, so members missing from stored data stay null or
        /// zero.
        /// </summary>
        public VaultDocument()
        {
            SchemaVersion=1;
            Settings=new AppSettings();
            Connections=new List<ConnectionEntry>();
            WireGuardProfiles=new List<WireGuardProfile>();
        }
    }

    [DataContract]
    public sealed class AppSettings
    {
        [DataMember(Order=1)] public int AutoLockMinutes { get; set; }
        [DataMember(Order=2)] public int CredentialLifetimeSeconds { get; set; }
        [DataMember(Order=3)] public List<string> ConnectionColumnOrder { get; set; }
        public AppSettings()
        {
            AutoLockMinutes=10;
            CredentialLifetimeSeconds=20;
            // Default column order for the connection list, as lowercase keys.
            ConnectionColumnOrder=new List<string> {"name","server","port","group","profile","wireguard"};
        }
    }
}

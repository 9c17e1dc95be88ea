/*
 * Serializable vault model: a document with settings, connections and a second profile list, each
 * defaulted by its constructor.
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
        /// DataContractSerializer skips constructors during deserialization, so these defaults
        /// apply only to new objects; members absent from stored data come back null or zero.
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
            // Default order of the connection list columns, given as lowercase keys.
            ConnectionColumnOrder=new List<string> {"name","server","port","group","profile","wireguard"};
        }
    }
}

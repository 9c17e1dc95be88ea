/*
 * Holds fixed application constants: version, product and vault file names, the mutex name, and a
 * user-edition flag.
 */
namespace PelmeVia.Remote
{
    internal static class AppInfo
    {
        public const string Version = "1.4.8.19";
        public const bool IsUserEdition = false;
        public const string ProductName = "PelmeVia Remote";
        public const string VaultFileName = "PelmeViaRemote.vault";
        public const string MutexName = @"Local\PelmeVia.Remote.Application.v1";
    }
}

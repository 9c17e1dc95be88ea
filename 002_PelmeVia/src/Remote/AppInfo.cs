/*
 * Fixed identity values for the user edition of the remote app: version, product name, vault file
 * name and a session-local mutex name.
 */
using System;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal static class AppInfo
    {
        public const string Version = "1.4.8.19";
        public const bool IsUserEdition = true;
        public const string ProductName = "PelmeVia Remote User";
        public const string VaultFileName = "PelmeViaRemote.User.vault";
        public const string MutexName = "Local\\PelmeVia.Remote.User.Application.v1";
    }


}

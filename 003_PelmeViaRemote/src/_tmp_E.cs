// TEMPORARY placeholders so that every project compiles while the real classes are written; deleted when they land.
using System; using System.Collections.Generic;
namespace PelmeVia.Remote {
static class UserInstallerBundleService{ public static void Export(IList<ConnectionEntry> c, IList<WireGuardProfile> w, bool inc, string pw, string path){ throw new NotImplementedException(); } }
}

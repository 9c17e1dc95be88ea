// TEMPORARY placeholders so that every project compiles while the real classes are written; deleted when they land.
using System; using System.Diagnostics;
namespace PelmeVia.Remote {
static class RdpLauncher{ public static Process Launch(ConnectionEntry c, CredentialProfile p, int lifetime, bool warn){ throw new NotImplementedException(); } }
static class CredentialService{ public static void CleanupAfterDelay(string a,string b,int s){} public static void RecoverAbandonedBackups(){} }
}

// TEMPORARY placeholders so that every project compiles while the real classes are written; deleted when they land.
using System; using System.Windows.Forms;
namespace PelmeVia.Remote {
class RdpSecuritySettingsDialog : Form { public RdpSecuritySettingsDialog(bool w){} public bool WarnOnCertificateErrors{get;set;} }
static class WireGuardDpapi{ public static byte[] ProtectForMachine(byte[] c,string t){ throw new NotImplementedException(); } }
}
namespace PelmeVia.Licensing { static class LanguageManager{ public static void Initialize(){} public static string T(string s){return s;} public static string Translate(string s){return s;} } static class WindowPlacementStore{ public static void Attach(Form f,string k){} } }

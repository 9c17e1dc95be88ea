// TEMPORARY placeholders so that every project compiles while the real classes are written; each entry is removed when its class lands.
using System; using System.Diagnostics; using System.Drawing; using System.Windows.Forms;
namespace PelmeVia.Remote {
class DesktopConnectionIcon : Control { public static readonly Color TransparentColor = Color.Magenta; public void SetConnectionImages(Image a, Image b){} }
static class UserStartupMode{ public static bool AllowAutomaticConnection(bool windowsStartup,bool autoConnectSingle,int count){ return false; } }
static class RdpLauncher{ public static Process Launch(ConnectionEntry c, CredentialProfile p, int lifetime, bool warn){ throw new NotImplementedException(); } }
static class CredentialService{ public static void CleanupAfterDelay(string a,string b,int s){} public static void RecoverAbandonedBackups(){} }
class RdpSecuritySettingsDialog : Form { public RdpSecuritySettingsDialog(bool w){} public bool WarnOnCertificateErrors{get;set;} }
static class UpdateInstallBridge{ public static bool StartWizard(string p,string h,string e){ return false; } }
static class WireGuardDpapi{ public static byte[] ProtectForMachine(byte[] c,string t){ throw new NotImplementedException(); } }
}
namespace PelmeVia.Licensing { static class LanguageManager{ public static void Initialize(){} public static string T(string s){return s;} public static string Translate(string s){return s;} } static class WindowPlacementStore{ public static void Attach(Form f,string k){} } }

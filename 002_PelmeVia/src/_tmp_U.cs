// TEMPORARY placeholders so that every project compiles while the real classes are written; deleted when they land.
using System.Drawing; using System.Windows.Forms;
namespace PelmeVia.Remote {
class DesktopConnectionIcon : Control { public static readonly Color TransparentColor = Color.Magenta; public void SetConnectionImages(Image a, Image b){} }
static class UserStartupMode{ public static bool AllowAutomaticConnection(bool windowsStartup,bool autoConnectSingle,int count){ return false; } }
}

// TEMPORARY placeholders so that the project compiles while the real classes are written; each entry is removed when its class lands.
using System; using System.Collections.Generic; using System.Windows.Forms;
namespace PelmeVia.Remote {
class WireGuardProfilesDialog : Form { public WireGuardProfilesDialog(VaultDocument d, Func<bool> save, Func<IWin32Window,bool> auth){} }
}

// TEMPORARY placeholders so that every project compiles while the real classes are written; deleted when they land.
namespace PelmeVia.Remote {
static class UpdateInstallBridge{ public static bool StartWizard(string p,string h,string e){ return false; } }
}

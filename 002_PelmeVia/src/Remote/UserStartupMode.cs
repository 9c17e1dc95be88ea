namespace PelmeVia.Remote {
  /// <summary>
  /// When the User edition may connect by itself: never when Windows started it at sign-in, and
  /// otherwise only the single connection, when the user turned auto-connect on.
  /// </summary>
  internal static class UserStartupMode {
    public static bool AllowAutomaticConnection(bool windowsStartup, bool autoConnectSingle, int count) {
      return !windowsStartup && autoConnectSingle && count == 1;
    }
  }
}

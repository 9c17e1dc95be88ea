/*
 * Entry point of the update setup wizard. It reads command-line options as --name value pairs.
 * When no --package is given, it falls back to a package embedded in its own assembly. It then
 * checks the edition and hands everything to SetupForm. Any failure during this startup sets exit
 * code 1, is logged through UpdateEngine and is shown in a message box that includes the log path.
 */
namespace PelmeVia.Remote.UpdateSetup {
    internal static class Program {
        [System.STAThread]
        static void Main(string[] args) {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            try {
                // Keys compare case-insensitively, so --Package and --package count as the same
                // option and the second one is rejected as a duplicate.
                var options = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                // Arguments are read in pairs. An odd count, a name without leading dashes or a
                // repeated name throws; for example, [--edition, user, --target] fails at i = 2
                // because it has no value.
                for (var i = 0; i < args.Length; i += 2) {
                    if (i + 1 >= args.Length || !args[i].StartsWith("--") || options.ContainsKey(args[i]))
                        throw new System.ArgumentException("Некорректные параметры установщика.");
                    options.Add(args[i], args[i + 1]);
                }
                string packagePath, expectedSha256, edition, targetInstallDir, elevatedHelper, autoUpdate;
                options.TryGetValue("--package", out packagePath);
                options.TryGetValue("--sha256", out expectedSha256);
                options.TryGetValue("--edition", out edition);
                options.TryGetValue("--target", out targetInstallDir);
                if (packagePath == null) {
                    using (var embedded = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup.Payload.zip")) {
                        if (embedded == null) throw new System.InvalidOperationException("Этот мастер запускается из PelmeVia Remote после скачивания обновления. Для самостоятельной установки скачай полный Setup.");
                        // Each run extracts into a new GUID-named folder under local app data, so
                        // repeated runs never write to the same package.zip.
                        var tempDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "Updates", "RemoteSetup", System.Guid.NewGuid().ToString("N"));
                        System.IO.Directory.CreateDirectory(tempDir);
                        packagePath = System.IO.Path.Combine(tempDir, "package.zip");
                        using (var output = System.IO.File.Create(packagePath)) embedded.CopyTo(output);
                    }
                    // On the embedded path, edition is forced to user. The expected hash is
                    // computed from the extracted file itself as uppercase hex, with
                    // BitConverter's dashes removed.
                    edition = "user";
                    using (var hashAlgorithm = System.Security.Cryptography.SHA256.Create())
                    using (var input = System.IO.File.OpenRead(packagePath))
                        expectedSha256 = System.BitConverter.ToString(hashAlgorithm.ComputeHash(input)).Replace("-", "");
                }
                // This check runs after the fallback, so an explicit --edition must be exactly
                // admin or user. When --package is given without --edition, the check fails here.
                if (edition != "admin" && edition != "user")
                    throw new System.ArgumentException("Неверная редакция программы.");
                options.TryGetValue("--elevated-helper", out elevatedHelper);
                options.TryGetValue("--auto-update", out autoUpdate);
                // Each flag is on only for the exact lowercase value true; any other value, or no
                // value, means false.
                System.Windows.Forms.Application.Run(new SetupForm(packagePath, expectedSha256, edition, targetInstallDir, elevatedHelper == "true", autoUpdate == "true"));
            } catch (System.Exception ex) {
                System.Environment.ExitCode = 1;
                UpdateEngine.Log("initialize", ex);
                System.Windows.Forms.MessageBox.Show(
                    ex.Message + "\r\nЖурнал: " + UpdateEngine.DiagnosticsLogPath,
                    "PelmeVia Remote Setup", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Hand
                );
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PelmeVia.Remote
{
    /// <summary>
    /// Writes a per-user installer: the user installer exe shipped beside this program, then the
    /// encrypted profile package (as ProfilePackageService writes it), then a ZIP of the User
    /// edition's files from the UserEdition folder, then a 24-byte trailer: the package length and
    /// the ZIP length (Int64 each) and the marker "LSRUSB01". The installer reads the trailer from
    /// the end of its own file.
    /// </summary>
    internal static class UserInstallerBundleService
    {
        private const string Marker = "LSRUSB01";
        private const string SetupFileName = "PelmeVia.Remote.UserSetup.exe";
        private const string UserEditionFolder = "UserEdition";

        public static void Export(
            IEnumerable<ConnectionEntry> connections,
            IEnumerable<WireGuardProfile> wireGuardProfiles,
            bool includeCredentials,
            string password,
            string path)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string setup = Path.Combine(baseDirectory, SetupFileName);
            string userEdition = Path.Combine(baseDirectory, UserEditionFolder);
            if (!File.Exists(setup) || !File.Exists(Path.Combine(userEdition, "PelmeVia.Remote.User.exe")))
                throw new FileNotFoundException("Рядом с программой не найдены установщик и файлы PelmeVia Remote User. Переустанови PelmeVia Remote.", setup);

            // The package is written by ProfilePackageService into a temporary file and read back,
            // so the installer carries exactly what a .lsremote export would.
            string packagePath = Path.Combine(Path.GetTempPath(), "PelmeVia-installer-" + Guid.NewGuid().ToString("N") + ".lsremote");
            byte[] package = null;
            try
            {
                ProfilePackageService.Export(connections, wireGuardProfiles, includeCredentials, password, packagePath);
                package = File.ReadAllBytes(packagePath);
            }
            finally
            {
                if (File.Exists(packagePath)) File.Delete(packagePath);
            }

            string destination = Path.GetFullPath(path);
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] files = ZipFolder(userEdition);
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (BinaryWriter writer = new BinaryWriter(output))
                {
                    writer.Write(File.ReadAllBytes(setup));
                    writer.Write(package);
                    writer.Write(files);
                    writer.Write((long)package.Length);
                    writer.Write((long)files.Length);
                    writer.Write(Encoding.ASCII.GetBytes(Marker));
                    writer.Flush();
                    output.Flush(true);
                }
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally
            {
                CryptoContainer.Clear(package);
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Every file under the folder, stored with its relative path and '/' separators.
        /// </summary>
        private static byte[] ZipFolder(string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (MemoryStream buffer = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    {
                        string name = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                        using (Stream entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open())
                        using (FileStream input = File.OpenRead(file))
                            input.CopyTo(entry);
                    }
                }
                return buffer.ToArray();
            }
        }
    }
}

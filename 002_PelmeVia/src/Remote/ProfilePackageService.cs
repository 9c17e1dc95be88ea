/*
 * Imports encrypted connection packages and merges them into the vault. Import reads the file,
 * either raw or from a ZIP holding one .lsremote entry, and decrypts it through CryptoContainer
 * with the Magic and Context constants. It then deserialises the JSON into a TransferDocument and
 * runs the same ModelValidator checks used for the vault. Merge folds that result into a
 * VaultDocument, matching connections through MatchesIssuedProfile and building replacements with
 * PreserveLocalPreferences. PublicInformation joins a connection's organisation, note and support
 * contact into lines of text.
 */
namespace PelmeVia.Remote
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.Serialization.Json;
    using System.Collections.Generic;
    using System.Linq;

    internal static class ProfilePackageService
    {
        private const string Magic = "LSRMPK01";
        private const string Context = "PelmeVia.Remote.Transfer.v1";

        public static bool MatchesIssuedProfile(ConnectionEntry existing, ConnectionEntry incoming)
        {
            // Issued ids win when both sides have one: differing issued ids give false even if the
            // Ids are equal. If either side lacks an issued id, the Ids are compared instead, and
            // a blank existing Id never matches.
            if (existing == null || incoming == null) return false;
            if (!string.IsNullOrWhiteSpace(existing.IssuedProfileId) && !string.IsNullOrWhiteSpace(incoming.IssuedProfileId))
                return string.Equals(existing.IssuedProfileId, incoming.IssuedProfileId, StringComparison.OrdinalIgnoreCase);
            return !string.IsNullOrWhiteSpace(existing.Id) &&
                string.Equals(existing.Id, incoming.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Merges a package into the vault, for the User edition's import and the user installer.
        /// Tunnels with an equal id are replaced, and new ones get a " (2)", " (3)" … suffix until
        /// the name is unique. Connections are added, or replaced while keeping local preferences.
        /// </summary>
        public static void Merge(VaultDocument document, TransferDocument transfer)
        {
            foreach (WireGuardProfile incomingProfile in transfer.WireGuardProfiles)
            {
                // Cloned so the vault does not share objects with the transfer document.
                WireGuardProfile profile = incomingProfile.Clone(true);
                int index = document.WireGuardProfiles.FindIndex(item => string.Equals(item.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
                // A tunnel with an equal id is replaced at the same position and keeps the
                // incoming name without the uniqueness suffix.
                if (index >= 0)
                {
                    document.WireGuardProfiles[index] = profile;
                    continue;
                }
                string baseName = profile.Name;
                int copy = 2;
                // If "Office" and "Office (2)" both exist, the loop tries "Office (2)", finds it
                // taken, and settles on "Office (3)".
                while (document.WireGuardProfiles.Any(item => string.Equals(item.Name, profile.Name, StringComparison.CurrentCultureIgnoreCase)))
                    profile.Name = baseName + " (" + copy++ + ")";
                document.WireGuardProfiles.Add(profile);
            }
            foreach (ConnectionEntry incoming in transfer.Connections)
            {
                // Only the first matching connection is replaced.
                int index = document.Connections.FindIndex(c => MatchesIssuedProfile(c, incoming));
                if (index < 0) document.Connections.Add(incoming.Clone(true));
                else document.Connections[index] = PreserveLocalPreferences(document.Connections[index], incoming);
            }
        }

        /// <summary>Создаёт обновлённую копию импортированного профиля с сохранением локального
        /// состояния пользователя и без участия графического интерфейса.</summary>
        public static ConnectionEntry PreserveLocalPreferences(ConnectionEntry existing, ConnectionEntry incoming)
        {
            if (existing == null || incoming == null)
                throw new ArgumentNullException(existing == null ? "existing" : "incoming");
            // Refuses pairs that MatchesIssuedProfile would not merge.
            if (!MatchesIssuedProfile(existing, incoming))
                throw new InvalidOperationException("Профили имеют разные идентификаторы выдачи.");

            // The replacement takes everything from a clone of the incoming entry, except that Id,
            // Name and IsFavorite come from the existing entry, while Description,
            // ParentConnectionId and ChildrenExpanded are cleared.
            ConnectionEntry replacement = incoming.Clone(true);
            replacement.Id = existing.Id;
            replacement.Name = existing.Name;
            replacement.IsFavorite = existing.IsFavorite;
            replacement.Description = null;

            replacement.ParentConnectionId = null;
            replacement.ChildrenExpanded = false;
            return replacement;
        }

        public static string PublicInformation(ConnectionEntry connection)
        {
            if (connection == null) return string.Empty;
            // Blank parts are left out, so a connection with only a support contact gives the
            // single line "Поддержка: …". UserDescription is used without trimming.
            return string.Join(Environment.NewLine, new[]
            {
                string.IsNullOrWhiteSpace(connection.Organisation) ? null : "Организация: " + connection.Organisation.Trim(),
                connection.UserDescription,
                string.IsNullOrWhiteSpace(connection.SupportContact) ? null : "Поддержка: " + connection.SupportContact.Trim()
            }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray());
        }

        public static TransferDocument Import(string path, string password)
        {
            FileInfo info = new FileInfo(path);
            // The size bounds of 80 bytes to 64 MiB are checked on the file itself, which for a
            // ZIP means the archive, before anything is read.
            if (!info.Exists || info.Length < 80 || info.Length > 64 * 1024 * 1024)
                throw new InvalidDataException("Пакет имеет неверный размер.");

            byte[] encrypted = null;
            byte[] json = null;
            try
            {
                encrypted = ReadEncryptedPackage(path);
                // A wrong password or damaged data surfaces from here. Any exception except
                // UnauthorizedAccessException and InvalidDataException is wrapped as "Содержимое
                // пакета повреждено".
                json = CryptoContainer.Decrypt(encrypted, password, Magic, Context);
                TransferDocument document;
                using (MemoryStream stream = new MemoryStream(json, false))
                {
                    document = (TransferDocument)new DataContractJsonSerializer(typeof(TransferDocument)).ReadObject(stream);
                }
                // Unlike the vault, a package must hold between 1 and 5000 connections.
                if (document == null || document.SchemaVersion != 1 || document.Connections == null ||
                    document.Connections.Count == 0 || document.Connections.Count > 5000)
                    throw new InvalidDataException("Пакет не содержит корректных подключений.");
                if (document.WireGuardProfiles == null) document.WireGuardProfiles = new List<WireGuardProfile>();
                if (document.WireGuardProfiles.Count > 100)
                    throw new InvalidDataException("В пакете слишком много профилей WireGuard.");
                // Profiles are validated before their ids are collected, because validation may
                // replace malformed ids.
                foreach (WireGuardProfile profile in document.WireGuardProfiles)
                    ModelValidator.ValidateWireGuardProfile(profile, true);
                HashSet<string> profileIds =
                    new HashSet<string>(document.WireGuardProfiles.Select(profile => profile.Id), StringComparer.OrdinalIgnoreCase);
                foreach (ConnectionEntry connection in document.Connections)
                    ModelValidator.ValidateConnection(connection);
                foreach (ConnectionEntry connection in document.Connections)
                {
                    // Connections pointing at a tunnel absent from the package lose that
                    // reference, mirroring ValidateVault.
                    if (!string.IsNullOrWhiteSpace(connection.WireGuardProfileId) &&
                        !profileIds.Contains(connection.WireGuardProfileId))
                        connection.WireGuardProfileId = null;
                }
                return document;
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (InvalidDataException) { throw; }
            catch (Exception error)
            {
                throw new InvalidDataException("Содержимое пакета повреждено.", error);
            }
            finally
            {
                // Runs on success and on every failure, so the encrypted and decrypted buffers are
                // always passed to CryptoContainer.Clear.
                CryptoContainer.Clear(encrypted);
                CryptoContainer.Clear(json);
            }
        }

        /// <summary>
        /// The file extension alone chooses the path: anything not ending in ".zip" is read whole
        /// as the encrypted package.
        /// </summary>
        private static byte[] ReadEncryptedPackage(string path)
        {
            if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllBytes(path);

            using (FileStream file = File.OpenRead(path))
            using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count != 1)
                    throw new InvalidDataException("ZIP должен содержать один файл профиля .lsremote.");
                ZipArchiveEntry entry = archive.Entries[0];
                // The single entry must end in ".lsremote", contain no '/', '\' or ':' in its
                // name, and declare an uncompressed length within the same 80-byte to 64 MiB
                // bounds.
                if (!string.Equals(Path.GetExtension(entry.FullName), ".lsremote", StringComparison.OrdinalIgnoreCase) ||
                    entry.FullName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
                    entry.Length < 80 || entry.Length > 64 * 1024 * 1024)
                    throw new InvalidDataException("ZIP содержит некорректный файл профиля .lsremote.");
                byte[] data = new byte[(int)entry.Length];
                try
                {
                    using (Stream stream = entry.Open())
                    {
                        int total = 0;
                        // Reads until the declared length is filled, and a stream that ends early
                        // throws. A further byte after that also throws, so the content must match
                        // the declared length exactly.
                        while (total < data.Length)
                        {
                            int read = stream.Read(data, total, data.Length - total);
                            if (read == 0) throw new InvalidDataException("Файл профиля в ZIP повреждён.");
                            total += read;
                        }
                        if (stream.ReadByte() != -1)
                            throw new InvalidDataException("Размер профиля в ZIP некорректен.");
                    }
                    return data;
                }
                catch
                {
                    // The partly or fully read buffer is zeroed before any exception propagates.
                    CryptoContainer.Clear(data);
                    throw;
                }
            }
        }
    }
}

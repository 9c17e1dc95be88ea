/*
 * Builds, writes and reads password-encrypted packages of connection profiles for passing to
 * another user. Export clones each chosen connection, strips local-only fields and stamps an
 * issued identity. It can also carry credentials and the WireGuard profiles those connections
 * reference, then serializes the set to JSON, encrypts it with CryptoContainer and writes it as a
 * raw file or a one-entry ZIP. Import reverses that path and checks counts and every entry.
 * MatchesIssuedProfile and PreserveLocalPreferences let an imported profile replace a local one.
 * Plaintext and ciphertext buffers are wiped in finally blocks on both paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace PelmeVia.Remote
{
    internal static class ProfilePackageService
    {
        /// <summary>
        /// Both constants are passed unchanged to CryptoContainer.Encrypt and Decrypt, so export
        /// and import must use the same values for a package to open.
        /// </summary>
        private const string Magic = "LSRMPK01";
        private const string Context = "PelmeVia.Remote.Transfer.v1";
        /// <summary>
        /// When both sides carry an IssuedProfileId, only those are compared, case-insensitively,
        /// and Id is ignored. Otherwise Id is compared, and a blank existing Id never matches.
        /// Example: issued "ab12" vs "AB12" matches even with different Ids; if only one side has
        /// an issued id, the Ids decide.
        /// </summary>
        public static bool MatchesIssuedProfile(ConnectionEntry existing, ConnectionEntry incoming)
        {
            if (existing == null || incoming == null) return false;
            if (!string.IsNullOrWhiteSpace(existing.IssuedProfileId) && !string.IsNullOrWhiteSpace(incoming.IssuedProfileId))
                return string.Equals(existing.IssuedProfileId, incoming.IssuedProfileId, StringComparison.OrdinalIgnoreCase);
            return !string.IsNullOrWhiteSpace(existing.Id) && string.Equals(existing.Id, incoming.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the incoming profile's content but keeps the local id, name, favourite flag,
        /// description and tree placement, so an update lands on the same local entry under the
        /// user's chosen name.
        /// </summary>
        public static ConnectionEntry PreserveLocalPreferences(ConnectionEntry existing, ConnectionEntry incoming)
        {
            // The reported parameter name is whichever argument is null, checking existing first.
            if (existing == null || incoming == null) throw new ArgumentNullException(existing == null ? "existing" : "incoming");
            if (!MatchesIssuedProfile(existing, incoming))
                throw new InvalidOperationException("Профили имеют разные идентификаторы выдачи.");

            ConnectionEntry updated = incoming.Clone(true);
            updated.Id = existing.Id;
            updated.Name = existing.Name;
            updated.IsFavorite = existing.IsFavorite;
            updated.Description = existing.Description;
            updated.ParentConnectionId = existing.ParentConnectionId;
            updated.ChildrenExpanded = existing.ChildrenExpanded;
            return updated;
        }

        /// <summary>
        /// Joins up to three lines: organisation with a label, the user description as is, and the
        /// support contact with a label. Blank parts are dropped before joining, so a profile with
        /// only a description yields that text with no separators, and a null connection yields an
        /// empty string.
        /// </summary>
        public static string PublicInformation(ConnectionEntry connection)
        {
            if (connection == null) return string.Empty;
            return string.Join(
                Environment.NewLine,
                new[]
                {
                    string.IsNullOrWhiteSpace(connection.Organisation) ? null : "Организация: " + connection.Organisation.Trim(),
                    connection.UserDescription,
                    string.IsNullOrWhiteSpace(connection.SupportContact) ? null : "Поддержка: " + connection.SupportContact.Trim()
                }.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray());
        }
        /// <summary>
        /// Hashes a colon-joined string of a version prefix, the source Id and the credential Ids.
        /// The Ids are sorted ordinally and null credentials skipped, so the same source and
        /// credential set always gives the same value, whatever the list order. The SHA-256 hex is
        /// cut to its first 32 characters and lowercased. Example: credential Ids "b","a" hash the
        /// text ending ":a:b".
        /// </summary>
        private static string IssuedIdentity(
            ConnectionEntry source,
            IEnumerable<CredentialProfile> credentials)
        {
            string identity = "PelmeVia.Remote.Issued.v1:"
                + source.Id
                + ":"
                + string.Join(
                    ":",
                    credentials
                        .Where(item => item != null)
                        .Select(item => item.Id)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToArray());
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(
                    sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(identity)))
                    .Replace("-", "")
                    .Substring(0, 32)
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Makes a standalone entry for a recipient. Its issued identity also becomes its local Id,
        /// local-only fields are cleared, and credentials are recloned under fresh Ids with exactly
        /// one default.
        /// </summary>
        public static ConnectionEntry CreateRecipientCopy(
            ConnectionEntry source,
            string name,
            IEnumerable<CredentialProfile> credentials)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Введите название профиля для получателя.");

            ConnectionEntry copy = source.CloneAsNew(false);
            List<CredentialProfile> sourceCredentials =
                (credentials ?? new CredentialProfile[0]).ToList();
            // The identity is taken from the source credentials' own Ids before the copies get new
            // GUIDs below, so repeated copies of one source with the same credentials get the same
            // issued id.
            copy.IssuedProfileId = IssuedIdentity(source, sourceCredentials);
            copy.Id = copy.IssuedProfileId;
            copy.Description = null;
            copy.ParentConnectionId = null;
            copy.ChildrenExpanded = false;
            copy.IsFavorite = false;
            copy.Name = name.Trim();
            copy.Credentials.Clear();
            foreach (CredentialProfile sourceCredential in sourceCredentials)
            {
                // Null entries are skipped when hashing the identity but rejected here, so a list
                // with a null fails after the identity is computed.
                if (sourceCredential == null)
                    throw new InvalidOperationException("Не задан профиль пользователя.");
                CredentialProfile credential = sourceCredential.Clone(true);
                // New Ids keep the recipient's credentials from sharing Ids with the source's.
                credential.Id = Guid.NewGuid().ToString("N");
                credential.IsTemporary = false;
                copy.Credentials.Add(credential);
            }

            // Keeps exactly one default: the first flagged one, else the first credential.
            // Example: flags false,true,true leave only the second as default. With no credentials
            // the loop does nothing.
            CredentialProfile defaultCredential =
                copy.Credentials.FirstOrDefault(item => item.IsDefault)
                ?? copy.Credentials.FirstOrDefault();
            foreach (CredentialProfile credential in copy.Credentials)
            {
                credential.IsDefault = ReferenceEquals(credential, defaultCredential);
            }

            // Validation runs after every field is rewritten, so it checks the final copy.
            ModelValidator.ValidateConnection(copy);
            return copy;
        }

        /// <summary>
        /// Passes no WireGuard profiles, so with credentials included any WireGuard reference is
        /// cleared by the dangling-reference pass.
        /// </summary>
        public static void Export(
            IEnumerable<ConnectionEntry> connections,
            bool includeCredentials,
            string password,
            string path)
        {
            Export(connections, null, includeCredentials, password, path);
        }

        public static void Export(
            IEnumerable<ConnectionEntry> connections,
            IEnumerable<WireGuardProfile> wireGuardProfiles,
            bool includeCredentials,
            string password,
            string path)
        {
            TransferDocument transfer = new TransferDocument { IncludesCredentials = includeCredentials };
            foreach (ConnectionEntry source in connections)
            {
                ConnectionEntry copy = source.Clone(includeCredentials);
                copy.Description = null;
                copy.ParentConnectionId = null;
                copy.ChildrenExpanded = false;
                copy.IsFavorite = false;
                // Credentials are cleared before the identity is derived, so without credentials
                // the issued id depends only on the source Id.
                if (!includeCredentials)
                {
                    copy.Credentials.Clear();
                }
                // An issued id already on the entry is kept, so re-exporting a received profile
                // still matches the recipient's existing copy.
                if (string.IsNullOrWhiteSpace(copy.IssuedProfileId))
                {
                    copy.IssuedProfileId = IssuedIdentity(
                        source,
                        copy.Credentials);
                }
                // Without credentials no WireGuard profiles are packaged, so the link is dropped
                // to avoid a dangling reference.
                if (!includeCredentials)
                {
                    copy.WireGuardProfileId = null;
                }
                ModelValidator.ValidateConnection(copy);
                transfer.Connections.Add(copy);
            }
            // The limits are checked after the loop, so a validation error on an entry is reported
            // first. The 5000 ceiling is the same one Import enforces.
            if (transfer.Connections.Count == 0) throw new InvalidOperationException("Не выбрано ни одного подключения.");
            if (transfer.Connections.Count > 5000) throw new InvalidOperationException("Выбрано слишком много подключений.");

            if (includeCredentials)
            {
                // Only profiles referenced by an exported connection are packaged, matched
                // case-insensitively.
                HashSet<string> referencedProfileIds = new HashSet<string>(
                    transfer.Connections
                        .Select(connection => connection.WireGuardProfileId)
                        .Where(id => !string.IsNullOrWhiteSpace(id)),
                    StringComparer.OrdinalIgnoreCase);
                foreach (WireGuardProfile profile in wireGuardProfiles ?? new WireGuardProfile[0])
                {
                    if (!referencedProfileIds.Contains(profile.Id)) continue;
                    WireGuardProfile copy = profile.Clone(true);
                    ModelValidator.ValidateWireGuardProfile(copy, true);
                    transfer.WireGuardProfiles.Add(copy);
                }
                // A reference whose profile was not supplied is cleared, so every remaining
                // WireGuardProfileId points at a packaged profile.
                foreach (ConnectionEntry connection in transfer.Connections)
                {
                    if (!string.IsNullOrWhiteSpace(connection.WireGuardProfileId)
                        && !transfer.WireGuardProfiles.Any(profile =>
                            string.Equals(profile.Id, connection.WireGuardProfileId, StringComparison.OrdinalIgnoreCase)))
                    {
                        connection.WireGuardProfileId = null;
                    }
                }
            }

            byte[] plaintext = Serialize(transfer);
            byte[] encrypted = null;
            // The JSON plaintext and the ciphertext are wiped even when encryption or saving
            // throws.
            try
            {
                encrypted = CryptoContainer.Encrypt(plaintext, password, Magic, Context);
                SaveEncryptedPackage(path, encrypted);
            }
            finally
            {
                CryptoContainer.Clear(plaintext);
                CryptoContainer.Clear(encrypted);
            }
        }

        public static TransferDocument Import(string path, string password)
        {
            FileInfo info = new FileInfo(path);
            // Rejects files under 80 bytes or over 64 MiB before reading anything. For a ZIP the
            // same bounds apply again to the inner entry.
            if (!info.Exists || info.Length < 80 || info.Length > 64 * 1024 * 1024) throw new InvalidDataException("Пакет имеет неверный размер.");
            byte[] encrypted = null;
            byte[] plaintext = null;
            // UnauthorizedAccessException and InvalidDataException propagate unchanged. Any other
            // failure, such as from decryption or JSON parsing, is wrapped as
            // InvalidDataException, so callers handle one error type for a bad package.
            try
            {
                encrypted = ReadEncryptedPackage(path);
                plaintext = CryptoContainer.Decrypt(encrypted, password, Magic, Context);
                using (MemoryStream stream = new MemoryStream(plaintext, false))
                {
                    TransferDocument transfer = (TransferDocument)new DataContractJsonSerializer(typeof(TransferDocument)).ReadObject(stream);
                    // Only schema version 1 with 1 to 5000 connections is accepted.
                    if (transfer == null || transfer.SchemaVersion != 1 || transfer.Connections == null || transfer.Connections.Count == 0 || transfer.Connections.Count > 5000)
                        throw new InvalidDataException("Пакет не содержит корректных подключений.");
                    // A missing list is treated as empty so the checks below can iterate it.
                    if (transfer.WireGuardProfiles == null) transfer.WireGuardProfiles = new List<WireGuardProfile>();
                    if (transfer.WireGuardProfiles.Count > 100)
                        throw new InvalidDataException("В пакете слишком много профилей WireGuard.");
                    foreach (WireGuardProfile profile in transfer.WireGuardProfiles)
                        ModelValidator.ValidateWireGuardProfile(profile, true);
                    HashSet<string> profileIds = new HashSet<string>(
                        transfer.WireGuardProfiles.Select(profile => profile.Id),
                        StringComparer.OrdinalIgnoreCase);
                    // Every connection is validated before any reference is changed, so one
                    // invalid entry rejects the whole package.
                    foreach (ConnectionEntry connection in transfer.Connections)
                    {
                        ModelValidator.ValidateConnection(connection);
                    }
                    // References to profiles absent from the package are cleared instead of
                    // failing the import.
                    foreach (ConnectionEntry connection in transfer.Connections)
                    {
                        if (!string.IsNullOrWhiteSpace(connection.WireGuardProfileId)
                            && !profileIds.Contains(connection.WireGuardProfileId))
                        {
                            connection.WireGuardProfileId = null;
                        }
                    }
                    return transfer;
                }
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (InvalidDataException) { throw; }
            catch (Exception exc) { throw new InvalidDataException("Содержимое пакета повреждено.", exc); }
            finally { CryptoContainer.Clear(encrypted); CryptoContainer.Clear(plaintext); }
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the destination, then swaps it in, so the
        /// destination holds either the old file or a complete new one. The finally block deletes
        /// the temp file if it still exists after a failure.
        /// </summary>
        private static void SaveEncryptedPackage(string path, byte[] encrypted)
        {
            string destination = Path.GetFullPath(path);
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew makes the write fail rather than overwrite an existing file with the
                // same temp name.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (string.Equals(Path.GetExtension(destination), ".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        // leaveOpen is true so that disposing the archive writes its directory
                        // into output, which stays open for the Flush below. The one entry is
                        // stored uncompressed.
                        using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                        using (Stream entryStream = archive.CreateEntry("profile.lsremote", CompressionLevel.NoCompression).Open())
                        {
                            entryStream.Write(encrypted, 0, encrypted.Length);
                        }
                    }
                    else
                    {
                        output.Write(encrypted, 0, encrypted.Length);
                    }
                    // Flush(true) pushes the bytes to disk before the file is swapped into place.
                    output.Flush(true);
                }
                // File.Replace needs an existing target and Move needs a missing one, hence the
                // branch; no backup file is kept.
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        private static byte[] Serialize(TransferDocument transfer)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(TransferDocument)).WriteObject(stream, transfer);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Any extension other than .zip is read as raw ciphertext. A ZIP must hold exactly one
        /// .lsremote entry with no path separators or colon in its name, sized within the same
        /// 80-byte to 64 MiB bounds.
        /// </summary>
        private static byte[] ReadEncryptedPackage(string path)
        {
            if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllBytes(path);
            using (FileStream input = File.OpenRead(path))
            using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count != 1) throw new InvalidDataException("ZIP должен содержать один файл профиля .lsremote.");
                ZipArchiveEntry entry = archive.Entries[0];
                if (!string.Equals(Path.GetExtension(entry.FullName), ".lsremote", StringComparison.OrdinalIgnoreCase) || entry.FullName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || entry.Length < 80 || entry.Length > 64 * 1024 * 1024)
                    throw new InvalidDataException("ZIP содержит некорректный файл профиля .lsremote.");
                // The cast cannot overflow because the length was capped at 64 MiB above.
                byte[] result = new byte[(int)entry.Length];
                try
                {
                    using (Stream stream = entry.Open())
                    {
                        int offset = 0;
                        while (offset < result.Length)
                        {
                            int read = stream.Read(result, offset, result.Length - offset);
                            // A zero read before the buffer is full means the entry is shorter
                            // than its declared length.
                            if (read == 0) throw new InvalidDataException("Файл профиля в ZIP повреждён.");
                            offset += read;
                        }
                        // Any byte after the declared length means the stated size was wrong, so
                        // the entry is rejected.
                        if (stream.ReadByte() != -1) throw new InvalidDataException("Размер профиля в ZIP некорректен.");
                    }
                    return result;
                }
                catch { CryptoContainer.Clear(result); throw; }
            }
        }
    }
}

/*
 * Stores a VaultDocument as a password-encrypted file in one of two formats. The portable format
 * is the CryptoContainer output, which starts with the Magic header. The local format wraps that
 * output again with LocalVaultProtection, which also keeps the password. Loads fall back to the
 * ".bak" sibling when the main file is missing or unreadable. Saves go through a flushed ".tmp"
 * file. WriteCurrent keeps the previous file as ".bak". WriteTransition, used when the format
 * changes, writes the backup slot first and then the main file. Serialized and encrypted buffers
 * are cleared after use.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace PelmeVia.Remote
{
    internal sealed class VaultStore
    {
        const string Magic = "LSRVLT01";
        const string Context = "PelmeVia.Remote.Vault.v1";
        /// <summary>
        /// Raw size limit for portable files; ReadDocument allows a larger limit before it knows
        /// the format.
        /// </summary>
        const int MaxVaultBytes = 67108864;

        readonly string _dataFolder;
        readonly string _path;

        public VaultStore() : this(AppInfo.VaultFileName) { }
        public VaultStore(string fileName) : this(fileName, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data")) { }

        internal VaultStore(string fileName, string dataFolder)
        {
            // Only a bare file name is accepted: any directory part makes GetFileName differ from
            // the input, so the file always resolves inside the data folder.
            if(string.IsNullOrWhiteSpace(fileName) || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
                throw new ArgumentException("Некорректное имя файла хранилища.", "fileName");
            if(string.IsNullOrWhiteSpace(dataFolder))throw new ArgumentException("Не задана папка хранилища.","dataFolder");
            _dataFolder=Path.GetFullPath(dataFolder);
            _path=Path.Combine(_dataFolder,fileName);
        }
        public string PathName { get { return _path; } }
        /// <summary>
        /// True even when only the backup survives, because loading can recover from it.
        /// </summary>
        public bool Exists { get { return File.Exists(_path) || File.Exists(_path+".bak"); } }

        public bool IsLocalMode
        {
            get
            {
                // The main file decides the mode when it is local or carries the Magic header. A
                // main file that is neither falls through to the backup.
                if(File.Exists(_path))
                {
                    if(IsLocalFile(_path))return true;
                    using(var stream=File.OpenRead(_path)){var header=new byte[8];if(stream.Read(header,0,header.Length)==header.Length&&System.Text.Encoding.ASCII.GetString(header)==Magic)return false;}
                }
                string backup=_path+".bak"; return File.Exists(backup) && IsLocalFile(backup);
            }
        }

        public VaultDocument Load(string password,out bool recoveredFromBackup)
        {
            string ignored;
            return LoadCore(password,false,out recoveredFromBackup,out ignored);
        }

        public VaultDocument LoadLocal(out string password,out bool recoveredFromBackup)
        {
            return LoadCore(null,true,out recoveredFromBackup,out password);
        }

        public void Save(VaultDocument document,string password)
        {
            // The document is kept in whichever format the files on disk already use.
            if(IsLocalMode) SaveLocal(document,password); else SavePortable(document,password);
        }

        public void SaveLocal(VaultDocument document,string password)
        {
            ModelValidator.ValidateVault(document);
            byte[] serialized=null,encrypted=null,protectedBytes=null;
            try
            {
                serialized=Serialize(document);encrypted=CryptoContainer.Encrypt(serialized,password,Magic,Context);protectedBytes=LocalVaultProtection.Protect(encrypted,password);
                // An existing local vault is simply replaced. A portable vault becoming local goes
                // through WriteTransition, so the backup slot holds the new format before the main
                // file changes.
                if(IsLocalMode)WriteCurrent(protectedBytes);else WriteTransition(protectedBytes);LocalVaultProtection.Log("SaveLocal","OK");
            }
            catch(Exception ex){LocalVaultProtection.Log("SaveLocal",ex.GetType().Name);throw;}
            finally{CryptoContainer.Clear(serialized);CryptoContainer.Clear(encrypted);CryptoContainer.Clear(protectedBytes);}
        }

        public void SaveWithNewPassword(VaultDocument document,string newPassword)
        {
            ModelValidator.ValidateVault(document);
            byte[] serialized=null,encrypted=null;
            try
            {
                // Always writes the portable format through WriteTransition, even when the store
                // is local, so this also switches a local vault to portable. The log label reads
                // "SavePortable".
                serialized=Serialize(document);encrypted=CryptoContainer.Encrypt(serialized,newPassword,Magic,Context);WriteTransition(encrypted);LocalVaultProtection.Log("SavePortable","OK");
            }
            catch(Exception ex){LocalVaultProtection.Log("SavePortable",ex.GetType().Name);throw;}
            finally{CryptoContainer.Clear(serialized);CryptoContainer.Clear(encrypted);}
        }

        VaultDocument LoadCore(string suppliedPassword,bool useStoredLocalPassword,out bool recoveredFromBackup,out string localPassword)
        {
            recoveredFromBackup=false; localPassword=null;
            // A missing main file with a present backup means an earlier swap was interrupted, so
            // the backup is read directly.
            if(!File.Exists(_path) && File.Exists(_path+".bak"))
            {
                recoveredFromBackup=true;
                return ReadDocument(_path+".bak",suppliedPassword,useStoredLocalPassword,out localPassword);
            }
            try
            {
                return ReadDocument(_path,suppliedPassword,useStoredLocalPassword,out localPassword);
            }
            catch(Exception firstError)
            {
                string backup=_path+".bak";
                if(!File.Exists(backup))throw;
                try
                {
                    string backupLocalPassword;
                    VaultDocument fallback=ReadDocument(backup,suppliedPassword,useStoredLocalPassword,out backupLocalPassword);
                    localPassword=backupLocalPassword;recoveredFromBackup=true;return fallback;
                }
                catch{throw firstError;}
            }
        }

        void SavePortable(VaultDocument document,string password)
        {
            ModelValidator.ValidateVault(document);
            byte[] serialized=null,encrypted=null;
            try
            {
                serialized=Serialize(document);encrypted=CryptoContainer.Encrypt(serialized,password,Magic,Context);WriteCurrent(encrypted);
            }
            finally{CryptoContainer.Clear(serialized);CryptoContainer.Clear(encrypted);}
        }

        void WriteCurrent(byte[] bytes)
        {
            Directory.CreateDirectory(_dataFolder);
            string temporary=_path+".tmp";
            try
            {
                // The content is forced to disk before the swap, so a crash cannot leave a renamed
                // but empty or partial main file.
                File.WriteAllBytes(temporary,bytes);using(var stream=new FileStream(temporary,FileMode.Open,FileAccess.ReadWrite,FileShare.None))stream.Flush(true);
                if(File.Exists(_path))
                {
                    // File.Replace swaps atomically and keeps the old main file as ".bak",
                    // ignoring merge errors. Platforms without it fall back to a manual sequence
                    // of moves.
                    try{File.Replace(temporary,_path,_path+".bak",true);}
                    catch(PlatformNotSupportedException){ReplaceWithoutFileReplace(temporary);}
                    catch(NotSupportedException){ReplaceWithoutFileReplace(temporary);}
                }
                else File.Move(temporary,_path);
            }
            finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}
        }

        // Migration writes a second valid copy first, then swaps the active file.
        void WriteTransition(byte[] bytes)
        {
            Directory.CreateDirectory(_dataFolder);
            string backup=_path+".bak";string backupTemporary=backup+".tmp";string temporary=_path+".tmp";
            // The old backup's bytes are held in memory so the backup slot can be put back if the
            // main swap fails.
            byte[] previousBackup=File.Exists(backup)?File.ReadAllBytes(backup):null;
            bool backupWasSwapped=false;
            try
            {
                WriteFlushedFile(backupTemporary,bytes);
                if(File.Exists(backup))File.Replace(backupTemporary,backup,null,true);else File.Move(backupTemporary,backup);
                backupWasSwapped=true;
                WriteFlushedFile(temporary,bytes);
                if(File.Exists(_path))
                {
                    // There is no non-atomic fallback here. The error says the main file is
                    // unchanged, and the catch below rolls back the backup slot.
                    try{File.Replace(temporary,_path,null,true);}
                    catch(PlatformNotSupportedException error){throw new InvalidOperationException("Не удалось атомарно применить новый режим хранилища. Основной файл не изменён.",error);}
                    catch(NotSupportedException error){throw new InvalidOperationException("Не удалось атомарно применить новый режим хранилища. Основной файл не изменён.",error);}
                }
                else File.Move(temporary,_path);
            }
            catch(Exception error)
            {
                // Only a backup that was actually replaced needs rollback. A failure before that
                // leaves both files untouched.
                if(backupWasSwapped)
                {
                    try
                    {
                        if(previousBackup==null)File.Delete(backup);
                        else{WriteFlushedFile(backupTemporary,previousBackup);File.Replace(backupTemporary,backup,null,true);}
                    }
                    catch(Exception rollbackError)
                    {
                        LocalVaultProtection.Log("TransitionRollback",rollbackError.GetType().Name);
                        throw new InvalidOperationException("Режим основного хранилища не изменён, но восстановить резервную копию после ошибки не удалось. Сохраните папку Data и обратитесь к администратору. Ошибка восстановления: "+rollbackError.GetType().Name,error);
                    }
                }
                // After a successful rollback the original error propagates unchanged.
                throw;
            }
            finally
            {
                CryptoContainer.Clear(previousBackup);
                try{if(File.Exists(backupTemporary))File.Delete(backupTemporary);}catch{}
                try{if(File.Exists(temporary))File.Delete(temporary);}catch{}
            }
        }

        static void WriteFlushedFile(string path,byte[] bytes)
        {
            File.WriteAllBytes(path,bytes);
            // Reopening the file exclusively and calling Flush(true) asks the OS to write its
            // buffers to the device.
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None))stream.Flush(true);
        }

        /// <summary>
        /// A non-atomic version of the File.Replace call in WriteCurrent. If the final move fails,
        /// the old main file is moved back from ".bak" before the error is rethrown.
        /// </summary>
        void ReplaceWithoutFileReplace(string temporary)
        {
            string backup=_path+".bak";
            if(File.Exists(backup))File.Delete(backup);
            File.Move(_path,backup);
            try{File.Move(temporary,_path);}
            catch{try{if(!File.Exists(_path)&&File.Exists(backup))File.Move(backup,_path);}catch{}throw;}
        }

        static VaultDocument ReadDocument(string path,string suppliedPassword,bool useStoredLocalPassword,out string localPassword)
        {
            localPassword=null;
            if(!File.Exists(path))throw new FileNotFoundException("Хранилище не найдено.",path);
            // The size is checked before reading anything into memory. Files under 12 bytes or
            // over 68157440 bytes are rejected.
            var info=new FileInfo(path);if(info.Length<12||info.Length>68157440L)throw new InvalidDataException("Хранилище имеет неверный размер.");
            byte[] raw=File.ReadAllBytes(path),encrypted=null,serialized=null;
            try
            {
                string storedPassword;
                if(LocalVaultProtection.IsLocal(raw))
                {
                    // Unprotect returns the stored password. LoadLocal decrypts with it, while
                    // Load still has to supply the matching password itself.
                    encrypted=LocalVaultProtection.Unprotect(raw,out storedPassword);string decryptPassword=useStoredLocalPassword?storedPassword:suppliedPassword;
                    serialized=CryptoContainer.Decrypt(encrypted,decryptPassword,Magic,Context);
                    if(useStoredLocalPassword)localPassword=storedPassword;
                }
                else
                {
                    // Portable files have the stricter MaxVaultBytes limit because they carry no
                    // local wrapping.
                    if(raw.Length>MaxVaultBytes)throw new InvalidDataException("Хранилище имеет неверный размер.");
                    if(useStoredLocalPassword)throw new InvalidDataException("Выбранное хранилище не использует локальный режим.");
                    encrypted=raw;serialized=CryptoContainer.Decrypt(encrypted,suppliedPassword,Magic,Context);
                }
                // Loaded documents go through the same validation as saved ones.
                using(var input=new MemoryStream(serialized,false)){var document=(VaultDocument)new DataContractJsonSerializer(typeof(VaultDocument)).ReadObject(input);ModelValidator.ValidateVault(document);return document;}
            }
            catch(UnauthorizedAccessException){throw;}
            catch(InvalidOperationException){throw;}
            catch(Exception ex){throw new InvalidDataException("Не удалось прочитать защищённое хранилище.",ex);}
            finally{if(encrypted!=raw)CryptoContainer.Clear(encrypted);CryptoContainer.Clear(raw);CryptoContainer.Clear(serialized);}
        }

        static bool IsLocalFile(string path)
        {
            byte[] raw=null;
            try
            {
                using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                { raw=new byte[8];return stream.Read(raw,0,raw.Length)==raw.Length&&LocalVaultProtection.IsLocal(raw); }
            }finally{CryptoContainer.Clear(raw);}
        }

        static byte[] Serialize(VaultDocument document)
        {
            using(var output=new MemoryStream()){new DataContractJsonSerializer(typeof(VaultDocument)).WriteObject(output,document);return output.ToArray();}
        }
    }
}

/*
 * Reads the bundle that the Admin edition appends to this installer's own executable and installs
 * the User edition from it. The bundle is laid out as: the installer exe, the encrypted profile
 * package (ProfilePackageService format), a ZIP of the User edition's files, then a 24-byte
 * trailer: the package length and the ZIP length (Int64 each) and the marker "LSRUSB01".
 * Install prepares the vault (a new portable or local one, or the existing one opened in its own
 * mode and merged as the User edition's import merges), writes it and the program files in one
 * FileTransaction, then records the install folder and the sign-in entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;

namespace PelmeVia.Remote.UserSetup
{
    internal sealed class SetupEngine
    {
        internal const string Marker="LSRUSB01",UserExecutable="PelmeVia.Remote.User.exe";
        internal const int TrailerBytes=24;
        /// <summary>
        /// The same sign-in entry the update wizard makes for the User edition; the flag tells the
        /// User edition it was started at sign-in, so it never connects automatically.
        /// </summary>
        internal const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run",RunValue="PelmeVia Remote User",StartupFlag="--windows-startup";

        internal sealed class Bundle
        {
            internal byte[] Package; internal byte[] Files;
        }

        public Bundle ReadBundle(string setupExePath)
        {
            using(var stream=new FileStream(setupExePath,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var reader=new BinaryReader(stream))
            {
                if(stream.Length<TrailerBytes)throw NoBundle();
                stream.Seek(-TrailerBytes,SeekOrigin.End);
                long packageLength=reader.ReadInt64(),filesLength=reader.ReadInt64();
                if(Encoding.ASCII.GetString(reader.ReadBytes(8))!=Marker)throw NoBundle();
                // The package keeps the limits ProfilePackageService accepts; both parts must lie
                // inside the file.
                if(packageLength<80||packageLength>64L*1024*1024||filesLength<22||filesLength>int.MaxValue||packageLength+filesLength>stream.Length-TrailerBytes)
                    throw new InvalidDataException("Данные установщика повреждены.");
                stream.Seek(-TrailerBytes-filesLength-packageLength,SeekOrigin.End);
                var bundle=new Bundle{Package=reader.ReadBytes((int)packageLength),Files=reader.ReadBytes((int)filesLength)};
                if(bundle.Package.Length!=packageLength||bundle.Files.Length!=filesLength)throw new InvalidDataException("Данные установщика повреждены.");
                return bundle;
            }
        }
        private static Exception NoBundle(){return new InvalidDataException("Этот установщик не содержит профиля. Получи установщик у администратора.");}

        public TransferDocument ValidateProfile(Bundle bundle,string packagePassword)
        {
            // ProfilePackageService reads a package from a file, so the (encrypted) package goes
            // through a temporary copy that is deleted at once.
            string temporary=Path.Combine(Path.GetTempPath(),"PelmeVia-setup-"+Guid.NewGuid().ToString("N")+".lsremote");
            try{File.WriteAllBytes(temporary,bundle.Package);return ProfilePackageService.Import(temporary,packagePassword);}
            finally{try{File.Delete(temporary);}catch{}}
        }

        public string Install(Bundle bundle,TransferDocument profile,string packagePassword,string existingVaultPassword,string destination,Action<string> progress,bool shortcut,bool localMode,string newPassword)
        {
            progress=progress??delegate{};
            destination=Path.GetFullPath(destination);
            progress("Проверяется пакет...");
            // The package is opened again; only the names edited in ConnectionNamesDialog are
            // taken from profile.
            TransferDocument transfer=ValidateProfile(bundle,packagePassword);
            if(profile==null||profile.Connections.Count!=transfer.Connections.Count)throw new InvalidDataException("Подключения не совпадают с пакетом.");
            for(int i=0;i<transfer.Connections.Count;i++)
            {
                if(profile.Connections[i].Id!=transfer.Connections[i].Id)throw new InvalidDataException("Подключения не совпадают с пакетом.");
                transfer.Connections[i].Name=profile.Connections[i].Name; ModelValidator.ValidateConnection(transfer.Connections[i]);
            }
            progress("Подготавливается хранилище...");
            // An existing vault keeps its mode and password: a local one opens silently, a portable
            // one with its old password.
            var store=new VaultStore(AppInfo.VaultFileName,Path.Combine(destination,"Data"));
            bool existing=store.Exists,local=existing?store.IsLocalMode:localMode,recovered;
            string password; VaultDocument document;
            if(!existing){document=new VaultDocument();password=local?LocalVaultProtection.NewPassword():newPassword;}
            else if(local)document=store.LoadLocal(out password,out recovered);
            else{document=store.Load(existingVaultPassword,out recovered);password=existingVaultPassword;}
            ProfilePackageService.Merge(document,transfer);
            byte[] vault=SealVault(document,password,local);
            try
            {
                progress("Записываются файлы...");
                Directory.CreateDirectory(Path.Combine(destination,"Data"));
                using(var transaction=new FileTransaction())
                {
                    // The vault is staged first, so a failure on any program file puts it back too;
                    // the previous vault becomes the spare, as a save in the User edition does.
                    if(File.Exists(store.PathName))transaction.Stage(store.PathName+".bak",File.ReadAllBytes(store.PathName));
                    transaction.Stage(store.PathName,vault);
                    string data=Path.Combine(destination,"Data")+Path.DirectorySeparatorChar;
                    using(var archive=new ZipArchive(new MemoryStream(bundle.Files,false),ZipArchiveMode.Read))
                    {
                        if(archive.GetEntry(UserExecutable)==null)throw new InvalidDataException("Установщик не содержит файлов PelmeVia Remote User.");
                        foreach(ZipArchiveEntry entry in archive.Entries)
                        {
                            if(entry.FullName.EndsWith("/"))continue;
                            string target=Path.GetFullPath(Path.Combine(destination,entry.FullName));
                            if(!target.StartsWith(destination.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||target.StartsWith(data,StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Установщик содержит недопустимый путь: "+entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using(Stream input=entry.Open())using(var bytes=new MemoryStream()){input.CopyTo(bytes);transaction.Stage(target,bytes.ToArray());}
                        }
                    }
                    transaction.Commit();
                }
            }
            finally{CryptoContainer.Clear(vault);}
            try{using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\PelmeVia\Remote\user"))key.SetValue("InstallLocation",destination);}
            catch(Exception error){RemoteOperationLog.Write("install-location","failed",error);}
            if(!shortcut)return string.Empty;
            progress("Настраивается запуск при входе в Windows...");
            try{using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RunKey))key.SetValue(RunValue,"\""+Path.Combine(destination,UserExecutable)+"\" "+StartupFlag);return string.Empty;}
            catch(Exception error){RemoteOperationLog.Write("startup-entry","failed",error);return "Установка завершена, но запуск при входе в Windows не настроен: "+error.Message;}
        }

        /// <summary>
        /// VaultStore writes the vault into a temporary folder; its bytes are then staged in the
        /// install transaction, so the vault is written together with the program files or not at all.
        /// </summary>
        private static byte[] SealVault(VaultDocument document,string password,bool local)
        {
            string staging=Path.Combine(Path.GetTempPath(),"PelmeVia-setup-"+Guid.NewGuid().ToString("N"));
            try
            {
                var store=new VaultStore(AppInfo.VaultFileName,staging);
                if(local)store.SaveLocal(document,password);else store.Save(document,password);
                return File.ReadAllBytes(store.PathName);
            }
            finally{try{if(Directory.Exists(staging))Directory.Delete(staging,true);}catch{}}
        }
    }
}

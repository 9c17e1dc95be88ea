/*
 * Makes verified copies of an encrypted vault file and restores from them. Create loads the source
 * to confirm the password opens it, copies it to a temporary file next to the destination, reads
 * that copy back through Read, and only then swaps it into place. Snapshot uses Create for
 * timestamped automatic backups in a Backups folder beside the vault and prunes old ones. Restore
 * takes such a snapshot before overwriting the target store. Every outcome is recorded through
 * RemoteOperationLog.
 */
using System;
using System.IO;
using System.Linq;

namespace PelmeVia.Remote
{
 internal static class VaultBackupService
 {
  public static void Create(string source,string destination,string password){
   source=Path.GetFullPath(source); destination=Path.GetFullPath(destination);
   // Both paths are made absolute first, so a relative path cannot slip past this case-insensitive
   // check against the live file and its ".bak" sibling.
   if(string.Equals(source,destination,StringComparison.OrdinalIgnoreCase)||string.Equals(source+".bak",destination,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Выбери отдельный файл резервной копии, не рабочее хранилище.");
   // The load acts as a password check and throws if nothing opens. When only the ".bak" could be
   // read, that file is copied instead of the main one.
   bool recovered; new VaultStore(Path.GetFileName(source),Path.GetDirectoryName(source)).Load(password,out recovered); if(recovered)source+=".bak";
   Directory.CreateDirectory(Path.GetDirectoryName(destination)); string temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
   // The copy is flushed to disk and decrypted again before it replaces the destination, so a copy
   // that cannot be opened never overwrites an existing backup.
   try{File.Copy(source,temporary,false);using(var output=new FileStream(temporary,FileMode.Open,FileAccess.ReadWrite,FileShare.None))output.Flush(true); Read(temporary,password); if(File.Exists(destination))File.Replace(temporary,destination,null);else File.Move(temporary,destination); RemoteOperationLog.Write("backup","created",null);}
   catch(Exception ex){RemoteOperationLog.Write("backup","failed",ex);throw;}
   finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}
  }
  public static string Snapshot(string source,string password){
   if(!File.Exists(source)&&!File.Exists(source+".bak"))return null;
   string folder=Path.Combine(Path.GetDirectoryName(source),"Backups");
   string destination=Path.Combine(folder,"auto-PelmeViaRemote-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".lsremote-backup");
   Create(source,destination,password);
   // The timestamp format sorts the same way by name as by time, so the descending order puts the
   // newest first. With 12 snapshots, the 2 oldest are deleted.
   foreach(var old in new DirectoryInfo(folder).GetFiles("auto-PelmeViaRemote-*.lsremote-backup").OrderByDescending(f=>f.Name).Skip(10))old.Delete();
   return destination;
  }
  public static void Restore(VaultStore target,VaultDocument document,string currentPassword){
   // The current file is snapshotted with the current password before the save, so the state being
   // replaced stays recoverable.
   ModelValidator.ValidateVault(document); Snapshot(target.PathName,currentPassword); target.Save(document,currentPassword); RemoteOperationLog.Write("backup-restore","saved",null);
  }
  public static VaultDocument Read(string path,string password){
   // A copy that opened only through its own ".bak" counts as damaged and is rejected.
   try{bool recovered;VaultDocument document=new VaultStore(Path.GetFileName(path),Path.GetDirectoryName(Path.GetFullPath(path))).Load(password,out recovered);if(recovered)throw new InvalidOperationException("Выбранная копия повреждена. Выбери другую резервную копию.");ModelValidator.ValidateVault(document);RemoteOperationLog.Write("backup-read","verified",null);return document;}
   catch(Exception ex){RemoteOperationLog.Write("backup-read","failed",ex);throw;}
  }
 }
}

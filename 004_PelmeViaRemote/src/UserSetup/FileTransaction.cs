/*
 * Writes a group of files as one unit. Stage writes each file's bytes to a uniquely named
 * temporary file beside its target. Commit then moves the files into place in staging order,
 * backing up any file it replaces first. If any step of Commit throws, the files already touched
 * are restored from their backups in reverse order, or deleted when they were new. Cleanup runs
 * after every Commit and from Dispose, and removes leftover temporary and backup files, keeping
 * only backups whose restore failed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelmeVia.Remote.UserSetup
{
    internal sealed class FileTransaction : IDisposable
    {
        private readonly Action<int> _beforeApply;
        private readonly Action<string, string> _copy;
        internal FileTransaction() : this(null, null) { }
        internal FileTransaction(Action<int> beforeApply) : this(beforeApply, null) { }
        /// <summary>
        /// beforeApply, when given, runs with the item index before each file is applied, and an
        /// exception from it aborts the commit into rollback. copy makes the backup; by default it
        /// is a copy that refuses to overwrite.
        /// </summary>
        internal FileTransaction(Action<int> beforeApply, Action<string, string> copy)
        {
            _beforeApply = beforeApply; _copy = copy ?? delegate(string source,string target) { File.Copy(source,target,false); };
        }
        private sealed class Item
        {
            internal string Path; internal string Temp; internal string Backup; internal byte[] Bytes;
            internal bool Existed; internal bool Applied; internal bool BackupComplete; internal bool MutationStarted; internal bool RollbackFailed;
        }
        private readonly List<Item> _items = new List<Item>();

        internal void Stage(string path,byte[] bytes)
        {
            if (bytes==null || string.IsNullOrEmpty(path)) throw new ArgumentException("Некорректный файл транзакции.");
            if (File.Exists(path) || Directory.Exists(path))
            {
                // A target that is a reparse point, such as a symbolic link or junction, is
                // refused, so the write cannot be redirected.
                if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new UnauthorizedAccessException("Нельзя записывать через ссылку файловой системы.");
            }
            // Each side file gets its own GUID suffix, so app.exe stages as app.exe.setup-tmp-
            // followed by 32 hex digits. The suffix keeps it apart from the backup and from
            // leftovers of earlier runs.
            var item=new Item{Path=path,Bytes=bytes,Temp=path+".setup-tmp-"+Guid.NewGuid().ToString("N"),Backup=path+".setup-old-"+Guid.NewGuid().ToString("N")};
            _items.Add(item);
            try
            {
                // CreateNew fails instead of overwriting, and Flush(true) forces the bytes to disk
                // before Commit relies on the temporary file.
                using(var stream=new FileStream(item.Temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length); stream.Flush(true);}
            }catch{ try{ if(File.Exists(item.Temp))File.Delete(item.Temp);}catch{} throw; }
        }
        internal void Commit()
        {
            try
            {
                for(int i=0;i<_items.Count;i++)
                {
                    if(_beforeApply!=null)_beforeApply(i);
                    var item=_items[i];
                    item.Existed=File.Exists(item.Path);
                    if(item.Existed){_copy(item.Path,item.Backup); item.BackupComplete=true;}
                    // This flag is set only after any backup exists, so rollback never touches a
                    // pre-existing file it cannot restore.
                    item.MutationStarted=true;
                    try{if(item.Existed)File.Replace(item.Temp,item.Path,null,true);else File.Move(item.Temp,item.Path);}
                    catch(NotSupportedException){ReplaceFallback(item);}
                    item.Applied=true;
                }
            }
            catch(Exception exception)
            {
                // Rollback returns the paths it could not restore (the backup, or the new file it
                // could not remove). When there are any, they are attached to a wrapping error;
                // otherwise the original exception is rethrown as is.
                string rollbackFailures=Rollback();
                if(!string.IsNullOrEmpty(rollbackFailures)) throw new InvalidOperationException("Не удалось полностью откатить установку. Сохрани резервные файлы и обратись в поддержку: "+rollbackFailures,exception);
                throw;
            }
            finally{Cleanup();}
        }
        private static void ReplaceFallback(Item item)
        {
            if(File.Exists(item.Path))File.Delete(item.Path);
            File.Move(item.Temp,item.Path);
        }
        private string Rollback()
        {
            var failures=new List<string>();
            // The walk goes backwards so later files are undone before earlier ones. A failing
            // item is recorded and the loop carries on with the rest.
            for(int i=_items.Count-1;i>=0;i--)
            {
                try
                {
                    Item item=_items[i]; if(!item.MutationStarted)continue;
                    if(!item.Existed){if(File.Exists(item.Path))File.Delete(item.Path);continue;}
                    if(!item.BackupComplete)continue;
                    if(File.Exists(item.Path))File.Delete(item.Path);
                    if(File.Exists(item.Backup))File.Move(item.Backup,item.Path);
                }catch{_items[i].RollbackFailed=true; failures.Add(_items[i].Existed?_items[i].Backup:_items[i].Path);}
            }
            return string.Join("; ",failures);
        }
        private void Cleanup()
        {
            // A backup whose restore failed is kept on disk, because its path is what the error
            // message points the user to.
            foreach(var item in _items){try{if(File.Exists(item.Temp))File.Delete(item.Temp);if(!item.RollbackFailed && File.Exists(item.Backup))File.Delete(item.Backup);}catch{} CryptoContainer.Clear(item.Bytes);}
        }
        public void Dispose(){Cleanup();}
    }
}

/*
 * Commits several files together or not at all. Stage puts each file's bytes into a uniquely named
 * temporary file next to the target. Commit then applies the files in staging order and keeps a
 * backup of any file it overwrites. An exception anywhere in Commit restores the touched files
 * from their backups in reverse order, or removes them when they were new. Cleanup, after each
 * Commit and on Dispose, deletes leftover temporary and backup files, except backups whose restore
 * failed.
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
        /// beforeApply receives the index of the item about to be applied, and throwing from it
        /// turns the commit into a rollback. copy creates the backup and defaults to a copy that
        /// will not overwrite an existing file.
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
                // A reparse point at the target, such as a symbolic link or junction, is refused,
                // so the bytes cannot be written through it elsewhere.
                if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new UnauthorizedAccessException("Нельзя записывать через ссылку файловой системы.");
            }
            // Two separate GUID suffixes keep the temporary and backup names apart. For example,
            // data.vault stages as data.vault.setup-tmp- plus 32 hex digits.
            var item=new Item{Path=path,Bytes=bytes,Temp=path+".setup-tmp-"+Guid.NewGuid().ToString("N"),Backup=path+".setup-old-"+Guid.NewGuid().ToString("N")};
            _items.Add(item);
            try
            {
                // CreateNew refuses an existing file, and Flush(true) gets the bytes onto disk
                // before Commit moves them.
                using(var stream=new FileStream(item.Temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
            }
            catch { try { if(File.Exists(item.Temp)) File.Delete(item.Temp); } catch { } throw; }
        }
        internal void Commit()
        {
            try
            {
                for(int i=0;i<_items.Count;i++)
                {
                    if(_beforeApply!=null)_beforeApply(i);
                    var item=_items[i]; item.Existed=File.Exists(item.Path);
                    if(item.Existed) { _copy(item.Path,item.Backup); item.BackupComplete=true; }
                    // Marked only after any backup is complete, so rollback of a pre-existing file
                    // always has a copy to restore.
                    item.MutationStarted=true;
                    try { if(item.Existed) File.Replace(item.Temp,item.Path,null,true); else File.Move(item.Temp,item.Path); }
                    catch(PlatformNotSupportedException) { ReplaceFallback(item); }
                    catch(NotSupportedException) { ReplaceFallback(item); }
                    item.Applied=true;
                }
            }
            catch(Exception exception)
            {
                // Any paths Rollback could not restore are attached to a wrapping error. With
                // none, the original exception is rethrown.
                string rollbackFailures=Rollback();
                if(!string.IsNullOrEmpty(rollbackFailures)) throw new InvalidOperationException("Не удалось полностью откатить установку. Сохрани резервные файлы и обратись в поддержку: "+rollbackFailures,exception);
                throw;
            }
            finally { Cleanup(); }
        }
        private static void ReplaceFallback(Item item)
        {
            if(File.Exists(item.Path)) File.Delete(item.Path);
            File.Move(item.Temp,item.Path);
        }
        private string Rollback()
        {
            var failures=new List<string>();
            // Items are undone last to first, and one item's failure is recorded without stopping
            // the rest.
            for(int i=_items.Count-1;i>=0;i--)
            {
                try
                {
                    Item item=_items[i]; if(!item.MutationStarted) continue;
                    if(!item.Existed){ if(File.Exists(item.Path)) File.Delete(item.Path); continue; }
                    if(!item.BackupComplete) continue;
                    if(File.Exists(item.Path)) File.Delete(item.Path);
                    if(File.Exists(item.Backup)) File.Move(item.Backup,item.Path);
                }
                catch { _items[i].RollbackFailed=true; failures.Add(_items[i].Backup); }
            }
            return string.Join("; ",failures.ToArray());
        }
        private void Cleanup()
        {
            // Backups of failed restores are left on disk, since the error message names them for
            // recovery.
            foreach(var item in _items) { try { if(File.Exists(item.Temp)) File.Delete(item.Temp); if(!item.RollbackFailed && File.Exists(item.Backup)) File.Delete(item.Backup); } catch { } CryptoContainer.Clear(item.Bytes); }
        }
        public void Dispose() { Cleanup(); }
    }
}

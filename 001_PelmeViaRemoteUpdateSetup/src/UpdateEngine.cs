using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PelmeVia.Remote.UpdateSetup {
  /// <summary>
  /// Checks a downloaded package (hash, entry paths, the edition's exe, no Data\ files), installs its
  /// files all-or-nothing, makes the desktop shortcut or sign-in start entry, and keeps the setup log.
  /// </summary>
  static class UpdateEngine {
    static readonly object Sync=new object();
    static string LogFile{ get{ return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelmeVia","Updates","RemoteSetup","setup.log"); } }
    /// <summary>The per-user setup log; created with its header when missing, so it can always be saved.</summary>
    internal static string DiagnosticsLogPath{ get{ Write(null); return LogFile; } }
    internal static void Log(string stage,Exception error){ Write(stage+": "+(error==null?"no error":"0x"+error.HResult.ToString("X8")+" "+error)); }
    static void Write(string text){
      try{ lock(Sync){ string path=LogFile; Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Past 1 MiB the log starts again with a new header.
        if(File.Exists(path) && new FileInfo(path).Length>1048576L) File.Delete(path);
        if(!File.Exists(path)) File.AppendAllText(path,"PelmeVia Remote Setup "+FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion+" OS="+Environment.OSVersion+" CLR="+Environment.Version+"\r\n",Encoding.UTF8);
        if(text!=null) File.AppendAllText(path,DateTime.UtcNow.ToString("o")+" "+text+"\r\n",Encoding.UTF8); } }catch{}
    }

    /// <summary>
    /// Reads the package once into memory, so the files installed are the bytes whose SHA-256 was checked.
    /// Returns the package's files as (path relative to the program folder, content), in archive order.
    /// </summary>
    internal static List<KeyValuePair<string,byte[]>> LoadPackage(string path,string sha256,string edition){
      byte[] package=File.ReadAllBytes(path); string actual;
      using(SHA256 hash=SHA256.Create()) actual=BitConverter.ToString(hash.ComputeHash(package)).Replace("-","");
      if(string.IsNullOrEmpty(sha256) || !string.Equals(actual,sha256.Trim(),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Контрольная сумма пакета не совпадает. Скачай обновление заново.");
      var files=new List<KeyValuePair<string,byte[]>>(); bool hasExecutable=false;
      using(var archive=new ZipArchive(new MemoryStream(package),ZipArchiveMode.Read)) foreach(ZipArchiveEntry entry in archive.Entries){
        string name=entry.FullName;
        // Entries stay inside the program folder: no rooted path, no drive or stream colon, no "..".
        if(name.Length==0 || name[0]=='/' || name[0]=='\\' || name.IndexOf(':')>=0) throw new InvalidDataException("Пакет содержит недопустимый путь: "+name);
        var parts=new List<string>(); foreach(string part in name.Split('/','\\')){ if(part=="..") throw new InvalidDataException("Пакет содержит недопустимый путь: "+name); if(part.Length>0) parts.Add(part); }
        if(parts.Count==0 || name.EndsWith("/") || name.EndsWith("\\")) continue;
        if(string.Equals(parts[0],"Data",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Пакет не должен содержать файлы Data: "+name);
        string relative=string.Join(Path.DirectorySeparatorChar.ToString(),parts);
        if(string.Equals(relative,SetupForm.Executable(edition),StringComparison.OrdinalIgnoreCase)) hasExecutable=true;
        using(Stream input=entry.Open()) using(var content=new MemoryStream()){ input.CopyTo(content); files.Add(new KeyValuePair<string,byte[]>(relative,content.ToArray())); }
      }
      if(!hasExecutable) throw new InvalidDataException("В пакете нет "+SetupForm.Executable(edition)+".");
      return files;
    }

    sealed class Step{ internal string Target,Temp,Backup; internal bool Existed,Placed; }
    /// <summary>
    /// Writes every file beside its target first, then swaps them in, moving each replaced file to a
    /// backup. Any failure puts back every backup, removes the new files and the folders made, and
    /// rethrows, so a permission failure surfaces as the UnauthorizedAccessException it is.
    /// Only the package's files are touched: Data\ and anything else in the folder stay as they are.
    /// </summary>
    internal static void Install(List<KeyValuePair<string,byte[]>> files,string destination,string edition,Action<string> progress){
      Write("install "+edition+" ("+files.Count+" files) to "+destination);
      var steps=new List<Step>(); var createdFolders=new List<string>();
      try{
        progress("Подготовка файлов…");
        foreach(KeyValuePair<string,byte[]> file in files){
          string target=Path.Combine(destination,file.Key);
          for(string folder=Path.GetDirectoryName(target);folder!=null && !Directory.Exists(folder);folder=Path.GetDirectoryName(folder)) createdFolders.Insert(0,folder);
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          var step=new Step{Target=target,Temp=target+".update-new-"+Guid.NewGuid().ToString("N"),Backup=target+".update-old-"+Guid.NewGuid().ToString("N")}; steps.Add(step);
          using(var stream=new FileStream(step.Temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ stream.Write(file.Value,0,file.Value.Length); stream.Flush(true); }
        }
        for(int i=0;i<steps.Count;i++){
          progress("Замена файлов: "+(i+1)+" из "+steps.Count);
          Step step=steps[i];
          if(File.Exists(step.Target)){ File.Move(step.Target,step.Backup); step.Existed=true; }
          File.Move(step.Temp,step.Target); step.Placed=true;
        }
      }catch(Exception error){
        progress("Откат изменений…");
        var failures=new List<string>();
        for(int i=steps.Count-1;i>=0;i--){ Step step=steps[i];
          try{ if(File.Exists(step.Temp)) File.Delete(step.Temp); if(step.Placed) File.Delete(step.Target); if(step.Existed) File.Move(step.Backup,step.Target); }catch{ failures.Add(step.Existed?step.Backup:step.Target); } }
        for(int i=createdFolders.Count-1;i>=0;i--) try{ Directory.Delete(createdFolders[i]); }catch{}
        string kept=string.Join("; ",failures); Write("rolled back"+(kept.Length>0?", kept: "+kept:""));
        if(kept.Length>0) throw new InvalidOperationException("Не удалось полностью откатить обновление. Сохрани резервные файлы и обратись в поддержку: "+kept,error);
        throw;
      }
      // The update is in place; a backup that cannot be removed now is only a leftover file.
      foreach(Step step in steps) if(step.Existed) try{ File.Delete(step.Backup); }catch{}
      Write("installed");
      progress("Файлы установлены.");
    }

    /// <summary>
    /// Admin: the desktop shortcut, made through the WScript.Shell COM object (Windows only).
    /// User: the sign-in start entry in HKCU\...\Run, starting the exe with --windows-startup.
    /// </summary>
    internal static void CreateOrUpdateShortcut(string destination,string edition){
      string executable=Path.Combine(destination,SetupForm.Executable(edition));
      if(edition=="user"){
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) key.SetValue("PelmeVia Remote User","\""+executable+"\" --windows-startup");
        return; }
      Type type=null; try{ type=Type.GetTypeFromProgID("WScript.Shell"); }catch{}
      if(type==null) throw new PlatformNotSupportedException("Ярлык на рабочем столе создаётся через WScript.Shell, а он недоступен в этой системе.");
      object shell=Activator.CreateInstance(type),link=null;
      try{
        link=type.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"PelmeVia Remote.lnk")});
        Type linkType=link.GetType();
        linkType.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{executable});
        linkType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{destination});
        linkType.InvokeMember("IconLocation",BindingFlags.SetProperty,null,link,new object[]{executable+",0"});
        linkType.InvokeMember("Description",BindingFlags.SetProperty,null,link,new object[]{"PelmeVia Remote"});
        linkType.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
      }finally{ if(link!=null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
    }
  }
}

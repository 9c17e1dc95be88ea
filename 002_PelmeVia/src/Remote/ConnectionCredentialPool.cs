/*
 * Keeps the credentials of copy connections aligned with their parent connection when both point
 * at the same host and port. Synchronize works on cloned connections. For each top-level parent it
 * links every child credential to a shared parent credential, adding one when none fits, then
 * copies the shared values back into the children. Finally it writes any changed credential lists
 * into the document. SessionKey builds a per-connection key from the endpoint and login, and
 * ConnectionId recovers the connection id from such a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PelmeVia.Remote {
/// <summary>
/// Синхронизирует учётные записи подключений-копий с их родительским подключением
/// к тому же серверу.
/// </summary>
internal static class ConnectionCredentialPool {
 /// <summary>
 /// The host is trimmed and upper-cased and the login is upper-cased, so keys ignore case. A null
 /// credential hashes a fixed marker instead of a login.
 /// </summary>
 internal static string SessionKey(ConnectionEntry connection,CredentialProfile credential){
  // Ключ начинается с идентификатора подключения; адрес, порт и логин хешируются SHA-256.
  string raw=(connection.Host??"").Trim().ToUpperInvariant()+":"+connection.Port+"|"+(credential==null?"<windows-prompt>":credential.QualifiedUsername().Trim().ToUpperInvariant());
  using(SHA256 sha=SHA256.Create())return connection.Id+":"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-","");
 }
 /// <summary>
 /// Returns the text before the first colon, or the whole key when it has none; for "a1:9F…" it
 /// yields "a1".
 /// </summary>
 internal static string ConnectionId(string key){int n=key.IndexOf(':');return n<0?key:key.Substring(0,n);}
 /// <summary>
 /// Переносит учётные записи копий в общие записи родителя и обратно.
 /// editedId — идентификатор изменённого подключения, чьи данные имеют приоритет.
 /// </summary>
 internal static bool Synchronize(VaultDocument document,string editedId){
  // Работаем с копиями подключений; изменения переносятся в документ в конце.
  List<ConnectionEntry> connections=document.Connections.Select(c=>c.Clone(true)).ToList();
  bool changed=false;
  // Only connections with no ParentConnectionId act as parents. Children on another host or port
  // are left untouched.
  foreach(ConnectionEntry parent in connections.Where(c=>string.IsNullOrEmpty(c.ParentConnectionId))){
   foreach(ConnectionEntry child in connections.Where(c=>string.Equals(c.ParentConnectionId,parent.Id,StringComparison.OrdinalIgnoreCase)&&SameEndpoint(parent,c))){
    foreach(CredentialProfile credential in child.Credentials){
     string linkedId=credential.ParentCredentialId ?? credential.Id;
     CredentialProfile shared=parent.Credentials.FirstOrDefault(p=>p.Id==linkedId);
     // An existing link is kept when the parent itself was edited, so the parent's values win.
     // Otherwise it is dropped if the logins differ, or, when nothing was edited, if the passwords
     // differ.
     if(shared!=null&&!string.Equals(editedId,parent.Id,StringComparison.OrdinalIgnoreCase)&&
      (!string.Equals(shared.QualifiedUsername().Trim(),credential.QualifiedUsername().Trim(),StringComparison.OrdinalIgnoreCase)||(editedId==null&&shared.Password!=credential.Password)))
      // Связь недействительна, если логин не совпадает или без редактирования изменился пароль.
      shared=null;
     // Without a valid link, any parent credential with the same login and password is reused.
     if(shared==null)shared=parent.Credentials.FirstOrDefault(p=>string.Equals(p.QualifiedUsername().Trim(),credential.QualifiedUsername().Trim(),StringComparison.OrdinalIgnoreCase)&&p.Password==credential.Password);
     if(shared==null){
      shared=credential.Clone(true);
      // The new shared credential becomes the default only when the parent had no credentials.
      shared.IsDefault=parent.Credentials.Count==0;
      shared.ParentCredentialId=null;
      // Если такой идентификатор у родителя уже занят, выдаём новый.
      if(parent.Credentials.Any(c=>c.Id==shared.Id))shared.Id=Guid.NewGuid().ToString("N");
      parent.Credentials.Add(shared);
     }else if(string.Equals(editedId,child.Id,StringComparison.OrdinalIgnoreCase)){
      // Изменённая копия переносит свои данные в общую учётную запись родителя.
      shared.Username=credential.Username;shared.Domain=credential.Domain;shared.Password=credential.Password;shared.IsTemporary=credential.IsTemporary;
     }
     // From here on, every child credential points at an existing parent credential, which the
     // second pass relies on when it looks that credential up with First.
     credential.ParentCredentialId=shared.Id;
     credential.Username=shared.Username;
     credential.Domain=shared.Domain;
     credential.Password=shared.Password;
    }
   }
   // Копии получают актуальные данные общих учётных записей родителя.
   foreach(ConnectionEntry child in connections.Where(c=>string.Equals(c.ParentConnectionId,parent.Id,StringComparison.OrdinalIgnoreCase)&&SameEndpoint(parent,c)))
    foreach(CredentialProfile credential in child.Credentials){
     CredentialProfile shared=parent.Credentials.First(p=>p.Id==credential.ParentCredentialId);
     if(credential.Username!=shared.Username||credential.Domain!=shared.Domain||credential.Password!=shared.Password||credential.IsTemporary!=shared.IsTemporary){
      credential.Username=shared.Username;
      credential.Domain=shared.Domain;
      credential.Password=shared.Password;
      credential.IsTemporary=shared.IsTemporary;
     }
    }
   ModelValidator.ValidateConnection(parent);
  }
  foreach(ConnectionEntry copy in connections){
   ConnectionEntry destination=document.Connections.First(c=>c.Id==copy.Id);
   // The lists are compared position by position across all stored fields. Only a real difference
   // replaces the document's list and makes Synchronize return true.
   if(destination.Credentials.Count!=copy.Credentials.Count||destination.Credentials.Where((c,index)=>index>=copy.Credentials.Count||c.Id!=copy.Credentials[index].Id||c.Username!=copy.Credentials[index].Username||c.Domain!=copy.Credentials[index].Domain||c.Password!=copy.Credentials[index].Password||c.IsDefault!=copy.Credentials[index].IsDefault||c.IsTemporary!=copy.Credentials[index].IsTemporary||c.ParentCredentialId!=copy.Credentials[index].ParentCredentialId).Any()){
    changed=true;destination.Credentials=copy.Credentials;
   }
  }
  return changed;
 }
 private static bool SameEndpoint(ConnectionEntry first,ConnectionEntry second){return first.Port==second.Port&&string.Equals((first.Host??"").Trim(),(second.Host??"").Trim(),StringComparison.OrdinalIgnoreCase);}
}
}

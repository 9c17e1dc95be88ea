/*
 * Talks to a licensing server over HTTPS pinned to one certificate hash, keeps a per-install RSA
 * key pair for activation and token refresh, and checks signed license tokens. It also runs a
 * background update check that downloads, verifies and saves a release package. LicenseApiClient
 * builds requests and turns server errors into readable messages. LicenseCrypto creates key state
 * and reads tokens. UpdateClient chains the API calls, manifest and package checks and the state
 * store, and shares one lock with its diagnostic log. AuthenticodeVerifier asks Windows to check
 * the signature on downloaded .exe and .msi files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
namespace PelmeVia.Licensing
{
    /// <summary>
    /// Wraps every server endpoint. Each call goes through Request, so any failure, transport or
    /// HTTP, reaches callers as a LicenseServerException with a message meant for display.
    /// </summary>
    internal sealed class LicenseApiClient
    {
        /// <summary>
        /// The serializer turns request bodies into JSON and parses response bodies back into
        /// dictionaries of string to object.
        /// </summary>
        private readonly LicenseConfiguration configuration; private readonly JavaScriptSerializer serializer=new JavaScriptSerializer();
        public LicenseApiClient(LicenseConfiguration value){ if(value==null) throw new ArgumentNullException("value"); Uri uri; if(!Uri.TryCreate(value.ServerUrl,UriKind.Absolute,out uri)||!string.Equals(uri.Scheme,Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Сервер лицензирования должен быть задан корректным HTTPS-адресом."); if((value.CertificateSha256??string.Empty).Length!=64) throw new InvalidOperationException("В PelmeVia.License.json должен быть задан SHA-256 сертификата сервера лицензирования."); configuration=value; }
        /// <summary>
        /// The offer version and hash are kept so that Activate and StartTrial can send back
        /// exactly which offer text was accepted.
        /// </summary>
        public OfferInfo GetOffer(){ var r=Get("/api/v1/offer"); return new OfferInfo{Version=Text(r,"version"),Sha256=Text(r,"sha256"),Text=Text(r,"text")}; }
        public string GetServerPublicKey(){ return Text(Get("/api/v1/public-key"),"public_key_pem"); }
        public Dictionary<string,object> GetUpdate(string productId,string edition,string version,string channel,string architecture,string token){
            // Every query value is escaped, so a channel such as "beta&x=1" stays one parameter.
            // The token goes as a bearer and may be an empty string when no license is needed.
            var path="/updates/v1/check?product_id="+Uri.EscapeDataString(productId)+"&version="+Uri.EscapeDataString(version)+"&channel="+Uri.EscapeDataString(channel)+"&architecture="+Uri.EscapeDataString(architecture)+"&edition="+Uri.EscapeDataString(edition); return Request("GET",path,null,token); }
        public string GetReleasePublicKey(){ return Text(Get("/updates/v1/public-key"),"public_key_pem"); }
        /// <summary>
        /// Uses the same certificate pin as the API calls, so the package host must present the
        /// same certificate.
        /// </summary>
        public void Download(string url,string token,string destination){ LicensePinnedHttpsTransport.Download(new Uri(url),token,configuration.CertificateSha256,destination); }
        /// <summary>
        /// The device id is derived from the state's public key, so the same key pair always
        /// reports the same device. Both confirmation flags are sent as true; the code does not
        /// check for consent.
        /// </summary>
        public Dictionary<string,object> Activate(string productId,LicenseState state,OfferInfo offer,ActivationInput input){ var body=new Dictionary<string,object>(); body["license_key"]=input.LicenseKey; body["product_id"]=productId; body["device_id"]=DeviceId(state.PublicKeyPem); body["device_label"]=Environment.MachineName; body["device_public_key"]=state.PublicKeyPem; body["owner_type"]=input.OwnerType; body["licensee_name"]=input.LicenseeName; body["licensee_email"]=input.Email; body["offer_accepted"]=true; body["authority_confirmed"]=true; body["offer_version"]=offer.Version; body["offer_sha256"]=offer.Sha256; return Post("/api/v1/activate",body); }
        /// <summary>
        /// The trial uses a machine-based id in place of the key-derived one. A new key pair on the
        /// same Windows install therefore maps to the same trial device on the server.
        /// </summary>
        public Dictionary<string,object> StartTrial(string productId,LicenseState state,OfferInfo offer,ActivationInput input){ var body=new Dictionary<string,object>(); body["product_id"]=productId; body["trial_device_id"]=StableTrialDeviceId(); body["device_label"]=Environment.MachineName; body["device_public_key"]=state.PublicKeyPem; body["owner_type"]=input.OwnerType; body["licensee_name"]=input.LicenseeName; body["licensee_email"]=input.Email; body["offer_accepted"]=true; body["authority_confirmed"]=true; body["offer_version"]=offer.Version; body["offer_sha256"]=offer.Sha256; return Post("/api/v1/trial",body); }
        /// <summary>
        /// Refresh takes two round trips: first get a challenge for the activation, then prove
        /// ownership of the private key by signing it. The challenge id ties the signature to that
        /// challenge, so the steps cannot be reordered or reused across challenges.
        /// </summary>
        public string Refresh(string productId,LicenseState state)
        {
            var challengeRequest=new Dictionary<string,object>(); challengeRequest["activation_id"]=state.ActivationId;
            var challenge=Post("/api/v1/challenge",challengeRequest); string text=Text(challenge,"challenge");
            // The signature covers the challenge text exactly as returned, as ASCII bytes.
            var body=new Dictionary<string,object>(); body["activation_id"]=state.ActivationId; body["challenge_id"]=Text(challenge,"challenge_id"); body["signature"]=Sign(state.PrivateKeyPkcs8,text); body["product_id"]=productId;
            return Text(Post("/api/v1/refresh",body),"license_token");
        }
        private Dictionary<string,object> Get(string path){ return Request("GET",path,null); }
        private Dictionary<string,object> Post(string path,Dictionary<string,object> body){ return Request("POST",path,serializer.Serialize(body)); }
        private Dictionary<string,object> Request(string method,string path,string body)
        {
            return Request(method,path,body,null);
        }
        /// <summary>
        /// Any status from 200 to 299 is parsed as JSON. Other statuses become a
        /// LicenseServerException using the server's error code and message.
        /// </summary>
        private Dictionary<string,object> Request(string method,string path,string body,string bearer)
        {
            LicensePinnedHttpResponse response; Dictionary<string,object> error; string code,message,network;
            try{
                response=LicensePinnedHttpsTransport.Send(new Uri(configuration.ServerUrl.TrimEnd('/')+path),method,body,bearer,configuration.CertificateSha256);
                if(response.StatusCode>=200&&response.StatusCode<300) return Parse(response.Body);
                // For a 404 with an empty or non-JSON body, ParseSafe gives an empty dictionary,
                // so code is "network_error" and the fallback message is "HTTP 404.".
                error=ParseSafe(response.Body); code=Text(error,"error","network_error"); message=Text(error,"message","HTTP "+response.StatusCode+"."); throw new LicenseServerException(code,Friendly(code,message));
            }catch(LicenseServerException){throw;}catch(Exception caught)
            { network=string.IsNullOrWhiteSpace(caught.Message)?"Не удалось установить защищённое соединение с сервером лицензирования.":caught.Message; throw new LicenseServerException("network_error",Friendly("network_error",network)); }
        }
        private Dictionary<string,object> Parse(string value)
        { Dictionary<string,object> result=serializer.DeserializeObject(value) as Dictionary<string,object>; if(result==null) throw new InvalidOperationException("Сервер вернул некорректный JSON."); return result; }
        /// <summary>
        /// Only used for error bodies, where a readable code is optional and a parse failure must
        /// not hide the HTTP status.
        /// </summary>
        private Dictionary<string,object> ParseSafe(string value) { try{ return Parse(value); } catch { return new Dictionary<string,object>(); } }
        internal static string Text(Dictionary<string,object> value,string key){ return Text(value,key,""); }
        /// <summary>
        /// A missing key, a null value or a null dictionary all give the fallback. Other values go
        /// through Convert.ToString, so a JSON number 5 becomes "5".
        /// </summary>
        internal static string Text(Dictionary<string,object> value,string key,string fallback) { object result; return value!=null&&value.TryGetValue(key,out result)&&result!=null?Convert.ToString(result):fallback; }
        /// <summary>
        /// Known server codes map to fixed translated messages. For any other code the server's
        /// message is shown, or a generic rejection if that message is empty.
        /// </summary>
        private static string Friendly(string code,string fallback)
        {
            if(code=="license_not_valid") return LanguageManager.T("Лицензия заблокирована или срок её действия истёк. Обратитесь к администратору для продления.");
            if(code=="invalid_license") return LanguageManager.T("Лицензионный ключ не найден.");
            if(code=="seat_limit"||code=="key_already_activated") return LanguageManager.T("Лимит активаций этого ключа исчерпан.");
            if(code=="device_already_activated") return LanguageManager.T("Этот компьютер уже активирован. Выполните проверку лицензии.");
            if(code=="rate_limited") return LanguageManager.T("Слишком много попыток. Повторите позже.");
            if(code=="trial_device_key_mismatch") return LanguageManager.T("Пробный период на этом компьютере уже был зарегистрирован.");
            if(code=="trial_expired") return LanguageManager.T("Семидневный пробный период завершён.");
            return string.IsNullOrEmpty(fallback)?LanguageManager.T("Сервер лицензирования отклонил запрос."):fallback;
        }
        /// <summary>
        /// Gives a lowercase 64-digit SHA-256 of the UTF-8 PEM text behind a fixed prefix. A
        /// regenerated key pair yields a new device id.
        /// </summary>
        private static string DeviceId(string publicKey){ using(SHA256 sha=SHA256.Create()) return "pelmevia-device-"+Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(publicKey))).ToLowerInvariant(); }
        /// <summary>
        /// Prefers MachineGuid from the 64-bit registry view, so a 32-bit process reads the same
        /// value as a 64-bit one. It falls back to the default view, then to the machine name.
        /// </summary>
        private static string StableTrialDeviceId()
        {
            // Не хранится в файлах обновляемого приложения и одинаков для любого
            // его обновления, но различает Windows-установки на одном ПК/RDP-хосте.
            string source="";
            try { using(Microsoft.Win32.RegistryKey hklm=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64)) using(Microsoft.Win32.RegistryKey key=hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if(key!=null) source=Convert.ToString(key.GetValue("MachineGuid")); } catch {}
            if(string.IsNullOrWhiteSpace(source)) try { using(Microsoft.Win32.RegistryKey key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) if(key!=null) source=Convert.ToString(key.GetValue("MachineGuid")); } catch {}
            // The machine value is trimmed and joined to a fixed suffix before hashing, so the raw
            // machine identifier is not what gets sent.
            string material=(string.IsNullOrWhiteSpace(source)?Environment.MachineName:source.Trim())+"|PelmeVia.AdminSuite.Trial.v1";
            using(SHA256 sha=SHA256.Create()) return "pelmevia-trial-device-"+Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        }
        /// <summary>
        /// Expects the key as base64 of DER PKCS#8, the form CreateState stores. It signs with RSA
        /// over SHA-256 and returns the result as unpadded base64url.
        /// </summary>
        private static string Sign(string privateKeyPkcs8,string value)
        {
            AsymmetricKeyParameter key=PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKeyPkcs8)); ISigner signer=SignerUtilities.GetSigner("SHA256withRSA");
            byte[] data=Encoding.ASCII.GetBytes(value); signer.Init(true,key); signer.BlockUpdate(data,0,data.Length); return Base64Url(signer.GenerateSignature());
        }
        /// <summary>
        /// For example "+/8=" becomes "-_8": padding dropped, then the URL-safe characters swapped
        /// in.
        /// </summary>
        internal static string Base64Url(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+','-').Replace('/','_'); }
        /// <summary>
        /// Restores padding to a multiple of four. A 6-character input gets (4-2)%4 = 2 '=' signs
        /// and an 8-character input gets none.
        /// </summary>
        internal static byte[] Base64UrlDecode(string value) { string item=value.Replace('-','+').Replace('_','/'); item+=new string('=',(4-item.Length%4)%4); return Convert.FromBase64String(item); }
        /// <summary>
        /// BitConverter gives uppercase digits, so callers lowercase the result where the server
        /// expects lowercase.
        /// </summary>
        internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-",""); }
    }
    /// <summary>
    /// Key generation and token parsing, shared by activation and update code through LicenseState.
    /// </summary>
    internal static class LicenseCrypto
    {
        /// <summary>
        /// Generates a 2048-bit RSA pair. The private key is kept as base64 DER for Sign, and the
        /// public key as PEM for the server and DeviceId. The token map ignores case, so product
        /// ids differing only in case share a token.
        /// </summary>
        public static LicenseState CreateState()
        {
            RsaKeyPairGenerator generator=new RsaKeyPairGenerator(); generator.Init(new KeyGenerationParameters(new SecureRandom(),2048));
            AsymmetricCipherKeyPair pair=generator.GenerateKeyPair(); byte[] privateKey=PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded(); byte[] publicKey=SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded();
            return new LicenseState{ PrivateKeyPkcs8=Convert.ToBase64String(privateKey), PublicKeyPem=Pem("PUBLIC KEY",publicKey), Tokens=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase) };
        }
        /// <summary>
        /// Returns true only when the three-part token's signature verifies, issuer and audience
        /// match, and nbf is not in the future. Any exception, such as a missing exp or nbf claim
        /// or bad base64, gives false.
        /// </summary>
        public static bool ValidateToken(string token,string productId,string issuer,string publicKeyPem,out DateTime expiresUtc,out DateTime? licenseExpiresUtc)
        {
            expiresUtc=DateTime.MinValue; licenseExpiresUtc=null;
            try
            {
                string[] parts=token.Split('.'); if(parts.Length!=3) return false;
                var reader=new PemReader(new StringReader(publicKeyPem)); AsymmetricKeyParameter key=reader.ReadObject() as AsymmetricKeyParameter; if(key==null) return false;
                // The signature covers the first two parts as sent, the header and payload with
                // their dot, not the decoded JSON.
                ISigner verifier=SignerUtilities.GetSigner("SHA256withRSA"); byte[] data=Encoding.ASCII.GetBytes(parts[0]+"."+parts[1]); verifier.Init(false,key); verifier.BlockUpdate(data,0,data.Length); if(!verifier.VerifySignature(LicenseApiClient.Base64UrlDecode(parts[2]))) return false;
                string payloadJson=Encoding.UTF8.GetString(LicenseApiClient.Base64UrlDecode(parts[1])); var serializer=new JavaScriptSerializer(); var payload=serializer.DeserializeObject(payloadJson) as Dictionary<string,object>; if(payload==null) return false;
                string actualIssuer=LicenseApiClient.Text(payload,"iss").TrimEnd('/'); if(!string.Equals(actualIssuer,issuer.TrimEnd('/'),StringComparison.OrdinalIgnoreCase)) return false; if(!string.Equals(LicenseApiClient.Text(payload,"aud"),productId,StringComparison.OrdinalIgnoreCase)) return false;
                // exp = 86400 gives 1970-01-02 00:00 UTC. The expiry is only handed back to the
                // caller. The not-before check allows five minutes of clock skew, and expiresUtc
                // is already set if that check fails.
                long exp=Convert.ToInt64(payload["exp"]); long nbf=Convert.ToInt64(payload["nbf"]); DateTime epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc); expiresUtc=epoch.AddSeconds(exp); if(epoch.AddSeconds(nbf)>DateTime.UtcNow.AddMinutes(5)) return false;
                // license_valid_until is optional. A missing or unparsable value leaves
                // licenseExpiresUtc null while the token still counts as valid.
                string licenseValidUntil=LicenseApiClient.Text(payload,"license_valid_until"); DateTime licenseExpires; if(!string.IsNullOrEmpty(licenseValidUntil)&&DateTime.TryParse(licenseValidUntil,null,System.Globalization.DateTimeStyles.AdjustToUniversal,out licenseExpires)) licenseExpiresUtc=licenseExpires.ToUniversalTime(); return true;
            }catch{return false;}
        }
        /// <summary>
        /// Reads one claim without checking the signature, so results suit display or lookup only.
        /// Any malformed token gives "".
        /// </summary>
        public static string TokenClaim(string token,string claim)
        {
            try{string[] parts=(token==null?"":token).Split('.'); if(parts.Length!=3) return ""; string json=Encoding.UTF8.GetString(LicenseApiClient.Base64UrlDecode(parts[1])); var serializer=new JavaScriptSerializer(); var payload=serializer.DeserializeObject(json) as Dictionary<string,object>; return payload==null?"":LicenseApiClient.Text(payload,claim);}catch{return "";}
        }
        /// <summary>
        /// Wraps base64 at 64 characters with \n endings. For example, 294 bytes make 392
        /// characters, written as six full lines and one of 8.
        /// </summary>
        private static string Pem(string title,byte[] value)
        {
            string text=Convert.ToBase64String(value); StringBuilder result=new StringBuilder(); result.Append("-----BEGIN ").Append(title).Append("-----\n");
            for(int index=0;index<text.Length;index+=64) result.Append(text.Substring(index,Math.Min(64,text.Length-index))).Append('\n');
            result.Append("-----END ").Append(title).Append("-----\n"); return result.ToString();
        }
    }
    /// <summary>
    /// Runs at most one update check per product and edition in each process, in the background,
    /// and reports through message boxes.
    /// </summary>
    internal static class UpdateClient
    {
        /// <summary>
        /// Guards StartedChecks and also serializes writes to the diagnostic log.
        /// </summary>
        private static readonly object CheckLock=new object();
        /// <summary>
        /// Keys are never removed, so a failed or declined check is not retried until the process
        /// restarts.
        /// </summary>
        private static readonly HashSet<string> StartedChecks=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static void Check(string productId,string edition,string productName,LicenseConfiguration configuration,LicenseApiClient api,LicenseStateStore store,LicenseState state,bool licenseRequired)
        {
            string key=productId+":"+edition;
            lock(CheckLock) { if(!StartedChecks.Add(key)) return; }
            // The work runs on a thread-pool thread, so the dialogs it shows are not owned by any
            // application window.
            ThreadPool.QueueUserWorkItem(delegate { CheckCore(productId,edition,productName,configuration,api,store,state,licenseRequired); });
        }
        private static void CheckCore(string productId,string edition,string productName,LicenseConfiguration configuration,LicenseApiClient api,LicenseStateStore store,LicenseState state,bool licenseRequired)
        {
            // stage and operationPath record where a failure happened, for the log and the warning
            // dialog.
            string stage="request-update"; string operationPath=string.Empty;
            try
            {
                // When a license is required but no token is stored for this product, the check
                // quietly does nothing. Otherwise token stays "" and the request is sent without
                // one.
                string checkKey=productId+":"+edition; string token=""; if(licenseRequired&&!state.Tokens.TryGetValue(productId,out token)) return;
                string version=GetApplicationVersion(Assembly.GetEntryAssembly()); string architecture=Environment.Is64BitProcess?"x64":"x86";
                // The check time is saved in round-trip "o" format before looking at the answer,
                // so it is recorded even when no update is offered.
                var response=api.GetUpdate(productId,edition,version,configuration.Channel,architecture,token); state.LastUpdateChecks[checkKey]=DateTime.UtcNow.ToString("o"); stage="save-check-state"; operationPath=store.StatePath; store.Save(state); object updateAvailable; if(!response.TryGetValue("update_available",out updateAvailable)||!Convert.ToBoolean(updateAvailable)) return;
                var release=response["release"] as Dictionary<string,object>; if(release==null) throw new InvalidOperationException("Некорректное описание обновления.");
                // The release key is trusted on first use and saved. After that the server's key
                // must match the saved one, ignoring CR characters and outer whitespace, or the
                // update is blocked.
                stage="read-release-key"; operationPath=string.Empty; string serverReleaseKey=api.GetReleasePublicKey(); if(string.IsNullOrEmpty(state.ReleasePublicKeyPem)){ state.ReleasePublicKeyPem=serverReleaseKey; stage="save-release-key"; operationPath=store.StatePath; store.Save(state); }
                else if(!SameKey(state.ReleasePublicKeyPem,serverReleaseKey)) throw new InvalidOperationException("Публичный ключ обновлений неожиданно изменился. Обновление заблокировано.");
                // The signed manifest is checked before the user is asked, so the dialog shows
                // only verified version and file details.
                stage="verify-manifest"; operationPath=string.Empty; VerifyManifest(release,state.ReleasePublicKeyPem,productId,edition,architecture);
                string notes=LicenseApiClient.Text(release,"notes"); DialogResult answer=MessageBox.Show("Доступна версия "+LicenseApiClient.Text(release,"version")+" приложения "+productName+".\r\n\r\n"+notes+"\r\n\r\nСкачать обновление?",productName+" — обновление",MessageBoxButtons.YesNo,MessageBoxIcon.Information); if(answer!=DialogResult.Yes) return;
                // Path.GetFileName drops any directory part of the server's file name, keeping the
                // download inside the per-product folder.
                string filename=Path.GetFileName(LicenseApiClient.Text(release,"filename")); string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelmeVia","Updates",productId,edition);
                // A leftover .partial file from an earlier attempt is deleted so the download
                // starts clean.
                stage="prepare-download"; operationPath=folder; Directory.CreateDirectory(folder); string output=Path.Combine(folder,filename); string temporary=output+".partial"; operationPath=temporary; if(File.Exists(temporary)) File.Delete(temporary);
                stage="download-update"; api.Download(LicenseApiClient.Text(release,"download_url"),token,temporary);
                stage="verify-package"; VerifyPackage(temporary,release);
                // The file gets its final name only after size, hash and signature all pass,
                // replacing any earlier copy.
                stage="save-package"; operationPath=output; if(File.Exists(output)) File.Delete(output); File.Move(temporary,output);
                // For pelmevia-remote the install wizard takes over. If it does not start, the
                // generic message below is shown instead.
                if(string.Equals(productId,"pelmevia-remote",StringComparison.OrdinalIgnoreCase) && PelmeVia.Remote.UpdateInstallBridge.StartWizard(output,LicenseApiClient.Text(release,"sha256"),edition)) return;
                // Opens Explorer with the saved package selected.
                MessageBox.Show("Обновление проверено и сохранено:\r\n"+output+"\r\n\r\nЗакройте приложение и установите или распакуйте новую версию.",productName,MessageBoxButtons.OK,MessageBoxIcon.Information); Process.Start("explorer.exe","/select,\""+output+"\"");
            }
            catch(LicenseServerException caught) { WriteDiagnostic(productId,edition,stage,operationPath,caught); }
            catch(Exception caught)
            { string log=WriteDiagnostic(productId,edition,stage,operationPath,caught); MessageBox.Show("Проверка обновления не выполнена. Работа программы доступна."+"\r\n"+"Этап: "+stage+"\r\n"+"Код: "+caught.HResult.ToString("X8")+(string.IsNullOrEmpty(operationPath)?string.Empty:"\r\n"+"Путь: "+operationPath)+(string.IsNullOrEmpty(log)?"\r\n"+"Не удалось сохранить журнал.":"\r\n"+"Журнал для администратора: "+log),productName,MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Writes one line per failure and returns the log path, or "" if writing failed. Only the
        /// exception type and HResult are written, not its message.
        /// </summary>
        internal static string WriteDiagnostic(string productId,string edition,string stage,string operationPath,Exception error)
        {
            try
            {
                string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelmeVia","Updates","Diagnostics");
                Directory.CreateDirectory(folder);
                string path=Path.Combine(folder,"updates.log");
                lock(CheckLock)
                {
                    // Above 1 MiB the log moves to updates.log.1, replacing any older backup, so
                    // at most about two files are kept.
                    if(File.Exists(path)&&new FileInfo(path).Length>1048576L)
                    {
                        string rotated=path+".1";
                        if(File.Exists(rotated)) File.Delete(rotated);
                        File.Move(path,rotated);
                    }
                    string version=GetApplicationVersion(Assembly.GetEntryAssembly());
                    string line=DateTime.UtcNow.ToString("o")+" Product="+productId+" Edition="+edition+" Version="+version+" OS="+Environment.OSVersion+" CLR="+Environment.Version+" Stage="+stage+" Path="+operationPath+" Error="+error.GetType().FullName+" HResult="+error.HResult.ToString("X8");
                    // CR and LF are replaced with spaces so each entry stays on one line even if a
                    // value carries a line break.
                    File.AppendAllText(path,line.Replace("\r"," ").Replace("\n"," ")+Environment.NewLine,Encoding.UTF8);
                }
                return path;
            }
            catch { return string.Empty; }
        }
        internal static string GetApplicationVersion(Assembly application)
        {
            Version parsed;
            string fileVersion=FileVersionInfo.GetVersionInfo(application.Location).FileVersion;
            if(Version.TryParse(fileVersion,out parsed)) return parsed.ToString();
            parsed=application.GetName().Version; return parsed==null?"0.0.0":parsed.ToString();
        }
        /// <summary>
        /// Checks the signature over the raw decoded payload bytes, then requires the signed JSON
        /// to agree with the unsigned release fields. This stops the server response from changing
        /// the file, hash or version after signing.
        /// </summary>
        private static void VerifyManifest(Dictionary<string,object> release,string publicKeyPem,string productId,string edition,string architecture)
        {
            byte[] payload=LicenseApiClient.Base64UrlDecode(LicenseApiClient.Text(release,"payload")); byte[] signature=LicenseApiClient.Base64UrlDecode(LicenseApiClient.Text(release,"signature"));
            AsymmetricKeyParameter key=new PemReader(new StringReader(publicKeyPem)).ReadObject() as AsymmetricKeyParameter; if(key==null) throw new InvalidOperationException("Некорректный публичный ключ обновлений.");
            ISigner verifier=SignerUtilities.GetSigner("SHA256withRSA"); verifier.Init(false,key); verifier.BlockUpdate(payload,0,payload.Length); if(!verifier.VerifySignature(signature)) throw new InvalidOperationException("Подпись обновления недействительна.");
            // String comparisons here are exact and case-sensitive. Architecture may be the
            // running one or "any".
            var serializer=new JavaScriptSerializer(); var value=serializer.DeserializeObject(Encoding.UTF8.GetString(payload)) as Dictionary<string,object>; if(value==null || LicenseApiClient.Text(value,"product_id")!=productId || LicenseApiClient.Text(value,"edition")!=edition || (LicenseApiClient.Text(value,"architecture")!=architecture && LicenseApiClient.Text(value,"architecture")!="any") || LicenseApiClient.Text(value,"sha256")!=LicenseApiClient.Text(release,"sha256") || LicenseApiClient.Text(value,"filename")!=LicenseApiClient.Text(release,"filename") || LicenseApiClient.Text(value,"version")!=LicenseApiClient.Text(release,"version")) throw new InvalidOperationException("Подписанное описание обновления не совпадает с ответом сервера.");
        }
        private static void VerifyPackage(string path,Dictionary<string,object> release)
        {
            // Size is checked first as a cheap test before hashing the whole file. A missing
            // "size" entry throws and ends up in CheckCore's general handler.
            long expected=Convert.ToInt64(release["size"]); FileInfo info=new FileInfo(path); if(info.Length!=expected) throw new InvalidOperationException("Размер загруженного файла не совпадает.");
            string actual; using(FileStream stream=File.OpenRead(path)) using(SHA256 sha=SHA256.Create()) actual=LicenseApiClient.Hex(sha.ComputeHash(stream)).ToLowerInvariant(); if(!string.Equals(actual,LicenseApiClient.Text(release,"sha256"),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Контрольная сумма загруженного файла не совпадает.");
            // Only .exe and .msi packages also need a valid Windows Authenticode signature. Other
            // extensions rely on size and hash alone. The extension is the release file's, since
            // path still carries the ".partial" download name.
            string extension=Path.GetExtension(LicenseApiClient.Text(release,"filename")).ToLowerInvariant(); if((extension==".exe"||extension==".msi")&&!AuthenticodeVerifier.IsTrusted(path)) throw new InvalidOperationException("Цифровая подпись исполняемого файла не прошла проверку Windows.");
        }
        /// <summary>
        /// Treats keys that differ only in CR characters or surrounding whitespace as the same, so
        /// CRLF and LF PEM text compare equal.
        /// </summary>
        private static bool SameKey(string left,string right)
        {
            return string.Equals((left??"").Replace("\r","").Trim(),(right??"").Replace("\r","").Trim(),StringComparison.Ordinal);
        }
    }
    /// <summary>
    /// Calls WinVerifyTrust through P/Invoke to check a file's Authenticode signature.
    /// </summary>
    internal static class AuthenticodeVerifier
    {
        /// <summary>
        /// The class layout mirrors the native structure. The path is copied to unmanaged memory,
        /// which Dispose frees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        private sealed class WINTRUST_FILE_INFO : IDisposable
        {
            public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)); public IntPtr pcwszFilePath; public IntPtr hFile=IntPtr.Zero; public IntPtr pgKnownSubject=IntPtr.Zero;
            public WINTRUST_FILE_INFO(string path) { pcwszFilePath=Marshal.StringToCoTaskMemUni(path); }
            public void Dispose() { if(pcwszFilePath!=IntPtr.Zero) { Marshal.FreeCoTaskMem(pcwszFilePath); pcwszFilePath=IntPtr.Zero; } }
        }
        /// <summary>
        /// The native structure refers to the file info through pFile, a separate unmanaged copy.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        private sealed class WINTRUST_DATA : IDisposable
        {
            public int cbStruct=Marshal.SizeOf(typeof(WINTRUST_DATA)); public IntPtr pPolicyCallbackData=IntPtr.Zero; public IntPtr pSIPClientData=IntPtr.Zero; public int dwUIChoice=2; public int fdwRevocationChecks=0; public int dwUnionChoice=1; public IntPtr pFile; public int dwStateAction=0; public IntPtr hWVTStateData=IntPtr.Zero; public IntPtr pwszURLReference=IntPtr.Zero; public int dwProvFlags=0x00000010; public int dwUIContext=0;
            /// <summary>
            /// The copy holds the same path pointer as the managed object, so the file info must
            /// not be disposed until the native call returns.
            /// </summary>
            public WINTRUST_DATA(WINTRUST_FILE_INFO file) { pFile=Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO))); Marshal.StructureToPtr(file,pFile,false); }
            public void Dispose() { if(pFile!=IntPtr.Zero) { Marshal.FreeCoTaskMem(pFile); pFile=IntPtr.Zero; } }
        }
        [DllImport("wintrust.dll",ExactSpelling=true,SetLastError=true,CharSet=CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd,[MarshalAs(UnmanagedType.LPStruct)] Guid action,WINTRUST_DATA data);
        private static readonly Guid ActionGenericVerifyV2=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// A return value of 0 means the signature checked out. Any other code, including a missing
        /// or invalid signature, gives false. Both unmanaged buffers are freed in the finally
        /// block, even if the call throws.
        /// </summary>
        public static bool IsTrusted(string path)
        {
            WINTRUST_FILE_INFO file=new WINTRUST_FILE_INFO(path); WINTRUST_DATA data=new WINTRUST_DATA(file);
            try { return WinVerifyTrust(IntPtr.Zero,ActionGenericVerifyV2,data)==0; }
            finally { data.Dispose(); file.Dispose(); }
        }
    }
        
}

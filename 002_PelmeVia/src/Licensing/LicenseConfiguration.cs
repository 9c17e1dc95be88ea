/*
 * Reads the release's licensing settings from a JSON file beside the executable, and defines the
 * plain data types the licensing code passes around: persisted machine state, offer text,
 * activation input and a server error that carries a code. Load starts from built-in defaults,
 * overrides them key by key from the file, and fails with one wrapped exception if the file exists
 * but cannot be read or parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelmeVia.Licensing
{
    /// <summary>Non-secret platform configuration shipped with a product release.</summary>
    public sealed class LicenseConfiguration
    {
        public string ServerUrl = "https://licensing-server.example:7443";

        /// <summary>SHA-256 of the public certificate presented by the licensing service.</summary>
        public string CertificateSha256 = "";

        public string Channel = "stable";

        public static LicenseConfiguration Load()
        {
            var result = new LicenseConfiguration();
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string file = Path.Combine(directory, "PelmeVia.License.json");
            // A missing file is not an error; the defaults are returned unchanged.
            if (!File.Exists(file)) return result;
            try
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var value = serializer.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                // JSON that parses to something other than an object, such as an array or a bare
                // string, also yields the defaults.
                if (value == null) return result;
                // Trailing slashes are trimmed, so a value ending in "//" loses both slashes.
                result.ServerUrl = Read(value, "server_url", result.ServerUrl).TrimEnd('/');
                // The pin is stored in normalized form, so "ab:cd ef" becomes "ABCDEF".
                result.CertificateSha256 = NormalizeHash(Read(value, "certificate_sha256", ""));
                result.Channel = Read(value, "channel", "stable");
                return result;
            }
            catch (Exception exception)
            {
                // Any read or parse failure is rethrown as one InvalidOperationException whose
                // message names the file and which keeps the original as its inner exception.
                throw new InvalidOperationException(
                    "Файл PelmeVia.License.json повреждён: " + exception.Message, exception);
            }
        }

        static string Read(
            Dictionary<string, object> value,
            string key,
            string fallback)
        {
            object selected;
            // A missing key and an explicit JSON null both give the fallback; other values go
            // through Convert.ToString, so a number such as 5 comes back as "5".
            if (!value.TryGetValue(key, out selected) || selected == null) return fallback;
            return Convert.ToString(selected);
        }

        internal static string NormalizeHash(string value)
        {
            // Only colons and spaces are removed here, while the transport's NormalizePin also
            // removes hyphens.
            return (value ?? "").Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();
        }
    }

    /// <summary>Protected machine-bound licensing state stored in %ProgramData%.</summary>
    [Serializable]
    sealed class LicenseState
    {
        public string ActivationId;
        public string LicenseId;
        public string PrivateKeyPkcs8;
        public string PublicKeyPem;
        public string ServerPublicKeyPem;
        public string ReleasePublicKeyPem;
        public string TrialId;
        public string TrialStartedUtc;
        public string TrialExpiresUtc;
        public string OwnerType;
        public string LicenseeName;
        public string LicenseeEmail;
        public string AcceptedOfferVersion;
        public string AcceptedOfferSha256;
        /// <summary>
        /// Both dictionaries compare keys ignoring case; after deserialization they can be null,
        /// and LicenseStateStore.Load replaces them with empty ones.
        /// </summary>
        public Dictionary<string, string> LastUpdateChecks =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Tokens =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    sealed class OfferInfo
    {
        public string Version;
        public string Sha256;
        public string Text;
    }

    sealed class ActivationInput
    {
        public string OwnerType;
        public string LicenseeName;
        public string Email;
        public string LicenseKey;
    }

    sealed class LicenseServerException : Exception
    {
        public readonly string ErrorCode;
        /// <summary>
        /// A null code becomes "server_error", so ErrorCode is never null.
        /// </summary>
        public LicenseServerException(string code, string message)
            : base(message) { ErrorCode = code ?? "server_error"; }
    }
}

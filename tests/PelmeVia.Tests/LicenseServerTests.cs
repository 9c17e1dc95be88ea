/*
 * Runs the licensing code of both editions against a local Python licence server that StandIn
 * starts for each test. The server prints its URL and certificate hash and logs every request to a
 * file that the tests read back. Admin gate tests run LicenseGate.Ensure on the test thread, while
 * a WinForms timer fills ActivationForm and dismisses message boxes, collecting their texts. API
 * tests call LicenseApiClient directly, including with a wrong certificate pin. Update tests run
 * the User edition's free update check against a release zip put in the server's releases folder,
 * optionally spoiled with --tamper, and compare the downloaded file byte for byte.
 */
extern alias User;
extern alias Admin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using AdminLicensing = Admin::PelmeVia.Licensing;
using UserLicensing = User::PelmeVia.Licensing;

namespace PelmeVia.Tests
{
    /// <summary>The licence gate and the update check against stubs/license_server.py.</summary>
    public class LicenseServerTests
    {
        /// <summary>
        /// Owns the python3 process and a temp root holding state, releases and requests.log;
        /// Dispose stops the process and removes the root and the PelmeVia.License.json in the test
        /// binaries folder.
        /// </summary>
        sealed class StandIn : IDisposable
        {
            readonly Process process;
            public readonly string Root = Path.Combine(Path.GetTempPath(), "pelmevia-license-test-" + Guid.NewGuid().ToString("N"));
            public readonly string Url, Pin;
            public string Releases { get { return Path.Combine(Root, "releases"); } }
            /// <summary>
            /// Returns "" until the first request is logged, so length comparisons work before any
            /// traffic.
            /// </summary>
            public string Requests { get { string log = Path.Combine(Root, "requests.log"); return File.Exists(log) ? File.ReadAllText(log) : ""; } }
            static string Json { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelmeVia.License.json"); } }

            /// <summary>
            /// options is appended to the command line as given, for example "--tamper sha256".
            /// </summary>
            public StandIn(string options = "")
            {
                Directory.CreateDirectory(Releases);
                string script = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(script, "stubs", "license_server.py"))) script = Path.GetDirectoryName(script.TrimEnd('/', '\\'));
                // Paths are quoted in case they contain spaces; the trailing separator is trimmed
                // because a backslash just before a closing quote would be read as an escaped
                // quote.
                var info = new ProcessStartInfo("python3", "\"" + Path.Combine(script, "stubs", "license_server.py") + "\" --state \"" + Root + "/state\" --releases \"" + Releases +
                    "\" --log \"" + Root + "/requests.log\" --license-json \"" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "\" " + options)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                process = Process.Start(info);
                // stderr is read asynchronously and discarded, so a full stderr pipe cannot stall
                // the script while stdout is read line by line below.
                process.ErrorDataReceived += delegate { };
                process.BeginErrorReadLine();
                // Reads stdout until the line "ready"; a null line means the process ended before
                // it was ready.
                for (string line; (line = process.StandardOutput.ReadLine()) != "ready";)
                {
                    if (line == null) throw new InvalidOperationException("The licence server stand-in did not start.");
                    // 11 and 19 are the lengths of the prefixes "server_url=" and
                    // "certificate_sha256=", so only the values are kept.
                    if (line.StartsWith("server_url=")) Url = line.Substring(11);
                    if (line.StartsWith("certificate_sha256=")) Pin = line.Substring(19);
                }
            }

            public void Dispose()
            {
                // Kill throws if the process has already exited; that case is ignored so that
                // cleanup continues.
                try { process.Kill(); process.WaitForExit(5000); } catch { }
                process.Dispose();
                File.Delete(Json);
                try { Directory.Delete(Root, true); } catch { }
            }
        }

        /// <summary>
        /// Walks the whole control tree depth first, parent before children, because Controls holds
        /// only direct children.
        /// </summary>
        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls) { yield return child; foreach (Control item in All(child)) yield return item; }
        }

        /// <summary>
        /// Reads the message text from the private field msgbox_text by reflection; if that field
        /// does not exist it falls back to the form's Text.
        /// </summary>
        static string MessageText(Form box)
        {
            FieldInfo field = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? box.Text : (string)field.GetValue(box);
        }

        /// <summary>Runs the gate on this thread; a timer fills the activation dialog and closes the message boxes.</summary>
        static bool RunGate(Action<Form> fill, List<string> messages)
        {
            // Each form is handled once, because the timer fires every 100 ms while a dialog stays
            // open; invisible forms are skipped so that they are handled once they are shown.
            var handled = new HashSet<Form>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!form.Visible || !handled.Add(form)) continue;
                        if (form is AdminLicensing.ActivationForm) fill(form);
                        else if (form.GetType().Name == "MessageBoxForm") { messages.Add(MessageText(form)); form.DialogResult = DialogResult.OK; }
                    }
                };
                timer.Start();
                // Ensure blocks in modal loops on this thread, and the timer ticks inside them;
                // the timer is disposed only after Ensure returns its result.
                return AdminLicensing.LicenseGate.Ensure("pelmevia-remote", "PelmeVia Remote", "full");
            }
        }

        /// <summary>
        /// Depends on the control order: the first TextBox gets the company name, the second the
        /// e-mail, and every check box on the dialog is ticked.
        /// </summary>
        static void FillOwner(Form form)
        {
            var boxes = All(form).OfType<TextBox>().ToList();
            boxes[0].Text = "ООО Проверка"; boxes[1].Text = "admin@example.test";
            foreach (CheckBox box in All(form).OfType<CheckBox>()) box.Checked = true;
        }

        /// <summary>
        /// Finds the button by its exact caption, so a caption change breaks the test; First throws
        /// if no button matches.
        /// </summary>
        static void Click(Form form, string text) { All(form).OfType<Button>().First(b => b.Text == text).PerformClick(); }

        /// <summary>
        /// Both the trial and a key are refused with 403 and Ensure returns false. "public-key"
        /// missing from the log shows that after the refusals the gate never asked for the server's
        /// key.
        /// </summary>
        [Fact]
        public void AdminGateShowsTheOfferAndNeverPassesOnTrialOrKey()
        {
            using (var server = new StandIn())
            {
                var messages = new List<string>();
                Assert.False(RunGate(form => { FillOwner(form); Click(form, "Начать пробный период (7 дней)"); }, messages));
                Assert.False(RunGate(form =>
                {
                    FillOwner(form); Click(form, "Перейти к вводу ключа");
                    All(form).OfType<TextBox>().Last().Text = "ABCDE-FGHIJ-KLMNO-PQRST"; Click(form, "Активировать");
                }, messages));
                // One message per refusal, in the order the two gate runs happened.
                Assert.Equal(new[] { "Пробный период не предоставлен: стенд сервера лицензирования не выдаёт пробных лицензий.",
                    "Активация отклонена: стенд сервера лицензирования не выдаёт лицензий." }, messages);
                string requests = server.Requests;
                Assert.Contains("\"/api/v1/trial\", \"status\": 403", requests);
                Assert.Contains("\"/api/v1/activate\", \"status\": 403", requests);
                Assert.DoesNotContain("public-key", requests);
            }
        }

        [Fact]
        public void RefreshIsRefusedAndAWrongCertificatePinSendsNothing()
        {
            using (var server = new StandIn())
            {
                // A fresh state with an activation id the server does not know, so Refresh must be
                // refused.
                var state = UserLicensing.LicenseCrypto.CreateState();
                state.ActivationId = "activation-1";
                var api = new UserLicensing.LicenseApiClient(UserLicensing.LicenseConfiguration.Load());
                // The server's error code and text come through on LicenseServerException as
                // ErrorCode and Message.
                var refused = Assert.Throws<UserLicensing.LicenseServerException>(() => api.Refresh("pelmevia-remote", state));
                Assert.Equal("activation_unknown", refused.ErrorCode);
                Assert.Equal("Активация не найдена на стенде сервера лицензирования.", refused.Message);
                Assert.Equal("public_key_unavailable", Assert.Throws<UserLicensing.LicenseServerException>(() => api.GetServerPublicKey()).ErrorCode);
                // The log length before the call with the wrong pin; it must not grow.
                int seen = server.Requests.Length;
                // 64 characters is the length of a SHA-256 hex digest, so the pin has a valid form
                // and only its value differs from the server's certificate.
                var wrong = new UserLicensing.LicenseApiClient(new UserLicensing.LicenseConfiguration { ServerUrl = server.Url, CertificateSha256 = new string('A', 64) });
                // The pin mismatch surfaces as network_error, and the unchanged log shows that no
                // request reached the server.
                Assert.Equal("network_error", Assert.Throws<UserLicensing.LicenseServerException>(() => wrong.GetOffer()).ErrorCode);
                Assert.Equal(seen, server.Requests.Length);
            }
        }

        /// <summary>
        /// Runs the User edition's free update check for a release in the stand-in's folder and
        /// answers its message boxes ("Да" to the offer); returns their texts once it is quiet.
        /// A product other than pelmevia-remote keeps the check from starting the wizard, which
        /// would update the test folder itself.
        /// </summary>
        static List<string> CheckUpdate(string tamper, string product, out string saved, string extension = ".zip")
        {
            // xunit runs the tests in an AppDomain without an entry assembly, from which UpdateClient
            // reads the running version: the User exe becomes the entry through its own
            // --cleanup-rdp helper mode, which returns once the (absent) file and credential are gone.
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(UserLicensing.LicenseGate).Assembly.Location,
                    new[] { "--cleanup-rdp", "-", Path.Combine(Path.GetTempPath(), "pelmevia-none.rdp"), "0" });
            var messages = new List<string>();
            // XDG_DATA_HOME is pointed at a fresh folder, so the download lands under
            // data/PelmeVia/Updates/product/user; the old value, even null, is restored in
            // finally.
            string data = Path.Combine(Path.GetTempPath(), "pelmevia-update-test-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                using (var server = new StandIn(tamper == null ? "" : "--tamper " + tamper))
                {
                    // For example "pelmevia-test-good-user-1.4.9.0.zip"; the version in the name
                    // is what the offer reports.
                    string filename = product + "-user-1.4.9.0" + extension;
                    // A zip holding one entry named like the User exe; the saved copy is later
                    // compared byte for byte with this file.
                    using (var zip = ZipFile.Open(Path.Combine(server.Releases, filename), ZipArchiveMode.Create))
                        using (var writer = new StreamWriter(zip.CreateEntry("PelmeVia.Remote.User.exe").Open())) writer.Write("новая версия");
                    // Boxes from the check are not answered through a timer here; they are found
                    // by polling Application.OpenForms below.
                    UserLicensing.LicenseGate.CheckFreeUpdates(product, "PelmeVia Remote User", "user");
                    var handled = new HashSet<Form>();
                    // The wait ends 20 s after the start if no box appears, or 2 s after the
                    // latest box.
                    DateTime quiet = DateTime.UtcNow.AddSeconds(20);
                    while (DateTime.UtcNow < quiet)
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        {
                            if (form.GetType().Name != "MessageBoxForm" || !form.Visible || !handled.Add(form)) continue;
                            string text = MessageText(form);
                            messages.Add(text);
                            // The answer is set through BeginInvoke so it runs on the thread that
                            // owns the box; the download offer gets Yes, every other box gets OK.
                            form.BeginInvoke((MethodInvoker)delegate { form.DialogResult = text.Contains("Скачать обновление?") ? DialogResult.Yes : DialogResult.OK; });
                            quiet = DateTime.UtcNow.AddSeconds(2);
                        }
                        Thread.Sleep(100);
                    }
                    string output = Path.Combine(data, "PelmeVia", "Updates", product, "user", filename);
                    // saved is the path only if the file exists and matches the release byte for
                    // byte, otherwise null.
                    saved = File.Exists(output) && File.ReadAllBytes(output).SequenceEqual(File.ReadAllBytes(Path.Combine(server.Releases, filename))) ? output : null;
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                try { Directory.Delete(data, true); } catch { }
            }
            return messages;
        }

        [Fact]
        public void FreeUpdateCheckOffersDownloadsAndVerifiesANewerRelease()
        {
            string saved;
            var messages = CheckUpdate(null, "pelmevia-test-good", out saved);
            Assert.NotNull(saved);
            Assert.StartsWith("Доступна версия 1.4.9.0 приложения PelmeVia Remote User.", messages[0]);
            Assert.StartsWith("Обновление проверено и сохранено:", messages[1]);
        }

        [Theory]
        [InlineData("signature", "verify-manifest")]
        [InlineData("size", "verify-package")]
        [InlineData("sha256", "verify-package")]
        [InlineData(null, "verify-package", ".exe")] // unsigned: refused by the signature check
        public void FreeUpdateCheckRefusesASpoiledRelease(string tamper, string stage, string extension = ".zip")
        {
            // Each case uses its own product name, such as "pelmevia-test-size", and with no
            // tamper the unsigned .exe uses "pelmevia-test-unsigned".
            string saved;
            var messages = CheckUpdate(tamper, "pelmevia-test-" + (tamper ?? "unsigned"), out saved, extension);
            Assert.Null(saved);
            // The failure box names the stage that refused the release, so each tamper mode is
            // tied to the check that must catch it.
            Assert.Contains(messages, text => text.StartsWith("Проверка обновления не выполнена.") && text.Contains("Этап: " + stage));
        }
    }
}

/*
 * Decides at startup whether the product may run. It loads saved license state and accepts a
 * still-valid signed token or refreshes it. Otherwise it shows an offer and activation dialog that
 * either starts a trial or activates a key with the server. Every path that returns true first
 * verifies a token's signature and expiry against the stored server public key, saves state
 * through the store and runs the update check. Server and other errors are shown in a message box
 * and become false instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace PelmeVia.Licensing
{
    public static class LicenseGate
    {
        /// <summary>
        /// Passes "standard" as the edition, which only reaches the update check.
        /// </summary>
        public static bool Ensure(string productId, string productName)
        {
            return Ensure(productId, productName, "standard");
        }

        public static bool Ensure(string productId, string productName, string edition)
        {
            // Language setup runs before any dialog or translated message can appear, including
            // those shown from the catch blocks.
            LanguageManager.Initialize();
            try
            {
                LicenseConfiguration configuration = LicenseConfiguration.Load();
                LicenseApiClient api = new LicenseApiClient(configuration);
                // State is kept per store name, not per product: "lsadmin" has its own store and
                // every other product id shares "admin-suite", so one state can hold tokens for
                // several products.
                LicenseStateStore store = CreateStore(productId);
                LicenseState state = store.Load();
                // Saved state that passes TryExisting skips the offer entirely; a null state or a
                // failed check falls through to the activation dialog.
                if (state != null && TryExisting(productId, productName, configuration, api, store, state))
                {
                    UpdateClient.Check(productId, edition, productName, configuration, api, store, state, true);
                    return true;
                }

                OfferInfo offer;
                try
                {
                    // The offer is fetched before any dialog so its version and hash can be
                    // compared with what was accepted earlier; if it cannot be fetched, the method
                    // returns false.
                    offer = api.GetOffer();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Не удалось получить лицензионную оферту с сервера " +
                                    configuration.ServerUrl + ".\r\n\r\n" + ex.Message,
                                    productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                ActivationInput input = null;
                bool startTrial = false;
                DateTime trialExpires;
                // True only when a trial was recorded and its stored expiry parses and is at or
                // before now; an unparseable expiry makes it false.
                bool startupTrialAcceptanceValid = state != null &&
                    !string.IsNullOrEmpty(state.TrialId) &&
                    DateTime.TryParse(state.TrialExpiresUtc, null,
                        DateTimeStyles.AdjustToUniversal, out trialExpires) &&
                    trialExpires.ToUniversalTime() <= DateTime.UtcNow;
                // When that holds, the user already accepted this exact offer (same version, hash
                // compared case-insensitively) and owner, name and email are on record, only a key
                // is asked for and the stored identity is reused.
                bool keyOnlyRenewal = startupTrialAcceptanceValid &&
                    state.AcceptedOfferVersion == offer.Version &&
                    string.Equals(state.AcceptedOfferSha256, offer.Sha256, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(state.OwnerType) &&
                    !string.IsNullOrEmpty(state.LicenseeName) &&
                    !string.IsNullOrEmpty(state.LicenseeEmail);

                if (keyOnlyRenewal)
                {
                    using (KeyOnlyActivationForm keyForm = new KeyOnlyActivationForm(
                        productName, "Для дальнейшего запуска приложения требуется действующая лицензия."))
                    {
                        if (keyForm.ShowDialog() != DialogResult.OK) return false;
                        input = new ActivationInput
                        {
                            OwnerType = state.OwnerType,
                            LicenseeName = state.LicenseeName,
                            Email = state.LicenseeEmail,
                            LicenseKey = keyForm.LicenseKey
                        };
                    }
                }
                else
                {
                    using (ActivationForm form = new ActivationForm(productName, offer))
                    {
                        if (form.ShowDialog() != DialogResult.OK) return false;
                        // The full form returns identity, key and whether a trial was chosen
                        // instead of a key.
                        input = form.InputValue;
                        startTrial = form.StartTrialRequested;
                    }
                }
                // First run has no state, so fresh state is created before acceptance details are
                // written into it.
                if (state == null) state = LicenseCrypto.CreateState();
                // Acceptance is written to state in memory here but persisted only by store.Save
                // below, so a failed activation leaves the stored state unchanged.
                SaveAcceptance(state, offer, input);

                Dictionary<string, object> result;
                string token;
                if (startTrial)
                {
                    result = api.StartTrial(productId, state, offer, input);
                    // These trial fields are what TryExisting later reads to decide whether a
                    // recorded trial can be renewed.
                    state.TrialId = LicenseApiClient.Text(result, "trial_id");
                    state.TrialStartedUtc = LicenseApiClient.Text(result, "trial_started_at");
                    state.TrialExpiresUtc = LicenseApiClient.Text(result, "trial_expires_at");
                    token = LicenseApiClient.Text(result, "trial_token");
                }
                else
                {
                    result = api.Activate(productId, state, offer, input);
                    // The key is cleared from the input as soon as the activation request has been
                    // sent.
                    input.LicenseKey = null;
                    state.ActivationId = LicenseApiClient.Text(result, "activation_id");
                    // A paid activation drops trial data and every token in this store, including
                    // other products', so only the new license token remains.
                    state.TrialId = null; state.TrialStartedUtc = null; state.TrialExpiresUtc = null;
                    state.Tokens.Clear();
                    token = LicenseApiClient.Text(result, "license_token");
                }
                // The server public key is fetched and stored after each activation or trial
                // start; later startups verify tokens with it.
                state.ServerPublicKeyPem = api.GetServerPublicKey();
                state.Tokens[productId] = token;
                state.LicenseId = LicenseCrypto.TokenClaim(token, "license_id");
                DateTime expires;
                DateTime? renewBeforeUtc;
                // A token that fails verification or is already expired throws before anything is
                // saved; the generic catch below shows it and returns false.
                if (!LicenseCrypto.ValidateToken(token, productId, configuration.ServerUrl,
                    state.ServerPublicKeyPem, out expires, out renewBeforeUtc) || expires <= DateTime.UtcNow)
                    throw new InvalidOperationException(LanguageManager.T("Подпись полученной лицензии не прошла проверку."));
                store.Save(state);
                if (startTrial)
                    MessageBox.Show(LanguageManager.T("Пробный период активирован. Полный функционал доступен в течение 7 дней.") +
                        "\r\n\r\n" + LanguageManager.T("Дата окончания:") + " " + expires.ToLocalTime().ToString("g"),
                        productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The last argument is true here and false in CheckFreeUpdates.
                UpdateClient.Check(productId, edition, productName, configuration, api, store, state, true);
                return true;
            }
            catch (LicenseServerException ex)
            {
                MessageBox.Show(ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка лицензирования: " + ex.Message, productName,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }


        public static void CheckFreeUpdates(string productId, string productName, string edition)
        {
            try
            {
                LicenseConfiguration configuration = LicenseConfiguration.Load();
                LicenseApiClient api = new LicenseApiClient(configuration);
                // Uses a separate store keyed by product and edition, with an empty state when
                // none exists, so this path never requires a license.
                LicenseStateStore store = LicenseStateStore.ForFreeUpdates(productId, edition, null);
                LicenseState state = store.Load();
                if (state == null) state = new LicenseState();
                UpdateClient.Check(productId, edition, productName, configuration, api, store, state, false);
            }
            catch (Exception updateEx)
            {
                // Failures only go to the diagnostic log; the caller is never interrupted.
                UpdateClient.WriteDiagnostic(productId, edition, "initialize-update-check", string.Empty, updateEx);
            }
        }


        /// <summary>
        /// Order of checks: a valid trial token counts only while unexpired; a recorded trial asks
        /// the server for a fresh trial token; a license token more than three days from expiry is
        /// accepted as is; otherwise a refresh is tried, falling back to the cached token while it
        /// is unexpired.
        /// </summary>
        private static bool TryExisting(string productId, string productName, LicenseConfiguration configuration,
            LicenseApiClient api, LicenseStateStore store, LicenseState state)
        {
            string token;
            DateTime expires = DateTime.MinValue; DateTime? renewBeforeUtc = null;
            // Valid only if a token for this product exists, a public key is stored and the token
            // verifies; expires and renewBeforeUtc keep their defaults otherwise.
            bool valid = state.Tokens.TryGetValue(productId, out token) &&
                         !string.IsNullOrEmpty(state.ServerPublicKeyPem) &&
                         LicenseCrypto.ValidateToken(token, productId, configuration.ServerUrl,
                                                     state.ServerPublicKeyPem, out expires, out renewBeforeUtc);
            bool trialToken = valid && string.Equals(LicenseCrypto.TokenClaim(token, "typ"), "pelmevia-trial", StringComparison.OrdinalIgnoreCase);
            // A trial token is never refreshed here: it passes while unexpired and fails
            // afterwards, sending the user to the dialog.
            if (trialToken) return expires > DateTime.UtcNow;
            // Reached when the token is not a valid trial token but a trial is recorded, for
            // example when the trial token is missing or fails verification.
            if (!string.IsNullOrEmpty(state.TrialId))
            {
                DateTime trialExpires;
                bool trialActive = DateTime.TryParse(state.TrialExpiresUtc, null,
                    DateTimeStyles.AdjustToUniversal, out trialExpires) && trialExpires.ToUniversalTime() > DateTime.UtcNow;
                if (!trialActive || string.IsNullOrEmpty(state.OwnerType) || string.IsNullOrEmpty(state.AcceptedOfferSha256))
                    return false;
                try
                {
                    // The offer is rebuilt from the stored version and hash with empty text, so
                    // the trial request repeats the earlier acceptance without fetching the offer
                    // again.
                    OfferInfo offer = new OfferInfo { Version = state.AcceptedOfferVersion, Sha256 = state.AcceptedOfferSha256, Text = "" };
                    ActivationInput input = new ActivationInput { OwnerType = state.OwnerType, LicenseeName = state.LicenseeName, Email = state.LicenseeEmail };
                    Dictionary<string, object> response = api.StartTrial(productId, state, offer, input);
                    string refreshed = LicenseApiClient.Text(response, "trial_token");
                    if (string.IsNullOrEmpty(state.ServerPublicKeyPem)) state.ServerPublicKeyPem = api.GetServerPublicKey();
                    if (!LicenseCrypto.ValidateToken(refreshed, productId, configuration.ServerUrl,
                        state.ServerPublicKeyPem, out expires, out renewBeforeUtc) || expires <= DateTime.UtcNow)
                        return false;
                    state.Tokens[productId] = refreshed;
                    state.TrialExpiresUtc = LicenseApiClient.Text(response, "trial_expires_at", state.TrialExpiresUtc);
                    store.Save(state);
                    return true;
                }
                catch { return false; }
            }
            // Fills in the license id from the token claim for states saved without one, saving
            // only when a value was found.
            if (valid && string.IsNullOrEmpty(state.LicenseId))
            {
                state.LicenseId = LicenseCrypto.TokenClaim(token, "license_id");
                if (!string.IsNullOrEmpty(state.LicenseId)) store.Save(state);
            }
            // Example: a token expiring in five days passes here without contacting the server;
            // one expiring in two days goes on to refresh.
            if (valid && expires > DateTime.UtcNow.AddDays(3)) return true;
            try
            {
                string refreshed = api.Refresh(productId, state);
                if (string.IsNullOrEmpty(state.ServerPublicKeyPem)) state.ServerPublicKeyPem = api.GetServerPublicKey();
                if (!LicenseCrypto.ValidateToken(refreshed, productId, configuration.ServerUrl,
                    state.ServerPublicKeyPem, out expires, out renewBeforeUtc) || expires <= DateTime.UtcNow)
                    return false;
                state.Tokens[productId] = refreshed;
                store.Save(state);
                return true;
            }
            catch (LicenseServerException serverEx)
            {
                // The server rejected the refresh but the cached token has not expired, so running
                // continues until then.
                if (valid && expires > DateTime.UtcNow) return true;
                // The renewal form appears when the renew-before time has passed or the server
                // reports "license_not_valid"; other server errors get a plain warning. Both deny
                // the run.
                bool keyRenewalRequired = (renewBeforeUtc.HasValue && renewBeforeUtc.Value <= DateTime.UtcNow) ||
                    serverEx.ErrorCode == "license_not_valid";
                if (keyRenewalRequired)
                {
                    using (RenewalForm form = new RenewalForm(productName, state.LicenseId, state.ActivationId,
                        renewBeforeUtc, serverEx.Message)) form.ShowDialog();
                    return false;
                }
                MessageBox.Show(serverEx.Message + "\r\n\r\nРабочие функции недоступны до успешной проверки лицензии.",
                    "Проверка лицензии", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch { return valid && expires > DateTime.UtcNow; }
        }

        /// <summary>
        /// Key-only renewal in Ensure and trial renewal in TryExisting later rely on these stored
        /// identity and offer fields.
        /// </summary>
        private static void SaveAcceptance(LicenseState state, OfferInfo offer, ActivationInput input)
        {
            state.OwnerType = input.OwnerType;
            state.LicenseeName = input.LicenseeName;
            state.LicenseeEmail = input.Email;
            state.AcceptedOfferVersion = offer.Version;
            state.AcceptedOfferSha256 = offer.Sha256;
        }


        /// <summary>
        /// Empty string when no token is stored or any step throws.
        /// </summary>
        public static string CurrentClaim(string productId, string claim)
        {
            try
            {
                string token = CurrentToken(productId);
                return string.IsNullOrEmpty(token) ? string.Empty : LicenseCrypto.TokenClaim(token, claim);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Reads state from disk on every call; returns empty when the state, its token map or this
        /// product's entry is missing, or loading throws.
        /// </summary>
        public static string CurrentToken(string productId)
        {
            try
            {
                LicenseState state = CreateStore(productId).Load();
                string token;
                return state != null && state.Tokens != null && state.Tokens.TryGetValue(productId, out token) ? token : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Matches "lsadmin" case-insensitively; all other ids map to "admin-suite".
        /// </summary>
        private static LicenseStateStore CreateStore(string productId)
        {
            return new LicenseStateStore(string.Equals(productId, "lsadmin",
                StringComparison.OrdinalIgnoreCase)
                ? "lsadmin"
                : "admin-suite");
        }
    }
}

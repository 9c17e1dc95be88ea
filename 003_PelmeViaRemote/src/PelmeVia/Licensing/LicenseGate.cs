/*
 * Decides whether a licensed product may start, and runs the update check. Ensure loads the
 * configuration and the product's saved state, then first tries TryExisting. That path reuses a
 * stored token, re-requests a trial, or refreshes the licence. If it fails, Ensure fetches the
 * offer, shows a key-only or full activation dialogue, and calls StartTrial or Activate. It
 * validates the returned token's signature and expiry before saving the state. Every failure
 * becomes a message box and a false result. CurrentToken and CurrentClaim only read the saved
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using PelmeVia.Remote;

namespace PelmeVia.Licensing
{
    public static class LicenseGate
    {
        /// <summary>
        /// Passes "standard" as the edition to the full overload.
        /// </summary>
        public static bool Ensure(string productId, string productName)
        {
            return Ensure(productId, productName, "standard");
        }

        public static bool Ensure(string productId, string productName, string edition)
        {
            // Called first, so it runs before any form or LanguageManager.T lookup below.
            LanguageManager.Initialize();
            try
            {
                var configuration = LicenseConfiguration.Load();
                var api = new LicenseApiClient(configuration);
                var store = CreateStore(productId);
                var state = store.Load();
                // When the stored state is accepted, no offer or dialogue is shown, but the update
                // check still runs.
                if (state != null && TryExisting(productId, productName, configuration, api, store, state))
                {
                    UpdateClient.Check(productId, edition, productName, configuration, api, store, state, true);
                    return true;
                }
                OfferInfo offer;
                // A failed offer fetch returns false here, so the outer catch blocks never see it.
                try { offer = api.GetOffer(); }
                catch (Exception ex)
                {
                    MessageBox.Show("Не удалось получить лицензионную оферту с сервера " + configuration.ServerUrl + ".\r\n\r\n" + ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                ActivationInput input = null;
                bool trialRequested = false;
                DateTime parsedTrialUtc;
                // Counts as expired only when a TrialId exists and its stored expiry parses to a
                // time at or before now. An unparsable date falls through to the full activation
                // form.
                bool trialExpired = state != null && !string.IsNullOrEmpty(state.TrialId)
                    && DateTime.TryParse(state.TrialExpiresUtc, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out parsedTrialUtc)
                    && parsedTrialUtc.ToUniversalTime() <= DateTime.UtcNow;
                // The licence key alone is asked for only after an expired trial whose accepted
                // offer still matches the server's. The version must match exactly and the hash
                // ignoring case, with owner type, name and email all stored. A changed offer sends
                // the user back through the full ActivationForm.
                bool keyOnly = trialExpired && state != null
                    && string.Equals(state.AcceptedOfferVersion, offer.Version, StringComparison.Ordinal)
                    && string.Equals(state.AcceptedOfferSha256, offer.Sha256, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(state.OwnerType)
                    && !string.IsNullOrEmpty(state.LicenseeName)
                    && !string.IsNullOrEmpty(state.LicenseeEmail);
                if (keyOnly)
                {
                    using (var form = new KeyOnlyActivationForm(productName, "Для дальнейшего запуска приложения требуется действующая лицензия."))
                    {
                        if (form.ShowDialog() != DialogResult.OK) return false;
                        // Reuses the stored licensee details, and trialRequested stays false, so
                        // this path always goes to Activate.
                        input = new ActivationInput { OwnerType = state.OwnerType, LicenseeName = state.LicenseeName, Email = state.LicenseeEmail, LicenseKey = form.LicenseKey };
                    }
                }
                else
                {
                using (var form = new ActivationForm(productName, offer))
                {
                    if (form.ShowDialog() != DialogResult.OK) return false;
                    input = form.InputValue;
                    trialRequested = form.StartTrialRequested;
                }
                }
                // A new state is created only after a dialogue returned OK, so cancelling on first
                // run builds nothing.
                if (state == null) state = LicenseCrypto.CreateState();
                // Acceptance is copied into the in-memory state only. It is written to disk at
                // store.Save, after the token has been validated.
                SaveAcceptance(state, offer, input);
                Dictionary<string, object> result;
                string token;
                if (trialRequested)
                {
                    result = api.StartTrial(productId, state, offer, input);
                    state.TrialId = LicenseApiClient.Text(result, "trial_id");
                    state.TrialStartedUtc = LicenseApiClient.Text(result, "trial_started_at");
                    state.TrialExpiresUtc = LicenseApiClient.Text(result, "trial_expires_at");
                    token = LicenseApiClient.Text(result, "trial_token");
                }
                else
                {
                    result = api.Activate(productId, state, offer, input);
                    // The key is cleared from the input once the activation call has returned.
                    input.LicenseKey = null;
                    state.ActivationId = LicenseApiClient.Text(result, "activation_id");
                    // A paid activation drops the trial fields and every stored token, including
                    // those of other products sharing this store. Only the new token for productId
                    // is added back below.
                    state.TrialId = null;
                    state.TrialStartedUtc = null;
                    state.TrialExpiresUtc = null;
                    state.Tokens.Clear();
                    token = LicenseApiClient.Text(result, "license_token");
                }
                // The public key is fetched fresh after each activation or trial and stored.
                // TryExisting later checks saved tokens against it.
                state.ServerPublicKeyPem = api.GetServerPublicKey();
                state.Tokens[productId] = token;
                state.LicenseId = LicenseCrypto.TokenClaim(token, "license_id");
                DateTime expiresAt;
                DateTime? serverTime;
                // The token must validate for this product, server URL and key, and must not
                // already be expired. Otherwise the generic catch reports the error and the state
                // is not saved.
                if (!LicenseCrypto.ValidateToken(token, productId, configuration.ServerUrl, state.ServerPublicKeyPem, out expiresAt, out serverTime) || expiresAt <= DateTime.UtcNow)
                    throw new InvalidOperationException(LanguageManager.T("Подпись полученной лицензии не прошла проверку."));
                store.Save(state);
                if (trialRequested)
                    MessageBox.Show(LanguageManager.T("Пробный период активирован. Полный функционал доступен в течение 7 дней.") + "\r\n\r\n" + LanguageManager.T("Дата окончания:") + " " + expiresAt.ToLocalTime().ToString("g"), productName, MessageBoxButtons.OK, MessageBoxIcon.Information);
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
                MessageBox.Show("Ошибка лицензирования: " + ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Uses the separate free-update store, and an empty LicenseState when none is saved. The
        /// last Check argument is false here, unlike the true passed by Ensure. Failures are only
        /// logged through WriteDiagnostic.
        /// </summary>
        public static void CheckFreeUpdates(string productId, string productName, string edition)
        {
            // A free application must never open a licence activation dialogue.
            try
            {
                var configuration = LicenseConfiguration.Load();
                var api = new LicenseApiClient(configuration);
                var store = LicenseStateStore.ForFreeUpdates(productId, edition);
                var state = store.Load();
                if (state == null) state = new LicenseState();
                UpdateClient.Check(productId, edition, productName, configuration, api, store, state, false);
            }
            catch (Exception exception)
            {
                UpdateClient.WriteDiagnostic(productId, edition, "initialize-update-check", string.Empty, exception);
            }
        }

        /// <summary>
        /// Returns true when the saved state can be used without any activation dialogue. It checks
        /// a valid trial token first, then a stored trial id, then the licence token with refresh.
        /// A false result makes Ensure show the offer dialogues.
        /// </summary>
        private static bool TryExisting(string productId, string productName, LicenseConfiguration configuration, LicenseApiClient api, LicenseStateStore store, LicenseState state)
        {
            string token;
            DateTime expiresAt = DateTime.MinValue;
            DateTime? serverTime = null;
            // Requires a token for this product, a stored server key and a passing signature
            // check. Without a token, expiresAt stays MinValue.
            bool valid = state.Tokens.TryGetValue(productId, out token) && !string.IsNullOrEmpty(state.ServerPublicKeyPem)
                && LicenseCrypto.ValidateToken(token, productId, configuration.ServerUrl, state.ServerPublicKeyPem, out expiresAt, out serverTime);
            // A validly signed trial token is never refreshed. The result is simply whether it is
            // still unexpired.
            bool wasTrial = valid && string.Equals(LicenseCrypto.TokenClaim(token, "typ"), "pelmevia-trial", StringComparison.OrdinalIgnoreCase);
            if (wasTrial) return expiresAt > DateTime.UtcNow;
            DateTime parsedTrialUtc;
            // A trial id without a usable trial token asks the server to start the trial again. It
            // rebuilds the offer from the stored version and hash, with empty text, and uses the
            // stored licensee details.
            if (!string.IsNullOrEmpty(state.TrialId))
            {
                bool trialActive = DateTime.TryParse(state.TrialExpiresUtc, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out parsedTrialUtc)
                    && parsedTrialUtc.ToUniversalTime() > DateTime.UtcNow;
                // The stored expiry must still be in the future, and owner type and offer hash
                // must be present.
                if (!trialActive || string.IsNullOrEmpty(state.OwnerType) || string.IsNullOrEmpty(state.AcceptedOfferSha256))
                    return false;
                try
                {
                    var storedOffer = new OfferInfo { Version = state.AcceptedOfferVersion, Sha256 = state.AcceptedOfferSha256, Text = string.Empty };
                    var storedInput = new ActivationInput { OwnerType = state.OwnerType, LicenseeName = state.LicenseeName, Email = state.LicenseeEmail };
                    var start = api.StartTrial(productId, state, storedOffer, storedInput);
                    string trialToken = LicenseApiClient.Text(start, "trial_token");
                    if (string.IsNullOrEmpty(state.ServerPublicKeyPem)) state.ServerPublicKeyPem = api.GetServerPublicKey();
                    if (!LicenseCrypto.ValidateToken(trialToken, productId, configuration.ServerUrl, state.ServerPublicKeyPem, out expiresAt, out serverTime) || expiresAt <= DateTime.UtcNow)
                        return false;
                    state.Tokens[productId] = trialToken;
                    state.TrialExpiresUtc = LicenseApiClient.Text(start, "trial_expires_at", state.TrialExpiresUtc);
                    store.Save(state);
                    return true;
                }
                catch { return false; }
            }
            // Backfills LicenseId from the token claim, saving only when the claim is non-empty.
            if (valid && string.IsNullOrEmpty(state.LicenseId))
            {
                state.LicenseId = LicenseCrypto.TokenClaim(token, "license_id");
                if (!string.IsNullOrEmpty(state.LicenseId)) store.Save(state);
            }
            // Refresh is skipped while more than three days remain. For example, a token expiring
            // in ten days returns true here, while one expiring in two days goes on to Refresh.
            if (valid && expiresAt > DateTime.UtcNow.AddDays(3.0)) return true;
            try
            {
                string newToken = api.Refresh(productId, state);
                if (string.IsNullOrEmpty(state.ServerPublicKeyPem)) state.ServerPublicKeyPem = api.GetServerPublicKey();
                // A refreshed token replaces the stored one only if it validates and is unexpired.
                // Otherwise the old token stays and the result is false.
                if (!LicenseCrypto.ValidateToken(newToken, productId, configuration.ServerUrl, state.ServerPublicKeyPem, out expiresAt, out serverTime) || expiresAt <= DateTime.UtcNow) return false;
                state.Tokens[productId] = newToken;
                store.Save(state);
                return true;
            }
            catch (LicenseServerException ex)
            {
                // A server refusal is tolerated while the current token is still valid and
                // unexpired, such as the two-day case above.
                if (valid && expiresAt > DateTime.UtcNow) return true;
                // serverTime comes from the last ValidateToken call that ran. A time at or before
                // now, or the "license_not_valid" code, opens the renewal form instead of the
                // plain warning. Both paths return false.
                bool renewalNeeded = (serverTime.HasValue && serverTime.Value <= DateTime.UtcNow) || ex.ErrorCode == "license_not_valid";
                if (renewalNeeded)
                {
                    using (var renewal = new RenewalForm(productName, state.LicenseId, state.ActivationId, serverTime, ex.Message)) renewal.ShowDialog();
                }
                else MessageBox.Show(ex.Message + "\r\n\r\nРабочие функции недоступны до успешной проверки лицензии.", "Проверка лицензии", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch { return valid && expiresAt > DateTime.UtcNow; }
        }

        private static void SaveAcceptance(LicenseState state, OfferInfo offer, ActivationInput input)
        {
            state.OwnerType = input.OwnerType;
            state.LicenseeName = input.LicenseeName;
            state.LicenseeEmail = input.Email;
            state.AcceptedOfferVersion = offer.Version;
            state.AcceptedOfferSha256 = offer.Sha256;
        }

        /// <summary>
        /// Returns an empty string when no token is stored or reading the claim throws.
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
        /// Reads the saved state on each call, with no server request and no signature check. Any
        /// failure gives an empty string.
        /// </summary>
        public static string CurrentToken(string productId)
        {
            try
            {
                var state = CreateStore(productId).Load();
                string token;
                return state != null && state.Tokens != null && state.Tokens.TryGetValue(productId, out token) ? token : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static LicenseStateStore CreateStore(string productId)
        {
            // Compares ignoring case: "lsadmin" has its own store, and every other product id
            // shares "admin-suite".
            return new LicenseStateStore(string.Equals(productId, "lsadmin", StringComparison.OrdinalIgnoreCase) ? "lsadmin" : "admin-suite");
        }
    }
}

/*
 * Decides whether the product is licensed, in trial or expired, and issues and checks offline
 * license keys. Keys and the trial record are both signed by ComputeSignature, a truncated
 * HMAC-SHA256 over the payload, and compared with FixedTimeEquals. EvaluateStatus checks
 * license.key first and, if there is no valid key, falls back to trial.dat, creating it on first
 * run. GetStatus caches that result for five minutes under a lock, and Activate and Deactivate
 * prime or drop the cache. The internal overloads take the data directory and current time as
 * arguments, while the public ones pass the LocalAppData folder and DateTime.UtcNow.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlAssistant.Core.Licensing
{
    /// <summary>
    /// Offline license-key manager for commercial distribution (trial: 14 days).
    ///
    /// Key format:  SQLA-&lt;LICENSEE&gt;-&lt;EXPIRY&gt;-&lt;SIG&gt;
    ///   LICENSEE = 1-16 chars [A-Z0-9] identifying the licensee (or "USER")
    ///   EXPIRY   = yyyyMMdd or PERPETUAL
    ///   SIG      = first 8 hex chars of HMAC-SHA256("&lt;LICENSEE&gt;-&lt;EXPIRY&gt;", embedded secret)
    ///
    /// Trial state: first-run UTC date is recorded in %LocalAppData%\SqlAssistant\trial.dat with an HMAC
    /// signature; tampering with the stored date without the signature key is detected and treated as an
    /// expired state.
    /// </summary>
    public sealed class LicenseInfo
    {
        /// <summary>
        /// State alone drives IsActive and the choice of StatusText message.
        /// </summary>
        public LicenseState State { get; set; }

        /// <summary>Valid license key: expiry date (end of day, UTC) or null for perpetual.</summary>
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>
        /// int.MaxValue for a perpetual key, 0 for expired states, and otherwise at least 1 for an
        /// active trial or a dated key.
        /// </summary>
        public int DaysRemaining { get; set; }

        public string Licensee { get; set; } = string.Empty;

        /// <summary>
        /// Any state other than Licensed or Trial counts as inactive.
        /// </summary>
        public bool IsActive => State == LicenseState.Licensed || State == LicenseState.Trial;

        /// <summary>
        /// Every state other than Trial and Licensed shows the expired text, and "day" is singular
        /// only when DaysRemaining is exactly 1.
        /// </summary>
        public string StatusText =>
            State switch
            {
                LicenseState.Trial => $"Trial active ({DaysRemaining} day{(DaysRemaining == 1 ? "" : "s")} remaining)",
                LicenseState.Licensed => ExpiresUtc == null
                    ? $"Licensed to {Licensee} (Perpetual)"
                    : $"Licensed to {Licensee} (Expires {ExpiresUtc:yyyy-MM-dd}, {DaysRemaining}d left)",
                _ => "Trial expired — enter a license key to continue"
            };
    }

    public static class LicenseManager
    {
        /// <summary>
        /// Added to the midnight that begins the trial start day, giving the end of the trial.
        /// </summary>
        public const int TrialDays = 14;
        private const string KeyPrefix = "SQLA";

        /// <summary>
        /// Key bytes for every HMAC in this class; changing them invalidates all issued keys and
        /// makes every existing trial.dat read as tampered, hence expired.
        /// </summary>
        private static readonly byte[] SigningSecret = Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_SIGNING_SECRET");

        /// <summary>
        /// Applied after upper-casing, so lowercase letters survive as capitals while hyphens,
        /// spaces and other symbols are removed.
        /// </summary>
        private static readonly Regex CodeSanitizer = new Regex(@"[^A-Z0-9]", RegexOptions.Compiled);

        // Cache to avoid hitting disk on every guard check during query execution.
        private static LicenseInfo? _cached;
        /// <summary>
        /// Set every time _cached is filled, and only read while _cached is not null.
        /// </summary>
        private static DateTime _cachedAtUtc;
        /// <summary>
        /// Guards _cached and _cachedAtUtc together, so a reader never sees a status paired with
        /// another status's time.
        /// </summary>
        private static readonly object Sync = new object();

        public static bool IsActive => GetStatus().IsActive;

        public static string DefaultDataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlAssistant");

        /// <summary>Current license status (valid key > active 14-day trial > expired). Cached for a few minutes.</summary>
        public static LicenseInfo GetStatus()
        {
            lock (Sync)
            {
                // Status cached at 10:00:00 is still returned at 10:04:59; from 10:05:00 it is
                // evaluated again.
                if (_cached != null && (DateTime.UtcNow - _cachedAtUtc).TotalMinutes < 5)
                {
                    return _cached;
                }

                // File reads and writes happen inside the lock, so concurrent callers wait for one
                // evaluation rather than each running their own.
                _cached = EvaluateStatus(DefaultDataDirectory, DateTime.UtcNow);
                _cachedAtUtc = DateTime.UtcNow;
                return _cached;
            }
        }

        /// <summary>Drops the cached status (e.g. after activate/deactivate).</summary>
        public static void InvalidateCache()
        {
            // The next GetStatus call then re-reads the data directory.
            lock (Sync)
            {
                _cached = null;
            }
        }

        /// <summary>Validates the key and persists it as license.key. Returns false with a user-facing message otherwise.</summary>
        public static bool Activate(string key, out string message)
        {
            // Uses the same directory that GetStatus reads, so a successful activation is seen
            // there.
            return Activate(key, DefaultDataDirectory, DateTime.UtcNow, out message);
        }

        internal static bool Activate(string key, string dataDir, DateTime utcNow, out string message)
        {
            // Validation comes before any file is written, so a rejected key leaves an existing
            // license.key untouched.
            if (!ValidateKey(key, utcNow, out var info, out var error))
            {
                message = error;
                return false;
            }

            Directory.CreateDirectory(dataDir);
            // The key is stored trimmed and upper-cased, the same normalization ValidateKey
            // applies, so the saved text validates the same way on reload.
            File.WriteAllText(Path.Combine(dataDir, "license.key"), key.Trim().ToUpperInvariant(), Encoding.UTF8);

            lock (Sync)
            {
                // Only the default directory's cache is primed; activating into another directory
                // leaves the process-wide status as it was.
                if (string.Equals(dataDir, DefaultDataDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    _cached = info;
                    _cachedAtUtc = utcNow;
                }
            }

            // On success the message is the new status text, for example "Licensed to AB12
            // (Perpetual)".
            message = info.StatusText;
            return true;
        }

        /// <summary>Removes a stored license key (returns to trial/expired).</summary>
        public static void Deactivate()
        {
            Deactivate(DefaultDataDirectory);
        }

        /// <summary>
        /// Only license.key is removed; trial.dat stays, so the status returns to the remaining
        /// trial or to expired.
        /// </summary>
        internal static void Deactivate(string dataDir)
        {
            var keyFile = Path.Combine(dataDir, "license.key");
            if (File.Exists(keyFile))
            {
                File.Delete(keyFile);
            }

            InvalidateCache();
        }

        // ---------------------------------------------------------------- key generation (admin/build use)

        /// <summary>Generates a license key for the given licensee (e.g. company code) and optional expiry (UTC end-of-day date).</summary>
        public static string GenerateKey(string licenseeCode, DateTime? expiresUtc = null)
        {
            // Sanitizing keeps the code free of hyphens, which the key format uses as separators;
            // for example "ab-12 x" becomes "AB12X".
            var code = CodeSanitizer.Replace((licenseeCode ?? string.Empty).ToUpperInvariant(), string.Empty);
            if (string.IsNullOrWhiteSpace(code))
            {
                // A code that is empty after sanitizing becomes USER, so the key always has a
                // licensee part.
                code = "USER";
            }

            if (code.Length > 16)
            {
                // Codes longer than 16 characters keep their first 16.
                code = code.Substring(0, 16);
            }

            // ToUniversalTime treats Local and Unspecified values as local time before the UTC
            // calendar date is taken; a missing expiry gives PERPETUAL.
            var expiryPart = expiresUtc.HasValue
                ? expiresUtc.Value.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : "PERPETUAL";

            // The signed payload is "CODE-EXPIRY", the same string that ValidateKey rebuilds from
            // the key's second and third parts.
            var sig = ComputeSignature(code + "-" + expiryPart);
            return $"{KeyPrefix}-{code}-{expiryPart}-{sig}";
        }

        // ---------------------------------------------------------------- validation/evaluation

        public static bool ValidateKey(string key, out LicenseInfo info, out string error)
        {
            return ValidateKey(key, DateTime.UtcNow, out info, out error);
        }

        internal static bool ValidateKey(string key, DateTime utcNow, out LicenseInfo info, out string error)
        {
            // Every failure path returns this Expired info with the error text.
            info = new LicenseInfo { State = LicenseState.Expired };

            if (string.IsNullOrWhiteSpace(key))
            {
                error = "Enter a license key.";
                return false;
            }

            // Upper-casing makes keys case-insensitive, which works because signatures are
            // upper-case hex; a key must split into exactly four hyphen-separated parts.
            var parts = key.Trim().ToUpperInvariant().Split('-');
            // Eight characters is the length of the four-byte hex signature; the expiry part is
            // only checked after the signature matches.
            if (parts.Length != 4 || parts[0] != KeyPrefix || string.IsNullOrWhiteSpace(parts[1]) || parts[3].Length != 8)
            {
                error = "Invalid license key format. Expected SQLA-<CODE>-<EXPIRY>-<SIG>.";
                return false;
            }

            var licensee = parts[1];
            var expiryPart = parts[2];
            var sig = parts[3];
            // The signature is checked before the expiry is parsed, so a key whose date text was
            // changed fails here.
            var expectedSig = ComputeSignature(licensee + "-" + expiryPart);
            if (!FixedTimeEquals(sig, expectedSig))
            {
                error = "Invalid license key signature.";
                return false;
            }

            DateTime? expiresUtc = null;
            var daysRemaining = int.MaxValue;
            // A perpetual key leaves expiresUtc null and daysRemaining at int.MaxValue.
            if (!string.Equals(expiryPart, "PERPETUAL", StringComparison.Ordinal))
            {
                if (!DateTime.TryParseExact(expiryPart, "yyyyMMdd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiry))
                {
                    error = "Invalid expiry date in license key.";
                    return false;
                }

                // Expiry date is inclusive: valid through end of that day (UTC).
                var endOfExpiryDayUtc = expiry.Date.AddDays(1).AddTicks(-1);
                // For expiry day D the key stays valid through D 23:59:59.9999999 UTC and fails
                // from the next midnight.
                if (utcNow > endOfExpiryDayUtc)
                {
                    error = $"License key expired on {expiry:yyyy-MM-dd}.";
                    return false;
                }

                expiresUtc = endOfExpiryDayUtc;
                // With 30 hours left, 1.25 days rounds up to 2; at the very last tick the result
                // is 0, which Max raises to 1.
                daysRemaining = Math.Max(1, (int)Math.Ceiling((endOfExpiryDayUtc - utcNow).TotalDays));
            }

            info = new LicenseInfo
            {
                State = LicenseState.Licensed,
                Licensee = licensee,
                ExpiresUtc = expiresUtc,
                DaysRemaining = daysRemaining
            };
            error = string.Empty;
            return true;
        }

        internal static LicenseInfo EvaluateStatus(string dataDir, DateTime utcNow)
        {
            try
            {
                var keyFile = Path.Combine(dataDir, "license.key");
                // A stored key that no longer validates, for example one that has expired, falls
                // through to the trial check instead of reporting the key error.
                if (File.Exists(keyFile))
                {
                    var storedKey = File.ReadAllText(keyFile, Encoding.UTF8).Trim();
                    if (ValidateKey(storedKey, utcNow, out var info, out _))
                    {
                        return info;
                    }
                }

                // The directory must exist before trial.dat can be created on first run.
                Directory.CreateDirectory(dataDir);
                var trialFile = Path.Combine(dataDir, "trial.dat");
                DateTime trialStart;
                if (File.Exists(trialFile))
                {
                    var content = File.ReadAllText(trialFile, Encoding.UTF8).Trim();
                    // trial.dat holds "yyyyMMdd|SIG", with SIG computed over "TRIAL-" plus the
                    // date; the file is accepted only if both fields parse and the signature
                    // matches.
                    var parts = content.Split('|');
                    if (parts.Length == 2 &&
                        DateTime.TryParseExact(parts[0], "yyyyMMdd", CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out trialStart) &&
                        FixedTimeEquals(parts[1], ComputeSignature("TRIAL-" + parts[0])))
                    {
                        // Valid signature: trial start date of record.
                    }
                    else
                    {
                        // Tampered or corrupted — treat as expired rather than silently resetting the trial.
                        return new LicenseInfo { State = LicenseState.Expired, DaysRemaining = 0 };
                    }
                }
                else
                {
                    // On first run the trial starts now, and today's UTC date is written together
                    // with its signature.
                    trialStart = utcNow; // first run: trial starts together with the recorded date
                    var startStr = utcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    File.WriteAllText(trialFile, startStr + "|" + ComputeSignature("TRIAL-" + startStr), Encoding.UTF8);
                }

                // The trial ends at midnight UTC, 14 days after the start day began, whatever the
                // time of first run.
                var trialEndsUtc = trialStart.Date.AddDays(TrialDays);
                if (utcNow <= trialEndsUtc)
                {
                    // Started on day D at 15:00 and checked at that moment, the trial has 13.375
                    // days left, which is shown as 14.
                    var daysRemaining = Math.Max(1, (int)Math.Ceiling((trialEndsUtc - utcNow).TotalDays));
                    return new LicenseInfo { State = LicenseState.Trial, ExpiresUtc = trialEndsUtc, DaysRemaining = daysRemaining };
                }

                return new LicenseInfo { State = LicenseState.Expired, DaysRemaining = 0 };
            }
            catch
            {
                // Unexpected environment issue (e.g. no access to user profile) — fail open with a basic trial.
                return new LicenseInfo { State = LicenseState.Trial, DaysRemaining = TrialDays };
            }
        }

        private static string ComputeSignature(string payload)
        {
            // The payload is hashed as UTF-8 bytes with the shared secret as the HMAC key.
            using var hmac = new HMACSHA256(SigningSecret);
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
            var sb = new StringBuilder(8);
            // Only the first 4 of the 32 hash bytes are used, each written as two upper-case hex
            // digits, giving 8 characters.
            for (var i = 0; i < 4; i++)
            {
                sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            // A length mismatch returns at once; the loop below needs equal lengths to index both
            // strings.
            if (a.Length != b.Length)
            {
                return false;
            }

            var diff = 0;
            for (var i = 0; i < a.Length; i++)
            {
                // Mismatches are OR-accumulated over every character, so the loop runs its full
                // length wherever the first difference is.
                diff |= a[i] ^ b[i];
            }

            return diff == 0;
        }
    }
}

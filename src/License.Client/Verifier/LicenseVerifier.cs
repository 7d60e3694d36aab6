/*
 * Checks a dash-separated license key offline and, if asked, against a license server.
 * VerifyLicense normalizes the key and splits it into eight segments. It then checks the app key
 * and the expiry date, recomputes an HMAC-SHA256 over the segments plus the normalized email, and
 * compares the first 12 hex characters with the last segment. Only after that does it probe the
 * server with IsLicenseServerReachable. If the server answers, it queries the status and activates
 * through LicenseOnlineVerifier, blocking on each async call. Every failure returns
 * LicenseVerificationResult.Invalid, and most online failures also show a WPF message box.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net.Http;

namespace License.Client.Verifier
{
    public class LicenseVerifier
    {
        /// <summary>
        /// This only checks for exactly eight digits, so eight digits that are not a real calendar
        /// date pass here and fail at TryParseExact below.
        /// </summary>
        private static readonly Regex DateRegex = new Regex(@"^\d{8}$", RegexOptions.Compiled);
        /// <summary>
        /// A key must split into exactly this many segments, and the last one must be the HMAC
        /// prefix of HmacLength characters.
        /// </summary>
        private const int ExpectedSegments = 8;
        private const int HmacLength = 12;

        /// <summary>
        /// Stored trimmed and compared case-insensitively with the first key segment.
        /// </summary>
        private readonly string _expectedAppKey;

        public LicenseVerifier(string expectedAppKey)
        {
            // Rejects null, empty or whitespace-only app keys at construction, so every verifier
            // has a usable expected key.
            if (string.IsNullOrWhiteSpace(expectedAppKey))
                throw new ArgumentException("expectedAppKey darf nicht leer sein.", nameof(expectedAppKey));
            _expectedAppKey = expectedAppKey.Trim();
        }

        public LicenseVerificationResult VerifyLicense(string licenseKey, string email = null, bool onlineCheck = true, string licenseServerUrl = null, string licenseServerApiKey = null)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) return LicenseVerificationResult.Invalid("Lizenzschlüssel ist leer.");

            // Normalizing first lets keys pasted across lines or with doubled dashes still split
            // correctly; for example, A--B becomes A-B.
            var normalized = NormalizeLicenseKey(licenseKey);
            var parts = normalized.Split('-');
            // Doubled dashes are gone after normalization, but a leading or trailing dash still
            // adds an empty segment and changes this count.
            if (parts.Length != ExpectedSegments)
                return LicenseVerificationResult.Invalid($"Ungültige Lizenzstruktur (Segmente: {parts.Length}/{ExpectedSegments}).");

            var appKeyPart = parts[0];
            var hardwareId = parts[1];
            var expirationDateStr = parts[2];
            var salt = parts[3];
            var licenseTypeHex = parts[4];
            var maxUserHex = parts[5];
            var counterSegment = parts[6];
            var providedHmac = parts[7];

            // The app key comparison ignores case, but the original appKeyPart text goes into both
            // the HMAC data and the HMAC key, so its case still affects the HMAC.
            if (!string.Equals(appKeyPart, _expectedAppKey, StringComparison.OrdinalIgnoreCase))
                return LicenseVerificationResult.Invalid($"Lizenz gehört nicht zu dieser Anwendung (erwartet: '{_expectedAppKey}', gefunden: '{appKeyPart}').");

            if (!DateRegex.IsMatch(expirationDateStr))
                return LicenseVerificationResult.Invalid("Ablaufdatum im falschen Format (erwartet: YYYYMMDD oder 00000000).");

            DateTime expirationDate = DateTime.MinValue;
            // A value of all zeros marks a key without expiry: parsing is skipped, and the result
            // later reports a null ExpirationDate.
            var isPermanent = string.Equals(expirationDateStr, "00000000", StringComparison.Ordinal);
            if (!isPermanent)
            {
                if (!DateTime.TryParseExact(expirationDateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expirationDate))
                    return LicenseVerificationResult.Invalid("Ungültiges Ablaufdatum.");

                // Only the UTC dates are compared, so a key stays valid through its whole expiry
                // day.
                if (expirationDate.Date < DateTime.UtcNow.Date)
                    return LicenseVerificationResult.Invalid("Die Lizenz ist abgelaufen.");
            }

            // Normalize email (can be empty)
            string email_normalized = (email ?? string.Empty).Trim().ToLowerInvariant();

            // Recompute data for HMAC: appKeyPart + hardwareId + expirationDateStr + salt + licenseTypeHex + maxUserHex + counterSegment + email
            var dataToHash = appKeyPart + hardwareId + expirationDateStr + salt + licenseTypeHex + maxUserHex + counterSegment + email_normalized;
            // The email is part of the signed data, so the same key checked with a different email
            // gives a different HMAC and fails.
            var expectedHmac = ComputeHmac(appKeyPart, dataToHash);
            // HMAC-SHA256 produces 64 hex characters, so this guard does not trip with the
            // ComputeHmac shown here.
            if (expectedHmac.Length < HmacLength) return LicenseVerificationResult.Invalid("Interner Fehler: HMAC-Länge unerwartet kurz.");

            // Only the first 12 hex characters (48 bits) are compared. The provided segment must
            // equal them exactly, not just start with them, though case is ignored.
            var expectedHmacShort = expectedHmac.Substring(0, HmacLength).ToUpperInvariant();
            var providedHmacShort = providedHmac;

            if (!string.Equals(expectedHmacShort, providedHmacShort, StringComparison.OrdinalIgnoreCase))
                return LicenseVerificationResult.Invalid("HMAC-Prüfung fehlgeschlagen.");

            bool isValidOnline = false;
            bool isActivated = false;
            int? activationCounter = null;
            int? maxActivations = null;

            // When onlineCheck is false, the else branch below fills in fixed values and the
            // server is never contacted.
            if (onlineCheck)
            {
                // If no license server configured/reachable, inform the user and skip online checks
                if (!IsLicenseServerReachable(licenseServerUrl, licenseServerApiKey))
                {
                    // Any exception while showing the box is swallowed. An unreachable server then
                    // still gives a valid result, with isValidOnline and isActivated left false.
                    try
                    {
                        System.Windows.MessageBox.Show("Lizenzserver nicht erreichbar — Online-Überprüfung wird übersprungen.", "Lizenzprüfung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // License server is available - ALWAYS do actual online verification, no caching!

                    // Use async verifier
                    try
                    {
                        // Non-empty arguments win and empty ones fall back to environment
                        // variables. The URL fallback matches the one IsLicenseServerReachable
                        // used for its probe.
                        var urlToUse = !string.IsNullOrWhiteSpace(licenseServerUrl) ? licenseServerUrl : System.Environment.GetEnvironmentVariable("LICENSE_SERVER_URL");
                        var apiKeyToUse = !string.IsNullOrWhiteSpace(licenseServerApiKey) ? licenseServerApiKey : System.Environment.GetEnvironmentVariable("LICENSE_SERVER_API_KEY");

                        using (var verifier = new LicenseOnlineVerifier(urlToUse, apiKeyToUse))
                        {
                            // First check license status
                            var statusTask = verifier.GetLicenseStatusAsync(licenseKey);
                            // GetAwaiter().GetResult() blocks the calling thread until the request
                            // ends and rethrows any exception unwrapped, which lands in the catch
                            // below.
                            var statusResult = statusTask.GetAwaiter().GetResult();

                            // A null status is treated as a connection problem, not as an invalid
                            // license.
                            if (statusResult == null)
                            {
                                var msg = "Lizenzüberprüfung fehlgeschlagen. Bitte überprüfen Sie Ihre Internetverbindung.";
                                System.Windows.MessageBox.Show(msg, "Lizenzprüfung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                return LicenseVerificationResult.Invalid(msg);
                            }

                            // Recorded before the check below, but an invalid status returns
                            // Invalid at once, so only true ever reaches the result.
                            isValidOnline = statusResult.IsValid;

                            // CRITICAL: Block if license is not valid
                            if (!statusResult.IsValid)
                            {
                                var msg = statusResult.Reason ?? "Lizenz ist nicht gültig";
                                System.Windows.MessageBox.Show(msg, "Lizenzprüfung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                return LicenseVerificationResult.Invalid(msg);
                            }

                            // ALWAYS activate license every time (this registers/validates the activation)
                            var activationTask = verifier.ActivateAsync(licenseKey);
                            // Activation runs only after the status reports valid, and it is
                            // repeated on every online verification.
                            var activationResult = activationTask.GetAwaiter().GetResult();

                            if (activationResult == null)
                            {
                                var msg = "Aktivierung fehlgeschlagen. Bitte überprüfen Sie Ihre Internetverbindung.";
                                System.Windows.MessageBox.Show(msg, "Lizenzaktivierung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                return LicenseVerificationResult.Invalid(msg);
                            }

                            // Always update activation counters
                            activationCounter = activationResult.ActivationCounter;
                            // The counters are copied before the success check, but a failed
                            // activation returns Invalid and discards them.
                            maxActivations = activationResult.MaxActivations;

                            // CRITICAL: Block if activation was not successful
                            if (string.Equals(activationResult.Activation, "successful", StringComparison.OrdinalIgnoreCase))
                            {
                                isActivated = true;
                            }
                            else
                            {
                                var msg = activationResult.Reason ?? "Aktivierung fehlgeschlagen";
                                System.Windows.MessageBox.Show(msg, "Lizenzaktivierung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                return LicenseVerificationResult.Invalid(msg);
                            }
                        }
                    }
                    catch
                    {
                        // Any exception in the online steps, whether from creating the verifier,
                        // the status call or the activation, ends in this single message.
                        var msg = "Aktivierung fehlgeschlagen. Bitte überprüfen Sie Ihre Internetverbindung und versuchen Sie es erneut.";
                        System.Windows.MessageBox.Show(msg, "Lizenzaktivierung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return LicenseVerificationResult.Invalid(msg);
                    }
                }
            }
            else
            {
                // Offline: default values
                isValidOnline = true;
                // Without an online check, the key counts as valid online and activated, with a
                // counter of 1 out of 1.
                isActivated = true;
                activationCounter = 1;
                maxActivations = 1;
            }

            var result = LicenseVerificationResult.Valid(appKeyPart, hardwareId, isPermanent ? (DateTime?)null : expirationDate, isValidOnline, isActivated, activationCounter, maxActivations);
            return result;
        }

        /// <summary>
        /// Trims the input and removes every CR, LF and tab, while spaces inside the key are kept.
        /// It then replaces "--" with "-" until no doubled dash remains. For example, " AB---CD\n"
        /// becomes "AB---CD", then "AB--CD" on the first pass, then "AB-CD".
        /// </summary>
        private static string NormalizeLicenseKey(string input)
        {
            var s = input.Trim();
            s = s.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty);
            while (s.Contains("--")) s = s.Replace("--", "-");
            return s;
        }

        /// <summary>
        /// Counts the server as reachable when any HTTP response arrives within five seconds,
        /// whatever its status code. No configured URL, an invalid URI, a timeout or a network
        /// error all give false.
        /// </summary>
        private static bool IsLicenseServerReachable(string licenseServerUrl, string licenseServerApiKey)
        {
            try
            {
                var url = string.IsNullOrWhiteSpace(licenseServerUrl) ? System.Environment.GetEnvironmentVariable("LICENSE_SERVER_URL") ?? string.Empty : licenseServerUrl;
                if (string.IsNullOrWhiteSpace(url)) return false; // No server configured
                // Adds a trailing slash so the BaseAddress is a directory-style URI.
                if (!url.EndsWith("/", StringComparison.Ordinal)) url = url + "/";
                using (var client = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(5) })
                {
                    // The API key argument is sent only when given; unlike VerifyLicense, this
                    // method has no environment fallback for the key.
                    if (!string.IsNullOrWhiteSpace(licenseServerApiKey)) client.DefaultRequestHeaders.TryAddWithoutValidation("X-API-Key", licenseServerApiKey);
                    var resp = client.GetAsync("/").GetAwaiter().GetResult();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the full HMAC-SHA256 as 64 uppercase hex characters with no separators, keyed by
        /// GetSecretForApp so that the app key segment decides the key.
        /// </summary>
        private static string ComputeHmac(string appKey, string data)
        {
            var secret = GetSecretForApp(appKey);
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var hash = h.ComputeHash(Encoding.UTF8.GetBytes(data));
                // BitConverter yields dash-separated byte pairs, so removing the dashes leaves two
                // hex characters per byte.
                var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToUpperInvariant();
                return hex;
            }
        }

        /// <summary>
        /// The key depends only on the app key segment, so every license for one app key shares it.
        /// </summary>
        private static string GetSecretForApp(string appKey)
        {
            // MUST match the secret used by keygen (PREFIX_{appKey}_SUFFIX)
            return "PREFIX_" + appKey + "_SUFFIX";
        }
    }
}

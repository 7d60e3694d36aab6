/*
 * Sends a SHA-256 hex hash of a license key as JSON to the license server's status, activation,
 * deactivation and user-info endpoints, and maps the JSON replies onto the response types. Each
 * instance creates one HttpClient with a fixed base address, a JSON Accept header and an optional
 * X-API-Key header; Dispose releases it. Every call goes through PostJsonAndReadAsync, which
 * throws HttpRequestException on a non-success status. Status, activation and deactivation also
 * throw when the body is null, while user info returns null.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace License.Client.Verifier
{
    /// <summary>
    /// Kleiner API-Client, der direkt mit der Lizenz-Seite spricht.
    /// Er benötigt keine weitere Referenz auf die API.
    /// </summary>
    public sealed class LicenseOnlineVerifier : IDisposable
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Case-insensitive matching lets UserInfoResponse map "data" and the user fields without
        /// attributes. The same options serialize the request, whose anonymous property is already
        /// lower-case.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Erstellt einen neuen Client.
        /// </summary>
        /// <param name="licenseServerBaseAddress">Basis-URL der Lizenz-Seite.</param>
        /// <param name="apiKey">Optionaler statischer API-Key (Header: X-API-Key).</param>
        /// <param name="timeout">Optionales Timeout.</param>
        public LicenseOnlineVerifier(string licenseServerBaseAddress, string apiKey = null, TimeSpan? timeout = null)
        {
            if (string.IsNullOrWhiteSpace(licenseServerBaseAddress)) throw new ArgumentException("Base address darf nicht leer sein.", nameof(licenseServerBaseAddress));
            // The trailing slash preserves the base path. With a base ending in /lic, "api/x"
            // resolves to /lic/api/x; without the slash it resolves to /api/x.
            var baseUri = licenseServerBaseAddress.EndsWith("/") ? licenseServerBaseAddress : licenseServerBaseAddress + "/";
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUri)
            };
            // Without a value, HttpClient keeps its own default timeout.
            if (timeout.HasValue) _httpClient.Timeout = timeout.Value;
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrEmpty(apiKey))
            {
                // Added unvalidated as a default header, so it goes with every request.
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-API-Key", apiKey);
            }
        }

        /// <summary>
        /// Prüft den Status einer Lizenz (Gültigkeit, Ablaufdatum, Zähler).
        /// </summary>
        /// <param name="licenseKey">Roher Lizenzschlüssel (wird clientseitig zu SHA-256 gehasht).</param>
        public async Task<LicenseStatusResult> GetLicenseStatusAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            var result = await PostJsonAndReadAsync<LicenseStatusResponse>("api/license-status", CreateHashRequest(licenseKey), cancellationToken).ConfigureAwait(false);
            // A body without "data" counts as an invalid reply.
            if (result?.Data == null) throw new InvalidOperationException("Ungültige Antwort vom Lizenzserver.");
            return result.Data;
        }

        /// <summary>
        /// Aktiviert eine Lizenz.
        /// </summary>
        /// <param name="licenseKey">Roher Lizenzschlüssel.</param>
        public async Task<ActivationResponse> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            var result = await PostJsonAndReadAsync<ActivationResponse>("api/license-activate", CreateHashRequest(licenseKey), cancellationToken).ConfigureAwait(false);
            if (result == null) throw new InvalidOperationException("Ungültige Antwort vom Lizenzserver.");
            return result;
        }

        /// <summary>
        /// Deaktiviert/gibt eine Aktivierung frei.
        /// </summary>
        /// <param name="licenseKey">Roher Lizenzschlüssel.</param>
        public async Task<DeactivateResponse> DeactivateAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            var result = await PostJsonAndReadAsync<DeactivateResponse>("api/deactivate-license", CreateHashRequest(licenseKey), cancellationToken).ConfigureAwait(false);
            if (result == null) throw new InvalidOperationException("Ungültige Antwort vom Lizenzserver.");
            return result;
        }

        /// <summary>
        /// Liest User-Informationen (ohne die ursprüngliche Anfrage).
        /// </summary>
        /// <param name="licenseKey">Roher Lizenzschlüssel.</param>
        public async Task<UserInfoResult> GetUserInfoAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            var result = await PostJsonAndReadAsync<UserInfoResponse>("api/user-info", CreateHashRequest(licenseKey), cancellationToken).ConfigureAwait(false);
            // No null check here: a missing body or missing "data" returns null to the caller.
            return result?.Data;
        }

        #region Helpers

        /// <summary>
        /// A null key throws; an empty string is still hashed and sent.
        /// </summary>
        private static object CreateHashRequest(string licenseKey)
        {
            if (licenseKey == null) throw new ArgumentNullException(nameof(licenseKey));
            return new { hash = ComputeSha256Hex(licenseKey) };
        }

        /// <summary>
        /// Berechnet SHA-256 (Hex) von UTF-8 kodiertem Text – gleiche Logik wie Server/Web.
        /// </summary>
        private static string ComputeSha256Hex(string input)
        {
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(hash.Length * 2);
            // Writes lower-case two-digit hex per byte, so 32 bytes give 64 characters; for
            // example 0x0A becomes "0a".
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private async Task<T> PostJsonAndReadAsync<T>(string relativeUri, object body, CancellationToken cancellationToken)
        {
            var json = JsonSerializer.Serialize(body, _jsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpClient.PostAsync(relativeUri, content, cancellationToken).ConfigureAwait(false);
            // Reads the error body so the exception message carries the status code, the reason
            // phrase and the server's text.
            if (!resp.IsSuccessStatusCode)
            {
                var respText = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                throw new HttpRequestException($"Lizenzserver antwortete mit {(int)resp.StatusCode}: {resp.ReasonPhrase}. Inhalt: {respText}");
            }

            // A JSON null body yields null here, and each caller decides whether that is an error.
            return await resp.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// After this call the instance can no longer send requests.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

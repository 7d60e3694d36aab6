/*
 * Data shapes for the license server's JSON replies, read by LicenseOnlineVerifier. Most
 * properties map by explicit JSON names, while the user-info types rely on the verifier's
 * case-insensitive matching. Status and user-info replies wrap their payload in a "data" object;
 * activation and deactivation replies are flat.
 */
using System.Text.Json.Serialization;

namespace License.Client.Verifier
{
    public class LicenseStatusResponse
    {
        [JsonPropertyName("data")]
        public LicenseStatusResult Data { get; set; }
    }

    public class LicenseStatusResult
    {
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonPropertyName("licenseType")]
        public string LicenseType { get; set; }

        [JsonPropertyName("applicationKey")]
        public string ApplicationKey { get; set; }

        /// <summary>
        /// Null when the field is absent or null in the reply.
        /// </summary>
        [JsonPropertyName("expirationDate")]
        public DateTime? ExpirationDate { get; set; }  // ISO-8601

        [JsonPropertyName("isRevoked")]
        public bool IsRevoked { get; set; }

        [JsonPropertyName("isValid")]
        public bool IsValid { get; set; }

        [JsonPropertyName("downloadCounter")]
        public int DownloadCounter { get; set; }

        [JsonPropertyName("maxDownloads")]
        public int MaxDownloads { get; set; }

        [JsonPropertyName("activationCounter")]
        public int ActivationCounter { get; set; }

        [JsonPropertyName("maxActivations")]
        public int MaxActivations { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }
    }

    public class ActivationResponse
    {
        [JsonPropertyName("activation")]
        public string Activation { get; set; }

        /// <summary>
        /// Non-nullable, so a field missing from the reply reads as 0.
        /// </summary>
        [JsonPropertyName("activationCounter")]
        public int ActivationCounter { get; set; }

        [JsonPropertyName("maxActivations")]
        public int MaxActivations { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }
    }

    public class DeactivateResponse
    {
        [JsonPropertyName("deactivation")]
        public string Deactivation { get; set; }

        /// <summary>
        /// Nullable here, unlike in ActivationResponse, so a missing counter reads as null rather
        /// than 0.
        /// </summary>
        [JsonPropertyName("activationCounter")]
        public int? ActivationCounter { get; set; }

        [JsonPropertyName("maxActivations")]
        public int? MaxActivations { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }
    }

    public class UserInfoResponse
    {
        // Die Property an der Wurzel heißt "data"; die Zuordnung erfolgt über
        // PropertyNameCaseInsensitive (ohne JsonPropertyName).
        public UserInfoResult Data { get; set; }
    }

    /// <summary>
    /// Camel-case keys such as firstName match these properties only with case-insensitive options;
    /// with default options they would stay null.
    /// </summary>
    public class UserInfoResult
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
    }
}

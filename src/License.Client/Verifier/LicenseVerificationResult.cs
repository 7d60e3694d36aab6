/*
 * Holds the outcome of a license check as an object that can't change after creation. The private
 * constructor is reached only through Valid and Invalid, so a result is either a success with
 * license details or a failure that carries only a message. LicenseVerifier builds one of these at
 * each exit of VerifyLicense.
 */
using System;

namespace License.Client.Verifier
{
    public class LicenseVerificationResult
    {
        public bool IsValid { get; private set; }
        public string Message { get; private set; }
        public string AppKey { get; private set; }
        public string LicenseType { get; private set; }
        public DateTime? ExpirationDate { get; private set; }
        public bool IsValidOnline { get; private set; }
        public bool IsActivated { get; private set; }
        public int? ActivationCounter { get; private set; }
        public int? MaxActivations { get; private set; }

        /// <summary>
        /// Every property is set here exactly once, and the private setters keep the values fixed
        /// afterwards.
        /// </summary>
        private LicenseVerificationResult(bool isValid, string message, string appKey = null, string licenseType = null, DateTime? expirationDate = null, bool isValidOnline = false, bool isActivated = false, int? activationCounter = null, int? maxActivations = null)
        {
            IsValid = isValid;
            Message = message;
            AppKey = appKey;
            LicenseType = licenseType;
            ExpirationDate = expirationDate;
            IsValidOnline = isValidOnline;
            IsActivated = isActivated;
            ActivationCounter = activationCounter;
            MaxActivations = maxActivations;
        }

        public static LicenseVerificationResult Valid(string appKey, string licenseType, DateTime? expirationDate, bool isValidOnline = false, bool isActivated = false, int? activationCounter = null, int? maxActivations = null)
            => new LicenseVerificationResult(true, "Lizenz ist gültig.", appKey, licenseType, expirationDate, isValidOnline, isActivated, activationCounter, maxActivations);

        /// <summary>
        /// A failure leaves every optional detail at its default (null or false), so callers should
        /// read only Message when IsValid is false.
        /// </summary>
        public static LicenseVerificationResult Invalid(string message)
            => new LicenseVerificationResult(false, message, null, null, null, false, false, null, null);
    }
}

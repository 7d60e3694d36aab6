/*
 * Declares the trial states and the choices a trial splash screen can return, both as plain enums.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace License.Client
{
    public enum TrialStatus
    {
        Active,
        Expired,
        Tampered
    }

    public enum TrialSplashResult
    {
        ContinueTrial,
        EnterLicense,
        Exit
    }
}

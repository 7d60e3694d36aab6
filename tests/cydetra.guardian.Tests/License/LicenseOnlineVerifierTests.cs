/*
 * Drives LicenseOnlineVerifier against a local RefusingLicenseServer on a free loopback port.
 * Status, activation and deactivation must each fail with the server's reason, user info must be
 * null, and a null key must throw ArgumentNullException.
 */
using System.Net;
using System.Net.Sockets;
using License.Client.Verifier;
using LicenseServer;

namespace cydetra.guardian.Tests.License;

public sealed class LicenseOnlineVerifierTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own server, which Dispose shuts down after the test.
    /// </summary>
    private readonly RefusingLicenseServer _server = new(FreePort());

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task StatusActivationAndDeactivationAreRefusedWithTheServersReason()
    {
        // The trailing slash is trimmed from the server's base address before it is handed to the
        // verifier.
        using var verifier = new LicenseOnlineVerifier(_server.BaseAddress.TrimEnd('/'), "key", TimeSpan.FromSeconds(10));

        var status = await verifier.GetLicenseStatusAsync("ABCD-EFGH");
        Assert.False(status.IsValid);
        Assert.Equal(RefusingLicenseServer.Reason, status.Reason);

        var activation = await verifier.ActivateAsync("ABCD-EFGH");
        Assert.NotEqual("successful", activation.Activation, StringComparer.OrdinalIgnoreCase);
        Assert.Equal(RefusingLicenseServer.Reason, activation.Reason);

        var deactivation = await verifier.DeactivateAsync("ABCD-EFGH");
        Assert.Equal("failed", deactivation.Deactivation);
        Assert.Null(deactivation.ActivationCounter);
        Assert.Equal(RefusingLicenseServer.Reason, deactivation.Reason);

        Assert.Null(await verifier.GetUserInfoAsync("ABCD-EFGH"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => verifier.GetLicenseStatusAsync(null!));
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused loopback port. The probe listener
    /// is then stopped so the server can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

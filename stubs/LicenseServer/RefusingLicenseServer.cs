// Stand-in for the licence server, which cannot be had here. It answers the licence client's calls
// in the shapes of License.Client.Verifier.LicenseStatusResponse and always refuses: no licence is
// valid, no activation or deactivation succeeds, and no user data is given. It listens on
// 127.0.0.1 on the port it is given. Start: dotnet run --project stubs/LicenseServer -- PORT
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable
{
    public const string Reason = "Dieser Lizenzserver ist ein Platzhalter und lehnt jede Lizenz ab.";

    private readonly HttpListener _listener = new();

    public RefusingLicenseServer(int port)
    {
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseAddress { get; }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var server = new RefusingLicenseServer(port);
        Console.WriteLine($"Refusing licence server on {server.BaseAddress}; Enter ends it.");
        Console.ReadLine();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            var answer = Answer(context.Request.HttpMethod, context.Request.Url?.AbsolutePath ?? "/");
            context.Response.StatusCode = answer is null ? 404 : 200;
            context.Response.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer ?? new { error = "not found" }));
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private static object? Answer(string method, string path) => (method, path.TrimEnd('/')) switch
    {
        ("GET", "") => new { status = "ok" },
        ("POST", "/api/license-status") => new { data = new { isValid = false, isRevoked = false, reason = Reason } },
        ("POST", "/api/license-activate") => new { activation = "failed", reason = Reason },
        ("POST", "/api/deactivate-license") => new { deactivation = "failed", reason = Reason },
        ("POST", "/api/user-info") => new { data = (object?)null },
        _ => null
    };
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;

namespace Zenrerio.CloudService.Tests;

/// <summary>
/// Runs the built cloud stand-in on a free port of 127.0.0.1 with the certificate make-cert.sh
/// made and trusted, and stops it after the tests. Clients are plain HttpClients.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private Process? process;

    public Uri BaseAddress { get; private set; } = null!;

    public ZenrerioCloudClient Client(string taskId) =>
        new(new HttpClient { BaseAddress = BaseAddress }, new ZenrerioRequestIdentity("tenant_a", "user_a", "project_a", "session_a", taskId, "device_a"));

    public async Task InitializeAsync()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Zenrerio.slnx"))) root = root.Parent ?? throw new DirectoryNotFoundException("Zenrerio.slnx not found.");
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var service = Path.Combine(root.FullName, "stubs", "CloudService");
        var certDir = Path.Combine(service, ".cert");
        if (!File.Exists(Path.Combine(certDir, "localhost.crt")))
            throw new InvalidOperationException("No stand-in certificate: run stubs/CloudService/make-cert.sh first.");
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            BaseAddress = new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        }
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(service, "bin", configuration, "net10.0", "Zenrerio.CloudService.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(BaseAddress.ToString());
        start.Environment["ZENRERIO_CLOUD_CERT_DIR"] = certDir;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var probe = new HttpClient { BaseAddress = BaseAddress };
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await probe.GetAsync("/v1/capabilities/catalog");
                return;
            }
            catch (HttpRequestException exception) when (exception.InnerException is not AuthenticationException && attempt < 150 && !process.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }

    public Task DisposeAsync()
    {
        if (process is { HasExited: false }) process.Kill(entireProcessTree: true);
        process?.Dispose();
        return Task.CompletedTask;
    }
}

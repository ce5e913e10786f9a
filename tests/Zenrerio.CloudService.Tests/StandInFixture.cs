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
        var service = Path.Combine(Checkout, "stubs", "CloudService");
        var certDir = Path.Combine(service, ".cert");
        if (!File.Exists(Path.Combine(certDir, "localhost.crt")))
            throw new InvalidOperationException("No stand-in certificate: run stubs/CloudService/make-cert.sh first.");
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            BaseAddress = new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        }
        process = StartBuilt(Path.Combine("stubs", "CloudService", "Zenrerio.CloudService"), ["--urls", BaseAddress.ToString()], ("ZENRERIO_CLOUD_CERT_DIR", certDir));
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

    /// <summary>The checkout: the first folder above the test's output that holds Zenrerio.slnx.</summary>
    internal static readonly string Checkout = FindCheckout();

    /// <summary>
    /// Runs `dotnet` on the assembly of a project folder (path of the folder and the assembly
    /// name, below the checkout) as the tests' configuration built it, its output drained.
    /// </summary>
    internal static Process StartBuilt(string assembly, IEnumerable<string> arguments, params (string Name, string Value)[] environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        start.ArgumentList.Add(Path.Combine(Checkout, Path.GetDirectoryName(assembly)!, "bin", configuration, "net10.0", Path.GetFileName(assembly) + ".dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static string FindCheckout()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Zenrerio.slnx"))) root = root.Parent ?? throw new DirectoryNotFoundException("Zenrerio.slnx not found.");
        return root.FullName;
    }

    public Task DisposeAsync()
    {
        if (process is { HasExited: false }) process.Kill(entireProcessTree: true);
        process?.Dispose();
        return Task.CompletedTask;
    }
}

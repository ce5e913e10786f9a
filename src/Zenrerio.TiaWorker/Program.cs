using Zenrerio.Client.WorkerTransport;

namespace Zenrerio.TiaWorker;

/// <summary>
/// The worker's start: --pipe NAME --adapters DIR [--project PATH] as the client passes them, plus
/// --tia-root DIR to scan an install root other than Program Files. It serves TiaWorkerService on
/// the pipe until Ctrl+C.
/// </summary>
public static class Program
{
    private const int MaximumRequestBytes = 4 * 1024 * 1024;

    public static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < args.Length; index += 2)
        {
            if (index + 1 >= args.Length || args[index] is not ("--pipe" or "--adapters" or "--project" or "--tia-root"))
            {
                return Usage();
            }

            options[args[index]] = args[index + 1];
        }

        if (!options.TryGetValue("--pipe", out var pipeName) || !options.TryGetValue("--adapters", out var adaptersDirectory))
        {
            return Usage();
        }

        // A full root gives full DLL paths, which the adapter's assembly load requires.
        var runtimes = new InstalledTiaRuntimeScanner().Scan(
            options.TryGetValue("--tia-root", out var tiaRoot) ? Path.GetFullPath(tiaRoot) : null);
        List<ITiaCapabilityAdapter> adapters;
        try
        {
            adapters = TiaCapabilityAdapterLoader.Load(adaptersDirectory).ToList();
        }
        catch (InvalidOperationException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }

        // The built-in adapter lives in this assembly, which the loader's file pattern never
        // matches; a plug-in carrying the same ID takes its place.
        using var builtIn = new SiemensOpennessReflectionAdapter();
        if (!adapters.Any(adapter => adapter.AdapterId == builtIn.AdapterId))
        {
            adapters.Add(builtIn);
        }

        var service = new TiaWorkerService(
            runtimes,
            null,
            adapters.OrderBy(adapter => adapter.AdapterId, StringComparer.Ordinal).ToArray(),
            options.GetValueOrDefault("--project"));
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            stop.Cancel();
        };
        Console.WriteLine(
            $"Zenrerio.TiaWorker on pipe {pipeName}: runtimes [{string.Join(", ", runtimes.Select(runtime => runtime.MajorVersion + " " + runtime.UpdateVersion))}], " +
            $"adapters [{string.Join(", ", adapters.Select(adapter => adapter.AdapterId))}]");
        await new NamedPipeTiaWorkerServer(pipeName, service.ExecuteAsync, MaximumRequestBytes).RunAsync(stop.Token);
        return 0;
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: Zenrerio.TiaWorker --pipe NAME --adapters DIR [--project PATH] [--tia-root DIR]");
        return 64;
    }
}

using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.TiaWorker;

/// <summary>
/// A capability adapter; plug-ins implement it with a public parameterless constructor.
/// </summary>
public interface ITiaCapabilityAdapter
{
    string AdapterId { get; }
    IReadOnlySet<string> SupportedRuntimeVersions { get; }
    IReadOnlySet<string> Capabilities { get; }

    Task<WorkerResult> ExecuteAsync(
        InstalledTiaRuntime runtime,
        WorkerCommand command,
        CancellationToken cancellationToken);
}

/// <summary>
/// An adapter that takes the worker's --project path before any command runs.
/// </summary>
public interface ITiaProjectBoundCapabilityAdapter : ITiaCapabilityAdapter
{
    void ConfigureProjectPath(string? projectPath);
}

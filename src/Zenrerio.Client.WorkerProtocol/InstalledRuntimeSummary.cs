namespace Zenrerio.Client.WorkerProtocol;

/// <summary>
/// The client's view of one TIA runtime that the worker detected (the worker's InstalledTiaRuntime).
/// </summary>
public sealed record InstalledRuntimeSummary(
    string MajorVersion,
    string UpdateVersion,
    string EngineeringDllVersion,
    string EngineeringDllPath,
    string RuntimeFingerprint);

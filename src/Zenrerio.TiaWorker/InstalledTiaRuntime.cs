namespace Zenrerio.TiaWorker;

/// <summary>
/// One TIA Portal install the scanner found: major version ("V18"), update ("Update 2"), the
/// engineering DLL's file version and path, and "sha256:" plus the DLL's hash.
/// </summary>
public sealed record InstalledTiaRuntime(
    string MajorVersion,
    string UpdateVersion,
    string EngineeringDllVersion,
    string EngineeringDllPath,
    string RuntimeFingerprint);

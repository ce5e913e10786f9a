/*
 * Immutable record holding a project's fingerprint, summary, capabilities, installed runtime, open
 * mode and writability flag.
 */
using Zenrerio.Client.WorkerProtocol;
namespace Zenrerio.Client.App;
internal sealed record ProjectProbe(string ProjectFingerprint,IReadOnlyDictionary<string,object?> Summary,IReadOnlySet<string> Capabilities,InstalledRuntimeSummary Runtime, string ProjectOpenMode, bool ProjectWritable);

namespace Zenrerio.Client.Contracts;

using System.Text.Json.Serialization;

/// <summary>Request body for <c>POST /v1/artifacts/compile-reports</c>.</summary>
/// <param name="Report">Client-side compilation report envelope.</param>
/// <param name="Attestation">OIDC/device attestation binding workspace/report/artifact hashes.</param>
public sealed record CompileReportSubmission(
    [property: JsonPropertyName("report")]
    ClientCompileReport Report,
    [property: JsonPropertyName("attestation")]
    CompileReportAttestation Attestation);

/*
 * Exports the code fences of a chat message as draft files, rebuilds the record and manifest the
 * way they are reloaded from stored JSON, and checks that binding and file verification pass until
 * a field or file changes. A second test runs the per-language rules on broken inputs.
 */
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Application.Tests;

public sealed class CodeDraftTests : IDisposable
{
    /// <summary>
    /// Two fenced blocks, scl and json, so the export is expected to write draft-01.scl and
    /// draft-02.json.
    /// </summary>
    private const string Message = """
        Here is the block:
        ```scl
        FUNCTION_BLOCK "FB_Motor"
        VAR_INPUT
          Start : Bool;
        END_VAR
          ;
        END_FUNCTION_BLOCK
        ```
        and its settings:
        ```json
        {"speed": 3}
        ```
        """;

    /// <summary>
    /// Each test instance gets its own temporary folder, removed with its contents by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zenrerio-drafts-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Export, then the record and files checked as ClientRuntime reloads them from the stored manifest JSON.</summary>
    [Fact]
    public async Task ExportedDraftVerifiesUntilAFileIsTampered()
    {
        var export = await new EngineeringCodeDraftExporter(_root).ExportAsync("project_1", "conv_1", "msg_1", Message);
        var manifestJson = JsonSerializer.Serialize(export.Manifest, ZenrerioJson.SerializerOptions);
        var record = new LocalEngineeringCodeDraftRecord(export.DraftId, "project_1", "conv_1", "msg_1", export.DirectoryPath,
            manifestJson, export.ManifestHash, export.ValidationStatus, export.Findings.Count, export.Manifest.CreatedAt);
        var manifest = JsonSerializer.Deserialize<EngineeringCodeDraftManifest>(record.ManifestJson, ZenrerioJson.SerializerOptions)!;

        Assert.Equal("PASSED", export.ValidationStatus);
        Assert.Equal(["draft-01.scl", "draft-02.json"], export.Files.Select(file => file.RelativePath));
        // The out error text is the assertion message, so a failure shows why binding was
        // rejected.
        Assert.True(EngineeringCodeDraftValidator.VerifyRecordBinding(record, manifest, out var bindingError), bindingError);
        Assert.True(EngineeringCodeDraftValidator.VerifyExport(export.DirectoryPath, manifest, out var exportError), exportError);

        Assert.False(EngineeringCodeDraftValidator.VerifyRecordBinding(record with { MessageId = "msg_2" }, manifest, out _));
        Assert.False(EngineeringCodeDraftValidator.VerifyRecordBinding(record, manifest with { ValidationStatus = "WARNINGS" }, out _));

        var extra = Path.Combine(export.DirectoryPath, "notes.txt");
        await File.WriteAllTextAsync(extra, "x");
        // A file not listed in the manifest fails verification; it is deleted again so the next
        // check sees only the hash change.
        Assert.False(EngineeringCodeDraftValidator.VerifyExport(export.DirectoryPath, manifest, out _));
        File.Delete(extra);

        var sclPath = Path.Combine(export.DirectoryPath, "draft-01.scl");
        var bytes = await File.ReadAllBytesAsync(sclPath);
        // Flipping the lowest bit of the second-to-last byte changes content without changing
        // length, so only the hash can catch it.
        bytes[^2] ^= 0x01;
        await File.WriteAllBytesAsync(sclPath, bytes);
        Assert.False(EngineeringCodeDraftValidator.VerifyExport(export.DirectoryPath, manifest, out exportError));
        Assert.Contains("draft-01.scl hash", exportError);
    }

    [Fact]
    public void DraftRulesFindBrokenCode()
    {
        string Codes(string language, string content) =>
            string.Join(",", EngineeringCodeDraftValidator.Validate("draft-01", language, content).Select(finding => finding.Code));

        // A FUNCTION without END_FUNCTION and a VAR without END_VAR give two findings, in this
        // order.
        Assert.Equal("SCL_TOP_LEVEL_UNTERMINATED,SCL_VAR_SECTION_UNBALANCED", Codes("scl", "FUNCTION \"F\"\nVAR\n  x : Int;\n"));
        Assert.Equal("AWL_SOURCE_WRAPPER_MISSING", Codes("awl", "A I 0.0\n= Q 0.0\n"));
        // Markup with a DOCTYPE defining an entity counts as invalid XML.
        Assert.Equal("XML_INVALID", Codes("xml", "<!DOCTYPE x [<!ENTITY e \"v\">]><x>&e;</x>"));
        Assert.Equal("JSON_INVALID", Codes("json", "{\"a\": 1,}"));
        Assert.Equal("CONTROL_CHARACTER", Codes("text", "bell\a"));
        // An opening fence without a closing one is not a code block.
        Assert.False(EngineeringCodeDraftExporter.ContainsCodeBlock("```scl\nopen block"));
        // An AWL source without its wrapper yields WARNINGS as the status.
        Assert.Equal("WARNINGS", EngineeringCodeDraftValidator.Status(EngineeringCodeDraftValidator.Validate("d", "awl", "A I 0.0")));
    }
}

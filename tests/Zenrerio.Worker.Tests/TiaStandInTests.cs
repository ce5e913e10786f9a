/*
 * Drives one worker process through a full session on a copy of the example project. The session
 * reads status and summary, lists blocks and tags, moves an IO address and searches cross
 * references. It then snapshots, adds a tag, exports, generates and imports sources, compiles,
 * compares and restores, and saves. The local Send helper passes the last fingerprint the worker
 * returned and replaces it with ProjectFingerprintAfter, so each step builds on the previous one,
 * starting from "unknown". The project is copied into a temporary directory so saving never
 * touches the file in the checkout.
 */
using System.Text.Json;
using Zenrerio.Client.WorkerProtocol;

namespace Zenrerio.Worker.Tests;

/// <summary>
/// The worker on the TIA stand-in (stubs/tia-root) and a copy of the example project.
/// </summary>
public sealed class TiaStandInTests
{
    /// <summary>
    /// Resolved once by walking up from the test binary folder to the directory that holds
    /// Zenrerio.slnx.
    /// </summary>
    private static readonly string Checkout = FindCheckout();

    [Fact]
    public async Task ExampleProject_ReadChangeCompileSnapshotAndRestore()
    {
        // This directory holds the project copy and all artifacts; the worker gets a separate
        // temporary directory of its own.
        var directory = WorkerProcess.TempDirectory();
        var project = Path.Combine(directory, "Example.ap18");
        File.Copy(Path.Combine(Checkout, "stubs", "TiaExampleProject", "Example.ap18"), project);
        using var worker = new WorkerProcess(
            WorkerProcess.TempDirectory(),
            "--tia-root", Path.Combine(Checkout, "stubs", "tia-root"),
            "--project", project);
        string? fingerprint = "unknown";

        async Task<IReadOnlyDictionary<string, JsonElement>> Send(string capability, object? arguments = null)
        {
            // Arguments become a name-to-value dictionary, and Clone detaches each JsonElement
            // from its temporary document so it stays valid after serialization.
            var values = JsonSerializer.SerializeToElement(arguments ?? new { }).EnumerateObject()
                .ToDictionary(item => item.Name, item => item.Value.Clone());
            var result = await worker.SendAsync(capability, values, expectedFingerprint: fingerprint);
            // A failed call fails the test immediately and shows the error code and message, so no
            // later step runs on a stale fingerprint.
            Assert.True(result.Success, $"{capability}: {result.ErrorCode} {result.ErrorMessage}");
            fingerprint = result.ProjectFingerprintAfter;
            return result.Output!;
        }

        static string[] Names(JsonElement list, string property = "name") =>
            list.EnumerateArray().Select(item => item.GetProperty(property).GetString()!).ToArray();

        var status = await Send("tia.session.status");
        Assert.Equal("Update 2", status["selected_runtime"].GetProperty("UpdateVersion").GetString());

        var summary = await Send("tia.project.read_summary", new { probe = true });
        Assert.Equal("Example", summary["project_name"].GetString());
        // The fingerprint in the summary output must equal the one Send just stored from
        // ProjectFingerprintAfter.
        Assert.Equal(summary["project_fingerprint"].GetString(), fingerprint);
        // The example project is expected to hold 4 blocks, 5 tags and 2 devices.
        Assert.Equal((4, 5, 2), (summary["block_count"].GetInt32(), summary["tag_count"].GetInt32(), summary["device_count"].GetInt32()));

        Assert.Equal(["Main", "Motor_Control", "Speed_Scale", "Recipe_Data"], Names((await Send("tia.block.list"))["blocks"]));
        Assert.Contains("Speed_Setpoint", Names((await Send("tia.tag.list"))["tags"]));
        var io = await Send("tia.hardware.read_io");
        Assert.Equal(2, io["io_module_count"].GetInt32());
        const string output = "DQ 8x24VDC/0.5A ST_1";
        // The output module's start address is moved to 4, and the next read_io must show the new
        // value.
        await Send("tia.hardware.modify_address", new { device_item = output, io_type = "Output", start_address = 4 });
        var moved = (await Send("tia.hardware.read_io"))["io_modules"].EnumerateArray().Single(item => item.GetProperty("Name").GetString() == output);
        Assert.Equal(4, moved.GetProperty("Addresses")[0].GetProperty("StartAddress").GetInt32());
        var xref = await Send("tia.xref.search_tag", new { query = "Motor_On" });
        Assert.Contains("Write", xref["matches"].EnumerateArray().Select(item => item.GetProperty("location").GetProperty("access").GetString()));

        var snapshot = Path.Combine(directory, "before.zip");
        // This snapshot is taken before the tag and source changes, so the later compare and
        // restore are measured against this state.
        await Send("tia.snapshot.create", new { snapshot_path = snapshot });
        await Send("tia.tag.create", new { table = "Process", name = "Belt_Speed", data_type = "Int", logical_address = "%MW20", comment = "Belt speed" });
        var export = Path.Combine(directory, "export", "Motor_Control.xml");
        await Send("tia.block.export", new { name = "Motor_Control", artifact_path = export });
        Assert.Contains("SW.Blocks.FC", File.ReadAllText(export));
        // Without an artifact path, a snapshot and generated source go beside the project.
        var defaultSnapshot = await Send("tia.snapshot.create");
        Assert.Equal(directory, Path.GetDirectoryName(defaultSnapshot["snapshot_path"].GetString()));
        var generated = await Send("tia.source.generate_scl", new { content = "FUNCTION \"Generated\" : Void\nBEGIN\nEND_FUNCTION" });
        Assert.Equal(directory, Path.GetDirectoryName(generated["artifact_path"].GetString()));

        var source = Path.Combine(directory, "Conveyor.scl");
        // The file holds one complete FUNCTION and one FUNCTION_BLOCK without its closing line.
        // Import still succeeds, and compiling the second block gives exactly one error naming
        // END_FUNCTION_BLOCK.
        File.WriteAllLines(source,
        [
            "FUNCTION \"Conveyor_Clean\" : Void", "BEGIN", "    \"Motor_On\" := TRUE;", "END_FUNCTION",
            "FUNCTION_BLOCK \"Conveyor_Broken\"", "BEGIN", "    \"Motor_On\" := FALSE;",
        ]);
        await Send("tia.source.import", new { source_path = source });
        var clean = await Send("tia.compile.block", new { name = "Conveyor_Clean" });
        Assert.Equal(0, clean["error_count"].GetInt32());
        var broken = await Send("tia.compile.block", new { name = "Conveyor_Broken" });
        Assert.Equal(1, broken["error_count"].GetInt32());
        Assert.Contains("END_FUNCTION_BLOCK", broken["targets"][0].GetProperty("Messages")[0].GetProperty("Description").GetString());

        var changed = await Send("tia.snapshot.compare", new { snapshot_path = snapshot });
        Assert.False(changed["equal"].GetBoolean());
        // Adding Belt_Speed after the snapshot puts TAG_TABLES among the changed objects.
        Assert.Contains("TAG_TABLES", changed["changed_objects"].EnumerateArray().Select(item => item.GetString()));
        // Restore is called with confirm set to true, and afterwards the added tag is gone from
        // the list.
        await Send("tia.snapshot.restore", new { snapshot_path = snapshot, confirm = true });
        Assert.DoesNotContain("Belt_Speed", Names((await Send("tia.tag.list"))["tags"]));

        // Saving writes the model back to the project file, so the fingerprint moves on.
        var beforeSave = fingerprint;
        await Send("tia.project.save");
        Assert.NotEqual(beforeSave, fingerprint);
        Assert.Contains("Conveyor_Broken", File.ReadAllText(project));
    }

    private static string FindCheckout()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Zenrerio.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

using Zenrerio.Client.Application;

namespace Zenrerio.Client.Tests;

/// <summary>Semantic tag review and the cloud overview through the runtime as the client's start creates it.</summary>
[Collection(nameof(ClientStack))]
public sealed class ProjectJobsTests(ClientStack stack)
{
    [Fact]
    public async Task SemanticReviewDecidesEachTagOfTheProject()
    {
        await using var runtime = await stack.NewRuntimeAsync();

        var review = await runtime.RunSemanticReviewAsync();

        Assert.Equal(
            ["Belt_Temperature", "Motor_On", "Speed_Setpoint", "Start_Button", "Stop_Button"],
            review.Select(item => item.Signal).Order(StringComparer.Ordinal));
        // An output driving a motor is high risk and never runs without confirmation.
        var motor = review.Single(item => item.Signal == "Motor_On");
        Assert.Equal(("motor", "high", false), (motor.Category, motor.Risk, motor.AutomaticExecutionAllowed));
        Assert.Contains("HIGH_RISK_CONFIRMATION_REQUIRED", motor.Reasons);
        // Keywords count at the start of a word only: the tag table's name holds no "fault".
        Assert.Equal("command", review.Single(item => item.Signal == "Start_Button").Category);
    }

    [Fact]
    public async Task OverviewCarriesTheProjectAndItsCatalog()
    {
        await using var runtime = await stack.NewRuntimeAsync();

        var overview = await runtime.GetCloudOverviewAsync();

        Assert.Equal(("project_line1", "tenant_line"), (overview.ProjectId, overview.TenantId));
        Assert.Contains(overview.Capabilities, item => item.Name == "tia.compile.blocks" && item.Access == "write");
        Assert.StartsWith("sha256:", overview.CatalogHash);
    }

    [Fact]
    public async Task AssetCandidateIsDeidentifiedAgainstASuccessfulCompileAndItsReviewIsStored()
    {
        var (pipe, project) = await stack.StartWorkerAsync();
        var settings = stack.Settings with { WorkerPipeName = pipe, ProjectPath = project };
        await using var runtime = await Zenrerio.Client.App.ClientRuntime.CreateAsync(settings, stack.TempDirectory());
        var plan = await runtime.GenerateEngineeringPlanAsync("Compile the PLC program");
        await runtime.ApproveAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash);
        var report = (await runtime.ExecutePlanAsync(plan.PlanId, plan.PlanVersion, plan.PlanHash)).CompileReport!;
        var source = Path.Combine(Path.GetDirectoryName(project)!, "FC_Limit.scl");
        File.WriteAllText(source, "FUNCTION \"FC_Limit\" : Int\nVAR_INPUT\n    Value : Int;\nEND_VAR\nBEGIN\n    #FC_Limit := MIN(IN1 := #Value, IN2 := 100);\nEND_FUNCTION\n");

        var candidate = await runtime.PrepareAssetCandidateAsync(source, "FUNCTION", "Limit to 100", "S7-1500", true, "object://assets/fc-limit", report.CompileReportId);

        Assert.Equal("READY_FOR_SUBMISSION", candidate.Status);
        Assert.True(AssetCandidateBuilder.VerifyManifest(candidate.Manifest));
        foreach (var identifier in new[] { settings.ProjectId, settings.TenantId, "Example" })
            Assert.DoesNotContain(identifier, candidate.ManifestJson);
        var submitted = await runtime.SubmitAssetCandidateAsync(candidate.CandidateId);
        Assert.Contains("\"decision\"", submitted.ReviewResponseJson);

        // Without consent, or without the id of a successful compile report, nothing is prepared.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => runtime.PrepareAssetCandidateAsync(source, "FUNCTION", "Limit", "S7-1500", false, compileReportId: report.CompileReportId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.PrepareAssetCandidateAsync(source, "FUNCTION", "Limit", "S7-1500", true));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.PrepareAssetCandidateAsync(source, "FUNCTION", "Limit", "S7-1500", true, compileReportId: "report_unknown"));
    }
}

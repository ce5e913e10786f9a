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
}

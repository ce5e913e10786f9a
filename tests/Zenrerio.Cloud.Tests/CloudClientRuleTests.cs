using System.Net;
using System.Text;
using System.Text.Json;
using Zenrerio.Client.Application;
using Zenrerio.Client.Cloud;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Cloud.Tests;

public sealed class CloudClientRuleTests
{
    [Fact]
    public async Task EngineeringDataIsRefusedOverPlainHttpAndSentOverHttps()
    {
        var cloud = new FakeCloud((_, _) => FakeCloud.Json("""{"accepted":true}"""));
        var plain = cloud.Client("http://127.0.0.1:5080");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ZenrerioCloudEngineeringClient(plain).SubmitCompileReportAsync(new { report = "r" }, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ZenrerioArtifactDeliveryClient(plain).UploadAndFinalizeAsync(null!, new byte[1]));
        // Outbox delivery over plain HTTP is deferred, not failed.
        var outbox = new OutboxMessage(1, "PLAN_EVENT", "plan_1", "{}", 1);
        var deferred = await Assert.ThrowsAsync<OutboxDeliveryDeferredException>(() =>
            new PlanEventOutboxTransport(plain).SendAsync(outbox, default));
        Assert.Equal("OUTBOX_TRANSPORT_NOT_READY", ((IOutboxDeliveryFailure)deferred).ErrorCode);
        Assert.Throws<InvalidOperationException>(() =>
            ZenrerioCloudTransportSecurity.RequireSafeUserMessage(plain.HttpClient.BaseAddress, "Fix this:\nFUNCTION_BLOCK \"Motor\"\nEND_FUNCTION_BLOCK"));
        ZenrerioCloudTransportSecurity.RequireSafeUserMessage(plain.HttpClient.BaseAddress, "How is the project progressing?");
        Assert.True(ZenrerioCloudTransportSecurity.RequiresEncryptedEngineeringAgentTool("local.project.read_file"));
        Assert.False(ZenrerioCloudTransportSecurity.RequiresEncryptedEngineeringAgentTool("local.workspace.progress"));
        Assert.Empty(cloud.Requests);

        var secure = cloud.Client();
        Assert.True(ZenrerioCloudTransportSecurity.CanTransmitEngineeringData(secure.HttpClient));
        using var receipt = await new ZenrerioCloudEngineeringClient(secure).SubmitCompileReportAsync(new { report = "r" }, default);
        var (method, path, body) = Assert.Single(cloud.Requests);
        Assert.Equal(("POST", "/v1/compile-reports"), (method, path));
        using var sent = JsonDocument.Parse(body);
        Assert.Equal("task_1", sent.RootElement.GetProperty("task_id").GetString());
        ZenrerioCloudTransportSecurity.RequireSafeUserMessage(secure.HttpClient.BaseAddress, "```scl\nFUNCTION_BLOCK \"Motor\"\n```");
    }

    [Fact]
    public void BaseUrlComesFromEnvironmentThenSettingThenDefault()
    {
        var saved = Environment.GetEnvironmentVariable(ZenrerioCloudEndpoint.EnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable(ZenrerioCloudEndpoint.EnvironmentVariable, "https://127.0.0.1:5443/v1/");
            Assert.Equal("https://127.0.0.1:5443", ZenrerioCloudEndpoint.Resolve("https://127.0.0.1:6000"));
            Environment.SetEnvironmentVariable(ZenrerioCloudEndpoint.EnvironmentVariable, "  ");
            Assert.Equal("https://127.0.0.1:6000", ZenrerioCloudEndpoint.Resolve("https://127.0.0.1:6000/"));
            Environment.SetEnvironmentVariable(ZenrerioCloudEndpoint.EnvironmentVariable, null);
            Assert.Equal(ZenrerioCloudEndpoint.DefaultBaseUrl, ZenrerioCloudEndpoint.Resolve());
        }
        finally
        {
            Environment.SetEnvironmentVariable(ZenrerioCloudEndpoint.EnvironmentVariable, saved);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("127.0.0.1:5443")]
    [InlineData("ftp://127.0.0.1")]
    [InlineData("https://user:secret@127.0.0.1")]
    [InlineData("https://127.0.0.1/?tenant=a")]
    [InlineData("https://127.0.0.1/#v1")]
    [InlineData("https://127.0.0.1/api")]
    public void BaseUrlFormsThatCouldMisrouteAreRejected(string value)
    {
        Assert.Throws<ArgumentException>(() => ZenrerioCloudEndpoint.NormalizeBaseUrl(value));
    }

    [Fact]
    public async Task ExpiredOrRejectedTokenIsRefused()
    {
        var now = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var jwt = Jwt(now.AddMinutes(5));
        Assert.Equal(now.AddMinutes(5), CloudAccessToken.Create(jwt).ExpiresAt);
        Assert.Equal(now.AddMinutes(1), CloudAccessToken.Create(jwt, now.AddMinutes(1)).ExpiresAt);
        Assert.Null(CloudAccessToken.Create("opaque-token").ExpiresAt);
        Assert.Throws<ArgumentException>(() => CloudAccessToken.Create("two words"));

        var current = now;
        var provider = new StaticCloudAccessTokenProvider(jwt, () => current);
        Assert.Equal(jwt, (await provider.GetAccessTokenAsync(default)).Value);
        current = now.AddMinutes(5);
        var expired = await Assert.ThrowsAsync<CloudAuthenticationException>(() => provider.GetAccessTokenAsync(default).AsTask());
        Assert.Equal("ACCESS_TOKEN_EXPIRED", expired.Code);

        var rejectedProvider = new StaticCloudAccessTokenProvider("opaque-token");
        rejectedProvider.Invalidate("another-token");
        await rejectedProvider.GetAccessTokenAsync(default);
        rejectedProvider.Invalidate("opaque-token");
        var rejected = await Assert.ThrowsAsync<CloudAuthenticationException>(() => rejectedProvider.GetAccessTokenAsync(default).AsTask());
        Assert.Equal("ACCESS_TOKEN_REJECTED", rejected.Code);
    }

    [Theory]
    [InlineData(503, """{"detail":{"code":"MODEL_BUSY","message":"busy"}}""", "MODEL_BUSY", "busy", true)]
    [InlineData(409, """{"code":"TASK_CONFLICT","message":"stale"}""", "TASK_CONFLICT", "stale", false)]
    [InlineData(422, """{"detail":"goal is required"}""", "HTTP_422", "goal is required", false)]
    [InlineData(500, "\"server restarting\"", "HTTP_500", "server restarting", true)]
    [InlineData(409, """{"code":409,"message":"stale"}""", "HTTP_409", "stale", false)]
    [InlineData(502, "<html>bad gateway</html>", "HTTP_502", "Zenrerio Cloud returned a non-JSON error response.", true)]
    [InlineData(501, "", "HTTP_501", "Zenrerio Cloud request failed.", false)]
    public async Task ErrorBodyMapsToCodeAndRetryableFlag(int status, string body, string code, string message, bool retryable)
    {
        var cloud = new FakeCloud((_, _) => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8) });
        var error = await Assert.ThrowsAsync<ZenrerioCloudException>(() => cloud.Client().Runtime.GetTaskSnapshotAsync("task_1"));
        Assert.Equal((code, message, retryable, body), (error.Code, error.Message, error.Retryable, error.ResponseBody));
    }

    [Fact]
    public async Task BlockExportWithNetworksPlansOneImportOfItsBlock()
    {
        var root = Directory.CreateTempSubdirectory("zenrerio-draft-").FullName;
        try
        {
            var export = await new EngineeringCodeDraftExporter(root).ExportAsync("project_a", "conversation_1", "message_1",
                "```xml\n<Document><SW.Blocks.FB ID=\"0\"><AttributeList><Name>Motor_Control</Name><Number>1</Number></AttributeList>" +
                "<ObjectList><SW.Blocks.CompileUnit ID=\"3\" CompositionName=\"CompileUnits\" /></ObjectList></SW.Blocks.FB></Document>\n```\n");
            var record = new LocalEngineeringCodeDraftRecord(export.DraftId, "project_a", "conversation_1", "message_1", export.DirectoryPath,
                "{}", export.ManifestHash, export.ValidationStatus, export.Findings.Count, export.Manifest.CreatedAt);

            var plan = EngineeringCodeDraftPlanBuilder.Build("task_1", "V18", record, export.Manifest);

            var artifact = Assert.Single(plan.Artifacts);
            Assert.Equal(new ArtifactTarget(EngineeringObjectType.ProgramBlock, "Motor_Control"), artifact.Reference.Target);
            Assert.Contains("tia.block.import", plan.Planning.RequiredCapabilities);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static string Jwt(DateTimeOffset expiresAt)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("""{"alg":"none"}""") + "." + Part($$"""{"sub":"device_a","exp":{{expiresAt.ToUnixTimeSeconds()}}}""") + ".sig";
    }
}

// Stands in for the Zenrerio cloud service (model, plans, artifacts, asset review), which cannot be
// had here. A plain ASP.NET Core service on 127.0.0.1 over HTTPS with the self-signed localhost
// certificate that make-cert.sh creates and trusts; the client reaches it through
// ZENRERIO_CLOUD_BASE_URL. Every answer is computed from the request with the project's Contracts
// and ZenrerioJson canonical hashes; all state lives in memory for the life of the process.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenrerio.Client.Contracts;
using Zenrerio.CloudService;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("https://127.0.0.1:7443");
// The certificate folder is ZENRERIO_CLOUD_CERT_DIR, else .cert beside this project's csproj.
var certDir = Environment.GetEnvironmentVariable("ZENRERIO_CLOUD_CERT_DIR") ?? Path.Combine(ProjectDirectory(), ".cert");
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "localhost.crt"), Path.Combine(certDir, "localhost.key"));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

var app = builder.Build();
var state = new CloudState();
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception exception) when (!context.Response.HasStarted && exception is CloudError or JsonException or InvalidDataException)
    {
        var error = exception as CloudError ?? new CloudError(422, "INVALID_REQUEST", exception.Message);
        context.Response.StatusCode = error.Status;
        await context.Response.WriteAsJsonAsync(new { detail = new { code = error.Code, message = error.Message } });
    }
});
CatalogRoutes.Map(app, state);
PlanRoutes.Map(app, state);
AgentRoutes.Map(app, state);
ArtifactRoutes.Map(app, state);
AssetRoutes.Map(app, state);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Zenrerio cloud stand-in listening on {string.Join(", ", app.Urls)}"));
app.Run();

static string ProjectDirectory()
{
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "Zenrerio.CloudService.csproj"))) return dir.FullName;
    return Directory.GetCurrentDirectory();
}

namespace Zenrerio.CloudService
{
    /// <summary>An error answered as {"detail":{"code","message"}} with its HTTP status.</summary>
    public sealed class CloudError(int status, string code, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    /// <summary>Request reading and answer writing shared by the route groups.</summary>
    public static class Wire
    {
        public static readonly JsonSerializerOptions Options = ZenrerioJson.SerializerOptions;

        /// <summary>The caller from the six X-Zenrerio-* headers; tenant, project and device are required.</summary>
        public static ZenrerioRequestIdentity Caller(HttpContext context)
        {
            string Header(string name) => context.Request.Headers["X-Zenrerio-" + name].ToString();
            var identity = new ZenrerioRequestIdentity(Header("Tenant-Id"), Header("User-Id"), Header("Project-Id"), Header("Session-Id"), Header("Task-Id"), Header("Device-Id"));
            if (identity.TenantId.Length == 0 || identity.ProjectId.Length == 0 || identity.DeviceId.Length == 0)
                throw new CloudError(401, "IDENTITY_MISSING", "X-Zenrerio-Tenant-Id, -Project-Id and -Device-Id headers are required.");
            return identity;
        }

        /// <summary>
        /// Reads a JSON object body; identity fields the client stamped into it must agree with the
        /// headers.
        /// </summary>
        public static async Task<(JsonObject Body, ZenrerioRequestIdentity Caller)> ReadAsync(HttpContext context)
        {
            var caller = Caller(context);
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject
                ?? throw new CloudError(422, "INVALID_REQUEST", "Request body must be a JSON object.");
            foreach (var (key, header) in new[]
            {
                ("tenant_id", caller.TenantId), ("user_id", caller.UserId), ("project_id", caller.ProjectId),
                ("session_id", caller.SessionId), ("task_id", caller.TaskId), ("device_id", caller.DeviceId),
            })
            {
                if (body[key] is JsonValue value && value.ToString() != header)
                    throw new CloudError(403, "IDENTITY_MISMATCH", $"Body {key} does not match the X-Zenrerio identity headers.");
            }
            return (body, caller);
        }

        public static T As<T>(JsonNode? node) =>
            node.Deserialize<T>(Options) ?? throw new CloudError(422, "INVALID_REQUEST", $"{typeof(T).Name} is missing.");

        public static IResult Json(object value) => Results.Json(value, Options);

        public static JsonObject Node(object value) => (JsonObject)JsonSerializer.SerializeToNode(value, Options)!;

        /// <summary>
        /// The object as the client will read it back from the wire. Canonical hashes must be taken
        /// of this form: a typed value such as a DateTimeOffset writes "+" unescaped, a JSON string
        /// does not.
        /// </summary>
        public static JsonObject Normalize(JsonObject value) => JsonNode.Parse(value.ToJsonString(Options))!.AsObject();

        /// <summary>A short id: prefix plus 16 hex digits of the canonical hash of the parts.</summary>
        public static string Id(string prefix, params object?[] parts) =>
            prefix + "_" + ZenrerioJson.CanonicalSha256(parts)["sha256:".Length..][..16];

        public static string? Text(JsonNode? node, string name) =>
            node is JsonObject obj && obj[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        public static CloudError NotFound(string what, string id) => new(404, what.ToUpperInvariant() + "_NOT_FOUND", $"{what} {id} is unknown to this tenant and project.");
    }
}

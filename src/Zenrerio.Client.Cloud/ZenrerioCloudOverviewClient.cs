/*
 * Fetches a cloud project and the capability catalog together and turns the two JSON documents
 * into one `ZenrerioCloudOverview`. `GetAsync` owns both `JsonDocument` results and disposes them
 * on every path. `Parse` reads only the elements and copies out strings, so the documents can be
 * freed once it returns. Any missing or malformed required field raises `InvalidDataException`
 * rather than producing a partial overview.
 */
using System.Text.Json;

namespace Zenrerio.Client.Cloud;

public sealed class ZenrerioCloudOverviewClient
{
    private readonly ZenrerioCloudClient client;

    public ZenrerioCloudOverviewClient(ZenrerioCloudClient client) => this.client = client;

    public async Task<ZenrerioCloudOverview> GetAsync(string projectId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        var domainClient = new ZenrerioCloudDomainClient(client);
        // Both tasks are started before either is awaited, so the two requests run concurrently.
        var catalogTask = domainClient.GetCapabilityCatalogAsync(cancellationToken);
        var projectTask = domainClient.GetProjectAsync(projectId, cancellationToken);
        try
        {
            await Task.WhenAll(catalogTask, projectTask);
        }
        catch
        {
            // The document of a request that did succeed is disposed before the failure surfaces.
            if (catalogTask.IsCompletedSuccessfully) catalogTask.Result.Dispose();
            if (projectTask.IsCompletedSuccessfully) projectTask.Result.Dispose();
            throw;
        }
        // Both tasks have already completed here, so these awaits return at once; `using` frees
        // the documents after `Parse` has copied what it needs.
        using var catalog = await catalogTask;
        using var project = await projectTask;
        return Parse(projectId, catalog.RootElement, project.RootElement);
    }

    /// <summary>
    /// Parses only the bounded, non-secret fields needed by the native Project overview.
    /// </summary>
    public static ZenrerioCloudOverview Parse(string expectedProjectId, JsonElement catalog, JsonElement project)
    {
        var responseProjectId = RequiredString(project, "project_id");
        // An ordinal comparison means "Abc" and "abc" do not match, which guards against returning
        // a different project's data.
        if (!string.Equals(responseProjectId, expectedProjectId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Cloud project response does not match the requested Project ID.");
        }
        if (!catalog.TryGetProperty("definitions", out var definitions) || definitions.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Cloud Capability Catalog does not contain definitions.");
        }
        // A single definition that lacks any of the four fields makes the whole parse fail.
        // Capabilities are sorted by name so their order does not depend on the server's order.
        var capabilities = definitions.EnumerateArray()
            .Select(item => new CloudCapabilitySummary(
                RequiredString(item, "name"),
                RequiredString(item, "version"),
                RequiredString(item, "access"),
                RequiredString(item, "risk_level")))
            .OrderBy(item => item.Name, StringComparer.Ordinal)
            .ToArray();
        // A missing or non-object `memory` yields an empty list rather than an error, while its
        // entries are sorted by key.
        var memory = project.TryGetProperty("memory", out var memoryElement) && memoryElement.ValueKind == JsonValueKind.Object
            ? memoryElement.EnumerateObject()
                .OrderBy(item => item.Name, StringComparer.Ordinal)
                .Select(item => new CloudProjectMemoryItem(item.Name, DisplayValue(item.Value)))
                .ToArray()
            : [];
        // `updated_at` must be a JSON string in an accepted date format; a numeric timestamp is
        // rejected.
        if (!project.TryGetProperty("updated_at", out var updatedElement) || updatedElement.ValueKind != JsonValueKind.String || !updatedElement.TryGetDateTimeOffset(out var updatedAt))
        {
            throw new InvalidDataException("Cloud project response has no valid updated_at timestamp.");
        }
        return new ZenrerioCloudOverview(
            responseProjectId,
            OptionalString(project, "name"),
            OptionalString(project, "tenant_id"),
            updatedAt,
            RequiredString(catalog, "contract_version"),
            RequiredString(catalog, "catalog_version"),
            RequiredString(catalog, "catalog_hash"),
            capabilities,
            memory);
    }

    private static string RequiredString(JsonElement value, string name) =>
        OptionalString(value, name) ?? throw new InvalidDataException($"Cloud response is missing {name}.");

    /// <summary>
    /// Empty or whitespace-only strings count as absent, so `RequiredString` rejects them too.
    /// </summary>
    private static string? OptionalString(JsonElement value, string name) =>
        value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.GetString())
            ? property.GetString()
            : null;

    /// <summary>
    /// Non-string values keep their JSON text, so the number 42 shows as "42" and an object shows
    /// as its raw JSON.
    /// </summary>
    private static string DisplayValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Null => "null",
        _ => value.GetRawText()
    };
}

/*
 * Redacts audit event metadata by serializing it to a JSON tree. It overwrites values whose keys
 * look sensitive and then deserializes the tree back into a dictionary.
 */
namespace Zenrerio.Client.Diagnostics;
using System.Text.Json;using System.Text.Json.Nodes;
public static class SensitiveDataRedactor {
/// <summary>
/// These fragments are matched anywhere in a key, ignoring case, so "content_type" or
/// "error_message" are masked too.
/// </summary>
private static readonly string[] SensitiveFragments=["token","secret","password","signature","private_key","authorization","content","evidence","artifact_body","block_xml","source_code","project_path","local_path","file_name","message","reason","connection_string"];
/// <summary>
/// Null metadata returns the same event untouched. After the JSON round trip, non-null values come
/// back as JsonElement rather than their original CLR types.
/// </summary>
public static AuditEvent Redact(AuditEvent value){if(value.Metadata is null)return value;JsonNode node=JsonSerializer.SerializeToNode(value.Metadata)??new JsonObject();RedactNode(node);var redacted=JsonSerializer.Deserialize<Dictionary<string,object?>>(node.ToJsonString());return value with{Metadata=redacted};}
/// <summary>
/// The object is snapshotted with ToArray because assigning obj[key] while enumerating it would
/// change the collection. A sensitive key has its whole value replaced, even when that value is a
/// nested object.
/// </summary>
private static void RedactNode(JsonNode node){if(node is JsonObject obj){foreach(var kvp in obj.ToArray()){if(IsSensitive(kvp.Key)){obj[kvp.Key]="[REDACTED]";continue;}if(kvp.Value is not null)RedactNode(kvp.Value);}return;}if(node is JsonArray array)foreach(var item in array)if(item is not null)RedactNode(item);}
/// <summary>
/// For example, "Project_Path" matches the "_path" suffix and "file_name" matches a fragment, while
/// "pathway" passes unmasked.
/// </summary>
private static bool IsSensitive(string key)=>key.Equals("path",StringComparison.OrdinalIgnoreCase)||key.Equals("uri",StringComparison.OrdinalIgnoreCase)||key.Equals("url",StringComparison.OrdinalIgnoreCase)||key.EndsWith("_path",StringComparison.OrdinalIgnoreCase)||key.EndsWith("_uri",StringComparison.OrdinalIgnoreCase)||key.EndsWith("_url",StringComparison.OrdinalIgnoreCase)||SensitiveFragments.Any(fragment=>key.Contains(fragment,StringComparison.OrdinalIgnoreCase));}
public interface IAuditLog {Task AppendAsync(AuditEvent auditEvent,CancellationToken cancellationToken=default);}

using System.Text.Json;

namespace Zenrerio.Client.Cloud;

public sealed partial record CloudAccessToken
{
    /// <summary>
    /// Reads the numeric <c>exp</c> claim (seconds since 1970) of a three-part JWT without checking
    /// its signature; any other token, or a JWT without a usable <c>exp</c>, gives null.
    /// </summary>
    public static DateTimeOffset? TryReadJwtExpiration(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0)
        {
            return null;
        }
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("exp", out var exp)
                   && exp.TryGetInt64(out var seconds)
                   && seconds is > 0 and < 253402300800
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }
}

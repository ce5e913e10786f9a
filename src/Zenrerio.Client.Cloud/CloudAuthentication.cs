/*
 * Hands out one fixed Cloud access token and disables it for good once Cloud reports that exact
 * token as rejected. GetAccessTokenAsync checks cancellation, then the rejection flag, then the
 * optional expiry against the injected clock, before returning the stored token. Invalidate
 * compares the reported token in constant time and sets the flag that later GetAccessTokenAsync
 * calls read.
 */
using System.Net.Http.Headers;

namespace Zenrerio.Client.Cloud;

/// <summary>Signals that Cloud rejected the selected machine access token.</summary>
public sealed class CloudAuthenticationException : InvalidOperationException
{
    /// <summary>Creates a sanitized Cloud authentication failure.</summary>
    public CloudAuthenticationException(string code, string message)
        : base(message) => Code = code;

    /// <summary>Gets the stable diagnostic code.</summary>
    public string Code { get; }
}

/// <summary>Provides a static machine credential with optional local Client expiry enforcement.</summary>
public sealed class StaticCloudAccessTokenProvider : ICloudAccessTokenProvider
{
    private readonly CloudAccessToken _token;
    private readonly Func<DateTimeOffset> _nowProvider;
    /// <summary>
    /// Stays 0 until Invalidate matches the token, then becomes 1 and is never reset, so only a new
    /// instance recovers.
    /// </summary>
    private int _invalidated;

    /// <summary>Creates a provider for one secret-manager-resolved access token.</summary>
    public StaticCloudAccessTokenProvider(string accessToken, Func<DateTimeOffset>? nowProvider = null)
    {
        _token = CloudAccessToken.Create(accessToken);
        // The injected clock lets tests fix the current time; the default is UTC.
        _nowProvider = nowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public ValueTask<CloudAccessToken> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Rejection is checked before expiry, so a token that is both rejected and expired reports
        // ACCESS_TOKEN_REJECTED.
        if (Volatile.Read(ref _invalidated) != 0)
            throw new CloudAuthenticationException(
                "ACCESS_TOKEN_REJECTED",
                "Zenrerio Cloud rejected the configured access token. Replace the credential and restart Client.");
        // Expiry is inclusive: with expiresAt 12:00 and now exactly 12:00, the token already
        // counts as expired. Tokens without ExpiresAt skip this check.
        if (_token.ExpiresAt is { } expiresAt && expiresAt <= _nowProvider())
            throw new CloudAuthenticationException(
                "ACCESS_TOKEN_EXPIRED",
                "The configured Zenrerio Cloud access token has expired.");
        return ValueTask.FromResult(_token);
    }

    public void Invalidate(string? rejectedToken)
    {
        // A rejection reported for a different token value leaves this provider usable.
        if (CryptographicEquals(_token.Value, rejectedToken))
            Interlocked.Exchange(ref _invalidated, 1);
    }

    private static bool CryptographicEquals(string left, string? right)
    {
        var leftBytes = System.Text.Encoding.UTF8.GetBytes(left);
        var rightBytes = System.Text.Encoding.UTF8.GetBytes(right!);
        try
        {
            // FixedTimeEquals returns false for inputs of different lengths, and for equal lengths
            // takes the same time wherever the bytes differ.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            // Both byte copies of the secret are overwritten after the comparison.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(leftBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}

/*
 * Reduces an exception to its full type name and HResult, leaving out message and stack trace.
 */
namespace Zenrerio.Client.Diagnostics;
public static class DiagnosticExceptionPolicy {public static DiagnosticExceptionDetails Summarize(Exception exception){ArgumentNullException.ThrowIfNull(exception);return new(exception.GetType().FullName?? exception.GetType().Name,exception.HResult);}}

using System.Threading;

namespace Calbemex;

/// <summary>
/// Per-call correlation IDs for the client. The currently active id is stored in an
/// <see cref="AsyncLocal{T}"/>, so logs, relay requests, and analytics emitted from inside an
/// awaited chain inherit the same id automatically. Mirrors the server's
/// <c>BaseService.GenerateCorrelationId()</c> 8-char hex shape so a session-wide grep finds
/// matching pairs on both sides.
///
/// Typical use:
/// <code>
/// using var _ = CorrelationContext.Push(CorrelationContext.NewId());
/// await _gameApi.RelayActionAsync(...);
/// // Anything the API or analytics layer logs while `_` is alive carries the same id.
/// </code>
/// </summary>
public static class CorrelationContext
{
    private static readonly AsyncLocal<string?> _current = new();

    /// <summary>
    /// Outside any Push scope this is an empty string, never null.
    /// </summary>
    public static string Current => _current.Value ?? string.Empty;

    /// <summary>
    /// First 8 hex chars of a GUID without dashes, matching the server's id shape.
    /// </summary>
    public static string NewId() => System.Guid.NewGuid().ToString("N")[..8];

    public static System.IDisposable Push(string id)
    {
        // Remembering the outer id lets nested Push scopes restore it on dispose instead of
        // clearing it.
        var previous = _current.Value;
        _current.Value = id;
        return new Popper(previous);
    }

    private sealed class Popper : System.IDisposable
    {
        private readonly string? _previous;
        public Popper(string? previous) => _previous = previous;
        /// <summary>
        /// Writes to AsyncLocal inside an awaited method do not flow back to callers, so the
        /// dispose should run in the same async flow as the Push.
        /// </summary>
        public void Dispose() => _current.Value = _previous;
    }
}

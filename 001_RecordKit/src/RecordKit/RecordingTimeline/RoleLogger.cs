using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Same suffixing, exposed as ILogger&lt;T&gt; so the typed WithRole can return it.
/// </summary>
internal sealed class RoleLogger<T> : RoleLogger, ILogger<T>
{
    internal RoleLogger(ILogger inner, string suffix) : base(inner, suffix) { }
}

/// <summary>
/// Wraps an inner <see cref="ILogger"/> so every log message gets a suffix (typically
/// <c>" role=&lt;name&gt;"</c>) appended to its rendered text. Used to attribute log messages
/// from multiple concurrent recordings sharing one <see cref="ILogger"/> backend to the
/// specific recording the message came from.
/// </summary>
/// <remarks>
/// The suffix is appended to the rendered message, so it shows up in every
/// <see cref="ILogger"/> sink, including sinks that don't serialize message templates as
/// structured key-value pairs.
/// </remarks>
internal class RoleLogger : ILogger
{
    private readonly ILogger _inner;
    private readonly string _suffix;

    internal RoleLogger(ILogger inner, string suffix)
    {
        _inner = inner;
        _suffix = suffix;
    }

    /// <summary>
    /// Scopes pass through unchanged; only rendered messages get the suffix.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        => _inner.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // Checked here so a disabled level does not build the suffixing formatter.
        if (!_inner.IsEnabled(logLevel)) return;
        // Copied to a local for the lambda to capture.
        string suffix = _suffix;
        // State goes to the inner logger unchanged, so structured fields stay as they were; only
        // the rendered text gains the suffix.
        _inner.Log(
            logLevel,
            eventId,
            state,
            exception,
            (s, e) => formatter(s, e) + suffix);
    }
}

/// <summary>
/// Helpers for enriching an <see cref="ILogger"/> with a per-recording <c>role=&lt;name&gt;</c>
/// field, so that log messages carry the role of the recording they came from.
/// </summary>
public static class LoggerRoleExtensions
{
    /// <summary>
    /// Wraps the logger so that every message produced through the returned instance has
    /// <c> role=&lt;role&gt;</c> appended to its rendered text. Safe to call with a null/empty
    /// role (returns the logger unchanged).
    /// </summary>
    public static ILogger WithRole(this ILogger logger, string? role)
        => logger.WithField("role", role);

    /// <summary>Generic variant of <see cref="WithRole(ILogger, string?)"/>.</summary>
    public static ILogger<T> WithRole<T>(this ILogger<T> logger, string? role)
        => string.IsNullOrEmpty(role) ? logger : new RoleLogger<T>(logger, " role=" + role);

    /// <summary>
    /// Wraps the logger so that every message produced through the returned instance has
    /// <c> {key}={value}</c> appended to its rendered text. No-op when value is null/empty.
    /// </summary>
    public static ILogger WithField(this ILogger logger, string key, string? value)
        => string.IsNullOrEmpty(value) ? logger : new RoleLogger(logger, " " + key + "=" + value);
}

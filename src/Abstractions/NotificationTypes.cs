/*
 * Holds email alert settings and the outcome of one notification attempt.
 */
using CyteBex.Core.Events;

namespace CyteBex.Core.Abstractions;

public sealed record EmailSettings
{
    public string Host { get; init; } = "smtp.gmail.com";

    public int Port { get; init; } = 587;

    public string FromAddress { get; init; } = string.Empty;

    public string ToAddress { get; init; } = string.Empty;

    public Severity MinimumSeverity { get; init; } = Severity.Alert;

    public bool IsEnabled { get; init; }

    public TimeSpan MinimumInterval { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Checks only that host, port and both addresses are set; the enabled flag, severity and
    /// interval play no part.
    /// </summary>
    public bool IsComplete =>
        Host.Length > 0
        && Port > 0
        && FromAddress.Length > 0
        && ToAddress.Length > 0;
}

public sealed record NotificationResult(
    bool Succeeded,
    string Message);

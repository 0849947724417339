using System.Net;

namespace CyteBex.Core.Abstractions;

/// <summary>
/// One captured network event, normalised into the same shape the rest of the app uses.
/// </summary>
public sealed record NetworkTelemetryEvent
{
    /// <summary>The kind of event (connect, accept, data sent, data received).</summary>
    public required NetworkTelemetryEventKind Kind { get; init; }

    /// <summary>When the platform reported the event.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Protocol name.</summary>
    public required string Protocol { get; init; }

    /// <summary>Local endpoint of the flow.</summary>
    public required IPAddress LocalAddress { get; init; }

    /// <summary>Local port.</summary>
    public required int LocalPort { get; init; }

    /// <summary>Remote endpoint of the flow.</summary>
    public required IPAddress RemoteAddress { get; init; }

    /// <summary>Remote port.</summary>
    public required int RemotePort { get; init; }

    /// <summary>Owning OS process id.</summary>
    public int ProcessId { get; init; }

    /// <summary>How many bytes the event accounted for.</summary>
    public long Size { get; init; }
}

/// <summary>Kinds of captured network events.</summary>
public enum NetworkTelemetryEventKind
{
    /// <summary>An application opened a connection (outbound).</summary>
    Connect,

    /// <summary>An application accepted a connection (inbound).</summary>
    Accept,

    /// <summary>An application sent bytes through an established flow.</summary>
    Send,

    /// <summary>An application received bytes through an established flow.</summary>
    Receive,

    /// <summary>An application's connection attempt failed.</summary>
    ConnectFailed,
}

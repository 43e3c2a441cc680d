using System.Collections.Generic;

namespace Pelsara.App.Messages;

/// <summary>
/// Inner message class containing the actual event data
/// Serialized to JSON in the 'data' field of the SSE event
/// </summary>
public record PowerShellCustomEvent(
    string EventType,
    Dictionary<string, object> Data
);

/// <summary>
/// Outer message envelope for SSE transmission
/// Separates routing metadata (EventType) from payload (EventData)
/// </summary>
public record PowerShellEventMessage(
    string EventType,
    object EventData
);

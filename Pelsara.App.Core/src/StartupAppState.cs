/*
 * Holds a path and optional JSON state that Consume reads once as a typed value.
 */
using System.Text.Json;

namespace Pelsara.App;

public class StartupAppState
{
    public string? Path { get; set; }
    public JsonElement? State { get; set; }

    public T? Consume<T>()
    {
        if (State is null)
            return default;

        var value = JsonSerializer.Deserialize<T>(State.Value);

        // Cleared so that later calls return default.
        State = null;
        return value;
    }
}

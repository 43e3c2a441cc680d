/*
 * Joins the given segments with '/' into Path, so {"a","b"} becomes "a/b"; the optional State is
 * kept unchanged.
 */
using System.Linq;

namespace Pelsara.App.Messages;

public record GotoPathMessage
{
    public string Path { get; }
    public object? State { get; }
    public GotoPathMessage(string[] paths, object? state = null)
    {
        Path = string.Join('/', paths);
        State = state;
    }
}

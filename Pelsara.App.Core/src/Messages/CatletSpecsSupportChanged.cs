/*
 * Record carrying a single Supported flag; records compare by value, so equal flags give equal
 * instances.
 */
namespace Pelsara.App.Messages;

public record CatletSpecsSupportChanged(bool Supported);

/*
 * Reply payload that carries one required boolean, read from an envelope's Data.
 */
namespace Pelsara.App.IPC;

public class BooleanResponse
{
    public required bool Value { get; set; }
}

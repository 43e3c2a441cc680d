/*
 * Confirmation response that requires a VirtualDiskIds array at creation, plus a settable
 * Confirmed flag.
 */
namespace Pelsara.App.Messages;

public class DeleteVirtualDisksConfirmedMessage : IConfirmationResponse
{
    public required string[] VirtualDiskIds { get; init; }
    public bool Confirmed { get; set; }
}

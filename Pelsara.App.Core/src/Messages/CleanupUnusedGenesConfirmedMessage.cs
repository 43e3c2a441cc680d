/*
 * Implements IConfirmationResponse with only a settable Confirmed flag, which is false until
 * assigned.
 */
namespace Pelsara.App.Messages;

public class CleanupUnusedGenesConfirmedMessage : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

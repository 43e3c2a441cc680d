/*
 * Confirmation response that records only whether the user confirmed removal.
 */
namespace Pelsara.App.Messages;

public class RemoveConnectionConfirmedMessage : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

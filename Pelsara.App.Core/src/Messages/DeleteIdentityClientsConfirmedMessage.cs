/*
 * Confirmation response that carries nothing except a settable Confirmed flag, false by default.
 */
namespace Pelsara.App.Messages;

public class DeleteIdentityClientsConfirmedMessage : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

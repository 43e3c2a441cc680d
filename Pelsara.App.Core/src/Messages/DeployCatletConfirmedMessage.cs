/*
 * Confirmation response that carries only a settable Confirmed flag, which defaults to false.
 */
namespace Pelsara.App.Messages;

public class DeployCatletConfirmedMessage : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

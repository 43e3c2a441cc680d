/*
 * Confirmation response holding just the user's choice in Confirmed.
 */
namespace Pelsara.App.Messages;

public class ResolveLocalClientDecision : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

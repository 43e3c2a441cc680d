/*
 * Confirmation response that records only whether saving the comment was confirmed.
 */
namespace Pelsara.App.Messages;

public class SaveSpecificationCommentConfirmedMessage : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

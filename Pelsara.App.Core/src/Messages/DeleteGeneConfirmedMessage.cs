/*
 * Confirmation response whose GeneId must be given at creation, alongside a settable Confirmed
 * flag.
 */
namespace Pelsara.App.Messages;

public class DeleteGeneConfirmedMessage : IConfirmationResponse
{
    public required string GeneId { get; init; }
    public bool Confirmed { get; set; }
}

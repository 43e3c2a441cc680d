/*
 * Confirmation response whose CatletId must be set in the initializer; Confirmed is false until
 * assigned.
 */
namespace Pelsara.App.Messages;

public class DeleteCatletConfirmedMessage : IConfirmationResponse
{
    public required string CatletId { get; init; }
    public bool Confirmed { get; set; }
}

/*
 * Confirmation response naming the catlet to stop and whether it is a hard stop.
 */
namespace Pelsara.App.Messages;
public class StopCatletConfirmedMessage : IConfirmationResponse
{
    public required string CatletId { get; init; }
    public required bool IsHardStop { get; init; }
    public bool Confirmed { get; set; }
}

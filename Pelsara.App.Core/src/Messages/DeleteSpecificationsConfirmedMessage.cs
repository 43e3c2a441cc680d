/*
 * Confirmation response that requires a SpecificationIds array at creation, plus a settable
 * Confirmed flag.
 */
namespace Pelsara.App.Messages;

public class DeleteSpecificationsConfirmedMessage : IConfirmationResponse
{
    public required string[] SpecificationIds { get; init; }
    public bool Confirmed { get; set; }
}

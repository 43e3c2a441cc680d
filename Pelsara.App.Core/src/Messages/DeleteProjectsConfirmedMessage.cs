/*
 * Confirmation response that requires a ProjectIds array at creation, plus a settable Confirmed
 * flag.
 */
namespace Pelsara.App.Messages;

public class DeleteProjectsConfirmedMessage : IConfirmationResponse
{
    public required string[] ProjectIds { get; init; }
    public bool Confirmed { get; set; }
}

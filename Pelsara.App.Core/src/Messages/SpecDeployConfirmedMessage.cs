namespace Pelsara.App.Messages;
/// <summary>
/// Answer from the deploy dialog, carrying the specification to deploy.
/// </summary>
public class SpecDeployConfirmedMessage: IConfirmationResponse
{
    /// <summary>
    /// The specification ID to deploy
    /// </summary>
    public required string SpecificationId { get; init; }
    public bool Confirmed { get; set; }
}

namespace Pelsara.App.Messages;

/// <summary>
/// Message sent when user confirms rollback to a specification version.
/// </summary>
public class RollbackSpecificationVersionConfirmedMessage : IConfirmationResponse
{
    /// <summary>
    /// Gets or sets whether the rollback was confirmed.
    /// </summary>
    public bool Confirmed { get; set; }
}

namespace Pelsara.App.Messages;

/// <summary>
/// Message sent from key rotation confirmation dialog to notify parent that user has confirmed key rotation.
/// </summary>
public class RotateIdentityClientKeyConfirmedMessage : IConfirmationResponse
{
    /// <summary>
    /// Gets or sets the ID of the client whose key is to be rotated.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Gets or sets whether the key rotation was confirmed.
    /// </summary>
    public bool Confirmed { get; set; }
}

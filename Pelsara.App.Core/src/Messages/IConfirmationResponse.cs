namespace Pelsara.App.Messages;

/// <summary>
/// Answer of a confirmation dialog; the dialog sets Confirmed.
/// </summary>
public interface IConfirmationResponse
{
    bool Confirmed { get; set; }
}

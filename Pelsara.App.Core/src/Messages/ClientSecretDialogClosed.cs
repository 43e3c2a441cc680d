/*
 * Implements IConfirmationResponse with just a settable Confirmed flag that starts out false.
 */
namespace Pelsara.App.Messages;

public class ClientSecretDialogClosed : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

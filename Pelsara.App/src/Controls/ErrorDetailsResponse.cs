/*
 * Response object attached to the error details dialog; records whether it was confirmed.
 */
using Pelsara.App.Messages;

namespace Pelsara.App.Controls;

public class ErrorDetailsResponse : IConfirmationResponse
{
    public bool Confirmed { get; set; }
}

/*
 * Exception type caught by the module refresh, which then returns its existing cache unchanged.
 */
namespace Pelsara.App.Services;

public class NoInternetConnectionException : Exception
{
    public NoInternetConnectionException()
    {

    }
    public NoInternetConnectionException(string message)
        : base(message)
    {
    }

    public NoInternetConnectionException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

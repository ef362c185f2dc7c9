/*
 * Defines an exception type whose only constructor takes no arguments.
 */
namespace IxtaVex.Sdk.Api;

public class OnceTimeoutException : Exception
{
    public OnceTimeoutException()
    {
    }
}

/*
 * Thrown by ResolveAsync when staff access can be neither fetched nor recovered from cache.
 */
namespace Garvora.Core.Staff;

public sealed class StaffScopeUnavailableException : Exception
{
    public StaffScopeUnavailableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

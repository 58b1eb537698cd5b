/*
 * Log severity levels declared from Debug, the zero default, up to Error.
 */
namespace Garvora.Core.Support;

public enum CoreLogLevel
{
    Debug,
    Info,
    Warning,
    Error
}

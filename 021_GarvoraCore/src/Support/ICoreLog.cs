/*
 * Single logging sink taking a level, category, message and optional exception.
 */
namespace Garvora.Core.Support;

public interface ICoreLog
{
    void Write(CoreLogLevel level, string category, string message, Exception? error = null);
}

/*
 * Abstracts opening an external URL; the bool reports whether it opened.
 */
namespace Garvora.Voice;

public interface IVoiceExternalLinkOpener
{
    bool OpenUrl(string url);
}

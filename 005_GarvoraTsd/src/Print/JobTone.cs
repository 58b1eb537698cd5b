/*
 * Tones a print job can be shown with, from info to danger.
 */
namespace Garvora.Tsd.Print;

public enum JobTone
{
    Info,
    Success,
    Warning,
    Danger,
}

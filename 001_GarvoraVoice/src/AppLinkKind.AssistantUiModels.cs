/*
 * Three link kinds with no explicit values, so Page is 0, LocationSettings 1 and Integration 2.
 */
namespace Garvora.Voice;

public enum AppLinkKind
{
    Page,
    LocationSettings,
    Integration
}

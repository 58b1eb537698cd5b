/*
 * Declares the voice key actions and the module's name constant.
 */
namespace Garvora.Voice;

public enum VoiceKeyAction { PushToTalk, Confirm, Cancel, RepeatLast, NextAnnouncement }
public static class VoiceModule
{
    public const string Name = "Garvora.Voice";
}

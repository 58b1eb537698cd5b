/*
 * Enumerates five voice phases, from Idle through to Speaking.
 */
namespace Garvora.Voice;

public enum VoicePhase { Idle, Listening, Processing, Confirming, Speaking }

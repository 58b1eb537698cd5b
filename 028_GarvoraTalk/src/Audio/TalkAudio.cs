/*
 * Pairs raw audio bytes with their MIME type string.
 */
namespace Garvora.Talk.Audio;

public sealed record TalkAudio(byte[] Bytes, string Mime);

/*
 * The voice area's tabs, from menu through to account.
 */
namespace Garvora.Business.Voice;

public enum VoiceTab { Menu, Labels, Codes, Locations, Orders, Account }

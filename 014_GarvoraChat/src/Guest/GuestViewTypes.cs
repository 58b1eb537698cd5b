/*
 * Defines the inbox views and the string constants for notice codes and message types used on
 * guest threads.
 */
using System.Diagnostics.CodeAnalysis;

namespace Garvora.Chat.Guest
{
	public enum GuestInboxView { Mine, Unassigned, Open, Bot, Pending, Snoozed, Tickets, Resolved }

	public static class GuestInboxNotice { public const string NotFound = "conversation_not_found"; public const string FileTooLarge = "file_too_large"; public const string FileType = "unsupported_mime"; public const string SendFailed = "send_failed"; }

	/// <summary>
	/// GuestTicketLogic.GuestState treats a thread as in progress once it has an Outgoing message
	/// that is neither a draft nor pending.
	/// </summary>
	public static class GuestMessageType { public const string Incoming = "incoming"; public const string Outgoing = "outgoing"; public const string Bot = "bot"; public const string Activity = "activity"; public const string Note = "note"; }
}

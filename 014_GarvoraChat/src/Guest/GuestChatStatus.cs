/// Lifecycle statuses on a guest thread — stringly typed on purpose.
namespace Garvora.Chat.Guest
{
    public static class GuestChatStatus
    {
        public const string Open     = "open";
        public const string Bot      = "bot";
        /// <summary>
        /// Pending is shown to guests as the waiting state; see GuestTicketLogic.GuestState.
        /// </summary>
        public const string Pending  = "pending";
        public const string Resolved = "resolved";
    }
}

namespace Garvora.Chat.Guest
{
    /// <summary>A stored guest attachment, ready to go on a message.</summary>
    public sealed record GuestUploadResult
    {
        /// <summary>Storage key of the upload.</summary>
        public string Key { get; init; } = "";
    }
}

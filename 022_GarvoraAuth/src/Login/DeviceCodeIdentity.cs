namespace Garvora.Auth.Login
{
    /// <summary>
    /// The identity a paired display device holds.
    /// </summary>
    public sealed record DeviceCodeIdentity(
        bool IsDeviceStaff,
        string? OwnerId = null,
        string? LocationId = null,
        string? Role = null,
        string? TargetPage = null)
    {
        /// <summary>The device's own identity, with no staff role, owner, location or target page.</summary>
        public static readonly DeviceCodeIdentity Self = new DeviceCodeIdentity(false, null, null, null, null);
    }
}

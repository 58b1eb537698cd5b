/*
 * Fixed snake_case strings for lifecycle values: the distribution channels, the next actions that
 * can be suggested, and the reason codes.
 */
namespace Garvora.Auth.Account;

/// <summary>
/// Each channel name joins a platform with a distribution route, such as store or direct on Windows
/// and deb or snap on Linux.
/// </summary>
public static class LifecycleChannels
{
    public const string WindowsStore = "windows_store";
    public const string WindowsDirect = "windows_direct";
    public const string LinuxDeb = "linux_deb";
    public const string LinuxSnap = "linux_snap";
}

/// <summary>
/// None maps to the literal text "none", not to null or an empty string.
/// </summary>
public static class LifecycleNextActions
{
    public const string None = "none";
    public const string ConfirmEmail = "confirm_email";
    public const string Retry = "retry";
    public const string ContinueSetup = "continue_setup";
    public const string SwitchCloud = "switch_cloud";
    public const string DisconnectDevice = "disconnect_device";
    public const string Quote = "quote";
}

public static class LifecycleReasons
{
    public const string RegistrationClosed = "registration_closed";
    public const string DataIntakeClosed = "data_intake_closed";
    public const string ProtectedAccount = "protected_account";
    public const string ShowcaseLocked = "showcase_locked";
    public const string IdentityOwnsAccount = "identity_owns_account";
    public const string PartnerLastAdmin = "partner_last_admin";
    public const string BusinessTypeUnknown = "business_type_unknown";
}

using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>
/// The authenticator-code (TOTP) step's messages, beside <see cref="UiStrings"/>. The table ships no
/// resource files yet, so each text reads as its key until one is added.
/// </summary>
public static class AuthStrings
{
    public static readonly GarvoraStringTable Table = new(typeof(AuthStrings).Assembly, $"{typeof(AuthStrings).Namespace}.AuthStrings", "auth");

    public static string TotpWrongCode => Table.Get(Keys.TotpWrongCode);
    public static string TotpExpired => Table.Get(Keys.TotpExpired);
    public static string TotpNoNetwork => Table.Get(Keys.TotpNoNetwork);
    public static string TotpFailed => Table.Get(Keys.TotpFailed);

    public static readonly string[] AllKeys =
    {
        Keys.TotpWrongCode, Keys.TotpExpired, Keys.TotpNoNetwork, Keys.TotpFailed,
    };

    /// <summary>Key names, one constant per string.</summary>
    public static class Keys
    {
        public const string TotpWrongCode = "TotpWrongCode";
        public const string TotpExpired = "TotpExpired";
        public const string TotpNoNetwork = "TotpNoNetwork";
        public const string TotpFailed = "TotpFailed";
    }

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}

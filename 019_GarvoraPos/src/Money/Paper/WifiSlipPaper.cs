/*
 * Builds a Wi-Fi slip whose QR holds a "WIFI:" string made of the type, the escaped SSID, the
 * password unless the network is open, and the hidden flag. The printed text shows the network
 * name and the password. SecurityOf keeps an explicit WEP or nopass. Otherwise it picks WPA when a
 * password is present and nopass when it is not. ToInput trims the SSID before using it for both
 * the text and the QR. Valid is a separate check on form input.
 */
using System.Text.RegularExpressions;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money.Paper;

/// <summary>Wi-Fi slip; the QR is the de-facto "WIFI:" URI scanned by phone cameras.</summary>
public sealed record WifiSlipData(string Ssid, string Password, string Lang, string? LocationName = null, string? Security = null, bool Hidden = false);

public static partial class WifiSlipPaper
{
    public const string Doc = "pos.wifi";
    public const int SsidMax = 32, PasswordMax = 63;

    public static string SecurityOf(WifiSlipData w) =>
        w.Security is "WEP" or "nopass" ? w.Security : (w.Password.Length > 0 ? "WPA" : "nopass");

    /// <summary>
    /// Puts a backslash before each backslash, semicolon, comma, colon or double quote. For
    /// example, "a;b" becomes "a\;b".
    /// </summary>
    [GeneratedRegex("([\\\\;,:\"])")] private static partial Regex EscRx();
    private static string Esc(string s) => EscRx().Replace(s, "\\$1");

    public static string Qr(WifiSlipData w)
    {
        var sec = SecurityOf(w);
        var f = new List<string> { "T:" + sec, "S:" + Esc(w.Ssid) };
        if (sec != "nopass") f.Add("P:" + Esc(w.Password));
        if (w.Hidden) f.Add("H:true");
        // For example, a WPA network "Cafe" with password "pw" gives "WIFI:T:WPA;S:Cafe;P:pw;;".
        return "WIFI:" + string.Join(";", f) + ";;";
    }

    /// <summary>
    /// Counts Unicode code points, so a surrogate pair counts as one character, where string Length
    /// would count two.
    /// </summary>
    private static int CodePoints(string s) => s.EnumerateRunes().Count();

    /// <summary>The bounds the form enforces: a trimmed, non-empty SSID within 32 code points and a password within 63, with one required for WPA/WEP — an empty one stays allowed for an open network.</summary>
    public static bool Valid(string? ssid, string? password, string? security = null)
    {
        if (ssid == null || password == null) return false;
        var s = ssid.Trim();
        if (s.Length == 0 || CodePoints(s) > SsidMax || CodePoints(password) > PasswordMax) return false;
        // This checks the security argument as given, not SecurityOf. A null or any other value
        // allows an empty password.
        return security is not ("WPA" or "WEP") || password.Length > 0;
    }

    public static PaperInput ToInput(WifiSlipData w)
    {
        var l = PaperTexts.For(PaperTexts.Guest, w.Lang);
        var sec = SecurityOf(w);
        var ssid = w.Ssid.Trim();
        return new PaperInput
        {
            Title = string.IsNullOrEmpty(w.LocationName) ? null : w.LocationName,
            Subtitle = l["wifiTitle"],
            Items = [new PaperItem(l["wifiNetwork"], ssid)],
            Totals = [new PaperTotal(l["wifiPassword"] + ":", sec == "nopass" ? l["wifiOpen"] : w.Password, Big: true, Bold: true)],
            Qr = Qr(w with { Ssid = ssid }),
            Footer = l["wifiQrCaption"],
        };
    }

    public static PrintDocument Build(WifiSlipData w, PrintDocApplied ap) => ToInput(w).Build(ap);
}

/*
 * Builds and reads the generic toast XML shared by all notification channels. Build writes the
 * launch envelope from NotificationLaunch.Format on the root and on each button, and escapes every
 * attribute and text value. LaunchOf and TextsOf parse that same shape back, so a WNS toast can be
 * posted again through NotificationCenter. BindingData goes with the {body} placeholder that Build
 * writes when BindBody is set.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Ümumi toast quruluşu.
/// </summary>
public static class ToastXml
{
    /// <summary>Gövdə bağlamasının açarı.</summary>
    public const string BodyKey = "body";

    public static string Build(string surface, AppNotification n)
    {
        // The XML is assembled by hand, so every interpolated value goes through Escape to keep
        // quotes and angle brackets from breaking the markup.
        var sb = new StringBuilder(
            $"<toast activationType=\"protocol\" launch=\"{Escape(NotificationLaunch.Format(surface, n.Data))}\"");
        if (!string.IsNullOrEmpty(n.Scenario)) sb.Append($" scenario=\"{Escape(n.Scenario)}\"");

        sb.Append("><visual><binding template=\"ToastGeneric\">");
        if (!string.IsNullOrWhiteSpace(n.Title))
            sb.Append($"<text>{Escape(n.Title)}</text>");
        // With BindBody, the body text is left out in favour of the literal {body} placeholder,
        // and the real text comes from BindingData.
        if (!string.IsNullOrWhiteSpace(n.Body))
            sb.Append(n.BindBody
                ? $"<text>{{{BodyKey}}}</text>"
                : $"<text>{Escape(n.Body)}</text>");
        sb.Append("</binding></visual>");

        if (n.Buttons.Count > 0)
        {
            // Şablon maksimum 5 action qəbul edir.
            sb.Append("<actions>");
            // Buttons past the fifth are dropped without notice; each button carries the
            // notification data plus its own action in its arguments.
            foreach (var b in n.Buttons.Take(5))
                sb.Append($"<action activationType=\"protocol\" content=\"{Escape(b.Label)}\""
                    + $" arguments=\"{Escape(NotificationLaunch.Format(surface, n.Data, b.Action))}\"/>");
            sb.Append("</actions>");
        }

        if (n.Silent) sb.Append("<audio silent=\"true\"/>");
        sb.Append("</toast>");
        return sb.ToString();
    }

    /// <summary>
    /// Bağlama lüğəti (<see cref="AppNotification.BindBody"/>).
    /// Null — bağlama lazım deyil.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? BindingData(AppNotification n) =>
        n.BindBody && !string.IsNullOrWhiteSpace(n.Body)
            ? new Dictionary<string, string> { [BodyKey] = n.Body }
            : null;

    /// <summary>Toast-ın <c>launch</c> atributu (<see cref="NotificationLaunch.Format"/> bununla eyni zərfi çıxarır).</summary>
    public static string? LaunchOf(string toastXml)
    {
        // Malformed XML gives null rather than an exception.
        try { return XDocument.Parse(toastXml).Root?.Attribute("launch")?.Value; }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// Toast-ın ekran mətni (başlıq həmişə əvvəl).
    /// </summary>
    public static (string? Title, string? Body) TextsOf(string toastXml)
    {
        try
        {
            var texts = XDocument.Parse(toastXml).Descendants("text").Select(t => t.Value).ToList();
            // Only the first two text elements in document order are used, as title and body, so a
            // toast with only a body text reports it as the title.
            return (texts.ElementAtOrDefault(0), texts.ElementAtOrDefault(1));
        }
        catch (XmlException) { return (null, null); }
    }

    /// <summary>
    /// SecurityElement.Escape replaces ampersand, angle brackets, double quote and apostrophe with
    /// entity references.
    /// </summary>
    static string Escape(string s) => System.Security.SecurityElement.Escape(s)!;
}

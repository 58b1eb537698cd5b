/*
 * Gives the Taking screen its guest-allergy helpers by forwarding to TicketGuestAllergy, adding an
 * option gate and a menu flattening.
 */
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

public static class TakingGuestAllergy
{
    /// <summary>
    /// Needs the screen option on, then asks GuestAllergies with the location's business type,
    /// whether any unsent or sent line exists, and the current allergy.
    /// </summary>
    public static bool Offered(TakingUi ui, TakingScreenOptions options) =>
        options.GuestAllergy && GuestAllergies.Offered(ui.Location?.BusinessType,
            ui.Lines.Count > 0 || ui.SentLines.Count > 0, ui.GuestAllergy);

    public static string Names(IEnumerable<string> codes, string locale) =>
        TicketGuestAllergy.Names(codes, locale);

    public static string NameOf(string code, string locale) => TicketGuestAllergy.NameOf(code, locale);

    public static string PlaqueText(GuestAllergy value, string title, string locale) =>
        TicketGuestAllergy.PlaqueText(value, title, locale);

    public static string MarkText(IEnumerable<string> matches, string contains, string locale) =>
        TicketGuestAllergy.MarkText(matches, contains, locale);

    /// <summary>
    /// All categories' items are flattened, so matching sees the whole menu.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> LineMatches(TakingUi ui) =>
        TicketGuestAllergy.LineMatches(ui.GuestAllergy, ui.Lines, ui.Categories.SelectMany(c => c.Items));
}

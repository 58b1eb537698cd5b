using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>The order-taking layout settings: receipt side and width, scale and layout mode.</summary>
public sealed record PosTakingGeometry
{
    /// <summary>
    /// There is no initializer, so a null document gives default(PosTicketSide), while a present
    /// document without the key falls back to Left.
    /// </summary>
    public PosTicketSide TicketSide { get; init; }
    public PosTicketWidth TicketWidth { get; init; } = PosTicketWidth.Normal;
    public PosUiScale UiScale { get; init; } = PosUiScale.Md;
    public PosLayoutMode LayoutMode { get; init; }

    public static PosTakingGeometry Of(JsonObject? a)
    {
        // A null document gives the property initializers.
        if (a is null) return new PosTakingGeometry();
        return new PosTakingGeometry
        {
            TicketSide = PosLookCodes.Pick(a, "ticketSide", PosTicketSide.Left),
            TicketWidth = PosLookCodes.Pick(a, "ticketWidth", PosTicketWidth.Normal),
            UiScale = PosLookCodes.Pick(a, "uiScale", PosUiScale.Md),
            LayoutMode = PosLookCodes.Pick(a, "layoutMode", PosLayoutMode.Auto),
        };
    }

    /// <summary>The device's own scale / side over these values; unchanged when neither is set.</summary>
    public PosTakingGeometry WithDevice(PosUiScale? uiScale, PosTicketSide? ticketSide)
    {
        // Returns the same instance when there is nothing to apply.
        if (!uiScale.HasValue && !ticketSide.HasValue) return this;
        return this with
        {
            UiScale = uiScale ?? UiScale,
            TicketSide = ticketSide ?? TicketSide,
        };
    }
}

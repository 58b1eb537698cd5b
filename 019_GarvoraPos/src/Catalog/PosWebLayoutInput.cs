/*
 * Layout request: window size and touch flag, density fields mirroring PosWebLayoutEnv, user
 * layout preferences with defaults, and an optional previous layout kind.
 */
namespace Garvora.Pos.Catalog;

public sealed record PosWebLayoutInput(
    double        Width,
    double        Height,
    bool          Touch,
    double?       Q                  = null,
    PosQSource    QSource            = PosQSource.Unverified,
    double?       QUpperBound        = null,
    int?          MinTicketRows      = null,
    PosLayoutMode LayoutMode         = PosLayoutMode.Auto,
    PosTicketWidth TicketWidth       = PosTicketWidth.Normal,
    PosUiScale    UiScale            = PosUiScale.Md,
    PosWebLayoutKind? Previous       = null);

using System;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// The stateful customer-screen sender: keeps the <see cref="CustomerScreenStage"/> (the thanks window lives
/// between moments) and turns each input into what goes on the wire this round — the lines and the device and
/// site frames. The support level every sender passes is <c>Full</c>.
/// </summary>
public sealed class CustomerScreenSender(TimeProvider? time = null)
{
    /// <summary>
    /// An injected TimeProvider lets tests move the clock across the thanks window.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// There is one stage per sender, so the thanks window carries over between calls.
    /// </summary>
    private readonly CustomerScreenStage _stage = new();

    /// <summary>Current phase (<c>idle</c> until the first moment).</summary>
    public string Phase => _stage.Phase;

    /// <summary>Decides the phase for one input and shapes the result for the caller’s wires.</summary>
    public CustomerDisplayPayload Next(
        CustomerScreenInput input,
        string? posThemeId,
        string? posThemeBase,
        Func<string, string?> knownThemeBase)
    {
        var texts = CustomerScreenTexts.For(input.Locale);
        var resolved = (input.Site ?? CustomerScreenSiteSource.Empty).Resolve(input.WorkspaceId, CustomerScreenSupport.Full);
        var config = resolved.Config;
        // Without config, thanks stay off. The stage still advances when no blob exists, so the
        // phase stays right for later moments.
        var phase = _stage.Next(input, config?.Thanks.On ?? false, config?.Thanks.Seconds ?? 5, _time.GetUtcNow());
        // The lines are what the customer sees now (empty outside the ticket and payment moments).
        var lines = phase is "ticket" or "payment" ? input.Lines : Array.Empty<string>();
        if (resolved.Raw is null)
            return new(lines, null, null);
        // The localized thank-you is the default unless the site sets its own text.
        var (device, site) = CustomerScreenPictures.FrameFor(input, phase, posThemeId, posThemeBase, knownThemeBase, texts.Thanks);
        return new(lines, device, site);
    }
}

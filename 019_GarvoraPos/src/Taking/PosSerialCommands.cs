using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking;

/// <summary>
/// <c>serialCapture</c> komutunun durumu: seri ekranı açıkken görünür; hedef satır yoksa
/// ya da hedef kilitliyse pasif.
/// </summary>
public static class PosSerialCommands
{
    /// <summary>Komut durumunu belirleyen fact adları.</summary>
    public static class Facts
    {
        /// <summary>Seri ekranı açık.</summary>
        public const string Screen = "serial.screen";

        /// <summary>Seri iliştirilebilecek bir hedef satır var.</summary>
        public const string Target = "serial.target";

        /// <summary>Hedef satır kilitli.</summary>
        public const string Locked = "serial.locked";
    }

    /// <summary>Komutun neden pasif olduğu.</summary>
    public enum Why
    {
        /// <summary>
        /// The command is enabled.
        /// </summary>
        None,

        /// <summary>Seri iliştirilebilecek hedef satır yok.</summary>
        NoTarget,

        /// <summary>Hedef satır kilitli.</summary>
        Locked,
    }

    /// <summary>
    /// No target is checked first, so it is reported even when the locked fact is also set.
    /// </summary>
    public static Why WhyOff(PosCommandContext c)
    {
        if (!c.Has(Facts.Target))
        {
            return Why.NoTarget;
        }

        return c.Has(Facts.Locked) ? Why.Locked : Why.None;
    }

    /// <summary>
    /// Komut kuralları — sipariş alınırken ve seri ekranı açıkken <c>serialCapture</c> durumu.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; }
        = new[]
        {
            new PosCommandRule(
                PosSerial.CommandId,
                static c =>
                {
                    // Returns null outside taking or when the serial screen is closed, so the rule
                    // gives no state.
                    if (!c.Taking || !c.Has(Facts.Screen))
                    {
                        return null;
                    }

                    // Enabled only when a target exists and is not locked.
                    return new PosCommandState(
                        PosSerial.CommandId,
                        WhyOff(c) == Why.None,
                        0);
                }),
        };
}

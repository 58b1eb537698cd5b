/*
 * Registers the screen factory for the receipt operation: with no session id it builds the bases
 * screen, and with one it reuses a session parked in Started or creates a new ReceivingSession for
 * that id. Deps and Open park the current session under its id in Started and then ask the context
 * to open the receipt session. A screen built for that id then takes the same object instead of
 * creating a fresh one. TryRemove hands each parked session out at most once.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using Garvora.Print;
using Garvora.Print.Windows;
using Garvora.Scan;
using Garvora.Scan.Windows.Camera;
using Garvora.Tsd.Receiving;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Receiving;

/// <summary>Экраны приёмки: без открытой сессии — выбор основания, с сессией — экран сессии приёмки.</summary>
[TsdUiModule(0)]
public static class ReceivingScreens
{
    public const string Owner = "WIN-12 · tsd-receiving";

    public static void Register(OperationRegistry registry)
    {
        registry.Register(TsdOperationKind.Receipt, Owner, ctx =>
        {
            var id = ctx.SessionId;
            if (id is null) return new ReceivingBasesScreen(ctx);
            // Сессия, начатая на предыдущем экране, берётся из Started; иначе создаётся по идентификатору.
            var s = Started.TryRemove(id, out var taken) ? taken : new ReceivingSession(Deps(ctx), id);
            return new ReceivingSessionScreen(ctx, s);
        });
    }

    /// <summary>
    /// Copies ReceivingDeps.For(ctx) with a with expression and replaces only OpenSession. When
    /// current is null or returns null, nothing is parked, and the screen for that id creates a new
    /// session.
    /// </summary>
    internal static ReceivingDeps Deps(TsdOperationContext ctx, Func<ReceivingSession>? current = null) =>
        ReceivingDeps.For(ctx) with
        {
            // Текущая сессия передаётся экрану, который откроется для этого идентификатора.
            OpenSession = id =>
            {
                var s = current?.Invoke();
                if (s != null) Started[id] = s;
                ctx.OpenSession(TsdOperationKind.Receipt, id);
            },
        };

    internal static void Open(TsdOperationContext ctx, ReceivingSession s)
    {
        // A session without an id cannot be keyed, so nothing is parked or opened.
        if (s.SessionId is not { } id) return;
        Started[id] = s;
        ctx.OpenSession(TsdOperationKind.Receipt, id);
    }

    internal static StatusChip Banner(string label, StatusTone tone, string? id)
    {
        var c = new StatusChip { Label = label, Tone = tone, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        if (id != null) c.TestId(id);
        return c;
    }

    /// <summary>
    /// Only the left margin changes; top, right and bottom are kept. For example, a margin of
    /// (0,6,0,0) with the default left becomes (8,6,0,0).
    /// </summary>
    internal static T Pad<T>(T e, double left = 8) where T : FrameworkElement { e.Margin = new Thickness(left, e.Margin.Top, e.Margin.Right, e.Margin.Bottom); return e; }

    /// <summary>
    /// Shared by all contexts and keyed ordinally. An entry stays until the factory removes it for
    /// a matching id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ReceivingSession> Started = new(StringComparer.Ordinal);
}

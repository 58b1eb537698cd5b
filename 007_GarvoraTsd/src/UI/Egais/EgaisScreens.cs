using System.IO;
using System;
using System.Net.Http;
using Garvora.Sync;
using Garvora.Platform;
using Garvora.Tsd.Egais;
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;

namespace Garvora.Tsd.UI.Egais;

/// <summary>ЕГАИС-экран ТСД: регистрация операции над <see cref="EgaisController"/>.</summary>
[TsdUiModule]
public static class EgaisScreens
{
    public const string Owner = "WIN-12 · tsd-egais";

    /// <summary>Источник бридж-гранта. Null — офлайн-грант текущей сессии.</summary>
    public static Func<TsdOperationContext, IEgaisGrantSource>? GrantSource { get; set; }

    /// <summary>Фабрика контроллера. Null — штатный <see cref="CreateController"/>.</summary>
    public static Func<TsdOperationContext, EgaisController>? ControllerFactory { get; set; }

    public static void Register(OperationRegistry registry)
    {
        // The factory is resolved each time a screen is created, so a ControllerFactory set after
        // registration still takes effect.
        registry.Register(TsdOperationKind.Egais, Owner, ctx =>
            new EgaisScreen(ctx, (ControllerFactory ?? CreateController)(ctx)));
    }

    /// <summary>Штатная сборка: файловое хранилище журнала (в памяти, если каталог недоступен),
    /// штатный <c>HttpEgaisBridgeApi.ForPairing</c> и штатный пейрер.</summary>
    public static EgaisController CreateController(TsdOperationContext ctx)
    {
        var grants = GrantSource?.Invoke(ctx) ?? DefaultGrants(ctx);
        var root = Path.Combine(ctx.Runtime.Layout.Root, "tsd", "egais");
        IEgaisStore store;
        // Failure to create the journal directory or open the file store falls back to an
        // in-memory journal, which is not kept when the controller is gone; exceptions other than
        // IOException still propagate.
        try
        {
            Directory.CreateDirectory(root);
            store = new FileEgaisStore(root, ctx.Who.Identity);
        }
        catch (IOException)
        {
            store = new MemoryEgaisStore();
        }
        return new EgaisController(
            store,
            pairing => HttpEgaisBridgeApi.ForPairing(pairing, grants),
            new EgaisPairingClient(),
            ctx.Runtime.StationId,
            Environment.MachineName,
            feedback: ctx.Feedback);
    }

    /// <summary>The signed-in user's offline grant, kept in the app's secret store (DPAPI files in
    /// the layout's secrets folder) so it outlives the screen and a restart offline.</summary>
    static IEgaisGrantSource DefaultGrants(TsdOperationContext ctx) => new OfflineGrantEgaisSource(
        OfflineGrantClient.ForSession(
            ctx.Runtime.Sessions,
            new SecretOfflineGrantStore(DpapiSecretStore.For(ctx.Runtime.Layout, "tsd"), "offline-grant"),
            () => ctx.Runtime.StationId),
        ctx.Who.OwnerId, ctx.Who.Sub, "work", () => ctx.Warehouse.LocationId);
}

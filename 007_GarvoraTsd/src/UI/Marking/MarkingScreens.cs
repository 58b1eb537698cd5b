/*
 * Registers the marking UI with the operation registry. Every marking kind gets a session screen,
 * and the relabel panel installs a shared label printer the first time it opens. The
 * receipt.marking slot shows the UPD panel only when IsRu holds for the context, and an empty
 * control otherwise. The static helpers turn session messages into display text, build status
 * chips and draw a DataMatrix as vector geometry. MarkingStringsTexts passes the UI string tables
 * to the session through IMarkingTexts as a single shared instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Print;
using Garvora.Scan.Windows.Camera;
using Garvora.Tsd.Marking;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Marking;

/// <summary>Экраны маркировки (WIN-12) — читает «как на ТСД».</summary>
[TsdUiModule]
public static class MarkingScreens
{
    public const string Owner = "WIN-12 · tsd-marking";

    public static void Register(OperationRegistry registry)
    {
        // Each kind in MarkingOperation.Kinds gets the same factory, so each opened operation gets
        // its own MarkingSessionScreen.
        foreach (var kind in MarkingOperation.Kinds)
            registry.Register(kind, Owner, ctx => new MarkingSessionScreen(ctx));
        // перемаркировка: панель сессии; печатает на принтер терминала.
        registry.RegisterPanel("marking.relabel", Owner, ctx =>
        {
            // Because of ??=, the printer is built only on the first panel open and captures that
            // first context's runtime and settings accessor; later contexts reuse it.
            MarkingLabelPrinter.Printer ??= new RuntimeMarkingLabelPrinter(Garvora.Tsd.UI.Print.TsdPrint.For(ctx.Runtime), () => ctx.Settings);
            return new RelabelScreen(ctx);
        });
        // сводная УПД — в слоте receipt.marking.
        registry.RegisterSlot("receipt.marking", Owner, (ctx, sid) =>
            MarkingOperation.IsRu(ctx) ? (object)new UpdPanel(ctx, sid)
                : new ContentControl());
        // The provider ignores its argument and always hands back the shared text adapter.
        MarkingOperation.InstallReceivingProvider(_ => MarkingStringsTexts.Instance);
    }

    /// <summary>
    /// Text, Journal and unknown kinds fall back to "" when Arg is null, while CurrentBox and
    /// UnknownCode expect Arg to be set. For PostedRecorded and PostedAwaiting, a positive Count
    /// appends the rejected-code note: Count 3 gives the base text, " · ", then RejectedCodes(3).
    /// </summary>
    internal static string MessageText(MarkingMessage m) => m.Kind switch
    {
        MarkingMessageKind.Text => m.Arg ?? "",
        MarkingMessageKind.NeedNetwork => MarkingStrings.NeedNetwork,
        MarkingMessageKind.CurrentBox => MarkingStrings.CurrentBox(m.Arg!, m.Count),
        MarkingMessageKind.NotProductCode => TsdShellStrings.NotProductCode,
        MarkingMessageKind.UnknownCode => TsdShellStrings.UnknownCode(m.Arg!),
        MarkingMessageKind.DisHint => MarkingStrings.DisHint,
        MarkingMessageKind.ScanBoxFirst => MarkingStrings.ScanBoxFirst,
        MarkingMessageKind.Journal => m.Arg ?? "",
        MarkingMessageKind.Posted => TsdShellStrings.Posted,
        MarkingMessageKind.PostedRecorded =>
            m.Count > 0
                ? MarkingStrings.PostedRecorded + " · " + MarkingStrings.RejectedCodes(m.Count)
                : MarkingStrings.PostedRecorded,
        MarkingMessageKind.PostedAwaiting =>
            m.Count > 0
                ? MarkingStrings.PostedAwaiting + " · " + MarkingStrings.RejectedCodes(m.Count)
                : MarkingStrings.PostedAwaiting,
        MarkingMessageKind.PostFailed => TsdShellStrings.PostFailed(m.Arg),
        MarkingMessageKind.PostNeedsNetwork => TsdShellStrings.PostNeedsNetwork,
        _ => m.Arg ?? "",
    };

    /// <summary>
    /// The chip is left-aligned with a 6-unit top margin, and a test id is attached only when one
    /// is passed.
    /// </summary>
    internal static StatusChip Banner(string label, StatusTone tone, string? id = null)
    {
        var c = new StatusChip
        {
            Label = label, Tone = tone,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (id != null) c.TestId(id);
        return c;
    }

    /// <summary>DataMatrix этикетки: чёрное на белом.
    /// <c>true</c> = модуль; поля и «тихая зона» — вектором, изображение
    /// растягивается до заданного размера.</summary>
    internal static UIElement DataMatrixImage(bool[][] modules, double size)
    {
        // The background square is sized from the row count alone. Each true module becomes a 1×1
        // rectangle shifted by 2 for the quiet zone: with n = 10 the canvas is 14×14 and module
        // (0,0) sits at (2,2).
        var n = modules.Length;
        var group = new GeometryGroup();
        for (var r = 0; r < n; r++)
            for (var c = 0; c < modules[r].Length; c++)
                if (modules[r][c])
                    group.Children.Add(new RectangleGeometry(
                        new Rect(c + 2, r + 2, 1, 1)));
        var drawing = new DrawingGroup
        {
            Children =
            {
                new GeometryDrawing(Brushes.White, null,
                    new RectangleGeometry(new Rect(0, 0, n + 4, n + 4))), // по 2 модуля поля с каждой стороны
                new GeometryDrawing(Brushes.Black, null, group),
            },
        };
        // Freezing makes the drawing immutable before it becomes the image source.
        drawing.Freeze();
        var image = new Image
        {
            Source = new DrawingImage(drawing),
            Width = size, Height = size,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Aliased edges keep scaled modules hard-edged instead of blurred by anti-aliasing.
        RenderOptions.SetEdgeMode(image, EdgeMode.Aliased); // чёткий этикет-модуль
        return image;
    }
}

/// <summary>Строки UI → тексты сессии (строки WIN-10, DRY).</summary>
public sealed class MarkingStringsTexts : IMarkingTexts
{
    /// <summary>
    /// Shared by Register's receiving provider and by every marking session.
    /// </summary>
    public static readonly MarkingStringsTexts Instance = new();

    /// <summary>
    /// Ok maps to an empty string, and any kind not listed falls through to the registered text.
    /// </summary>
    public string Verdict(MarkingVerdictKind kind) => kind switch
    {
        MarkingVerdictKind.Ok => "",
        MarkingVerdictKind.Incomplete => MarkingStrings.VIncomplete,
        MarkingVerdictKind.NotInUpd => MarkingStrings.VNotInUpd,
        MarkingVerdictKind.Taken => MarkingStrings.VTaken,
        MarkingVerdictKind.Retired => MarkingStrings.VRetired,
        MarkingVerdictKind.NotInStock => MarkingStrings.VNotInStock,
        _ => MarkingStrings.VRegistered,
    };

    public string NeedNetwork => MarkingStrings.NeedNetwork;

    public string BoxUnknown(string sscc) => MarkingStrings.BoxUnknown(sscc);
    public string BoxDisaggregated(string sscc) => MarkingStrings.BoxDisaggregated(sscc);
    public string BoxFailed(string reason) => MarkingStrings.BoxFailed(reason);
    public string BoxAccepted(string sscc) => MarkingStrings.BoxAccepted(sscc);
    public string BoxMixed(string sscc) => MarkingStrings.BoxMixed(sscc);
    public string BoxNotInUpd(string sscc, int n) => MarkingStrings.BoxNotInUpd(sscc, n);
    public string BoxSkipped(string sscc, int n) => MarkingStrings.BoxSkipped(sscc, n);
}

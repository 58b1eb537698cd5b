/*
 * Relabels a code: each claimed scan is classified with the context's options and passed to a
 * RelabelModel built around the shared marking controller, and the model's Changed event rebuilds
 * the whole body through the dispatcher. The body shows the hint, any message banner, one chip per
 * box code, the selected code with its DataMatrix and a print button, then the latest print note.
 * The hub claim is held only between Loaded and Unloaded.
 */
namespace Garvora.Tsd.UI.Marking;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garvora.Scan;
using Garvora.Tsd.Marking;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

/// <summary>Перемаркировка: сканируем код, получаем код короба и печатаем его этикетку. Использует тот же
/// <see cref="MarkingRuntime.Controller"/>, что и приёмка.</summary>
public sealed class RelabelScreen : UserControl
{
    private readonly TsdOperationContext _ctx;
    private readonly RelabelModel _m;
    private readonly StackPanel _body = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    private IDisposable? _claim;
    private string? _printNote;

    public RelabelScreen(TsdOperationContext ctx)
    {
        _ctx = ctx;
        _m = new RelabelModel(MarkingRuntime.Controller(ctx, MarkingStringsTexts.Instance), ctx.Feedback);
        _m.Changed += () => Dispatcher.BeginInvoke(Render);
        var scaffold = new ScreenScaffold
        {
            Title = MarkingStrings.Relabel,
            BackCommand = new RelayCommand(ctx.Close),
            Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        Content = TsdUx.Group("tsd-marking-relabel-screen", scaffold, MarkingStrings.Relabel);
        Loaded += (_, _) =>
        {
            // The print note is cleared before each scan so an earlier print outcome does not stay
            // on screen for a new code.
            _claim ??= _ctx.Hub.Claim(e => Dispatcher.BeginInvoke(async () =>
            {
                _printNote = null;
                await _m.ScanAsync(e.Classify(_ctx.ClassifyOptions));
            }));
            Render();
        };
        Unloaded += (_, _) => { _claim?.Dispose(); _claim = null; };
        Render();
    }

    private void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(TsdUx.Muted(MarkingStrings.RelabelHint));

        // A banner appears if either field is set: the NotProductCode kind uses the shell text,
        // and any other case shows Message, or an empty string when only the kind is set.
        if (_m.Message is not null || _m.MessageKind is not null)
        {
            var kind = _m.MessageKind == MarkingMessageKind.NotProductCode
                ? TsdShellStrings.NotProductCode
                : (_m.Message ?? "");
            _body.Children.Add(MarkingScreens.Banner(kind, StatusTone.Danger, "tsd-marking-message"));
        }
        foreach (var box in _m.BoxCodes)
        {
            // The chip equal to the model's current code is drawn as selected; tapping a chip
            // selects that box code in the model.
            _body.Children.Add(TsdUx.Chip(MarkingRules.Short(box), box == _m.Code, null, () => _m.Pick(box)));
        }

        if (_m.Code is { } code)
        {
            _body.Children.Add(TsdUx.Caption(MarkingRules.Short(code)));
            var matrix = MarkingDataMatrix.Encode(code);
            // Encode may return null, in which case only the caption and the print button are
            // shown for the code.
            if (matrix is not null)
            {
                _body.Children.Add(TsdUx.Group("tsd-marking-datamatrix", MarkingScreens.DataMatrixImage(matrix, 220), code));
            }
            var print = TsdUx.Button(MarkingStrings.RelabelPrint, "tsd-marking-print", () => _ = PrintAsync(),
                ButtonKind.Primary);
            print.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(TsdUx.Wrap(print));
        }

        if (_printNote is { } note)
        {
            _body.Children.Add(MarkingScreens.Banner(note, StatusTone.Warning));
        }
    }

    private async Task PrintAsync()
    {
        // The "no-printer" result is mapped to its localized text; any other result, including
        // null, becomes the note as it is, and null hides the warning banner.
        _printNote = await _m.PrintAsync() switch
        {
            "no-printer" => MarkingStrings.RelabelNoPrinter,
            var r => r,
        };
        // The note is screen state rather than model state, so the screen re-renders itself here.
        Render();
    }
}

/*
 * Keeps the state of a relabel screen. A scanned marking code becomes the code to print, while a
 * scanned box is expanded into its codes so one can be chosen with Pick. Each scan plays feedback,
 * updates the message and raises Changed. PrintAsync prints the chosen code through the shared
 * label printer.
 */
using Garvora.Scan;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Marking;

public sealed class RelabelModel
{
    private MarkingController _controller;
    private Action<TsdScanEventClass> _feedback;

    public RelabelModel(MarkingController controller, Action<TsdScanEventClass> feedback)
    {
        _controller = controller;
        _feedback = feedback;
        BoxCodes = [];
    }

    public event Action Changed;

    public string Code { get; private set; }
    public IReadOnlyList<string> BoxCodes { get; private set; }
    public string Message { get; private set; }
    public MarkingMessageKind? MessageKind { get; private set; }
    public bool Incomplete { get; private set; }

    public async Task ScanAsync(ScanClass sc)
    {
        // Resetting here makes box and other scans clear an earlier incomplete flag.
        Incomplete = false;
        switch (sc.Kind)
        {
            case ScanKind.Km:
                Code = sc.Code;
                BoxCodes = [];
                Incomplete = sc.Incomplete ?? false;
                _feedback(Incomplete ? TsdScanEventClass.MarkingIncomplete : TsdScanEventClass.Ok);
                // An incomplete code is still kept and printable, but it is shown with the
                // Incomplete text.
                if (!Incomplete) { Message = null; MessageKind = null; }
                else { Message = _controller.Text(MarkingVerdictKind.Incomplete); MessageKind = MarkingMessageKind.Text; }
                break;

            case ScanKind.Box:
                var (info, error) = await _controller.ExpandAsync(sc.Sscc ?? sc.Code).ConfigureAwait(false);
                // An unexpandable box leaves the previous code and box list unchanged. A null
                // error gives an empty message.
                if (info is null)
                {
                    _feedback(TsdScanEventClass.Blocked);
                    Message = error ?? ""; MessageKind = MarkingMessageKind.Text;
                }
                else
                {
                    BoxCodes = info.Codes.Select(c => c.Cis).ToList();
                    // The code stays empty until one of the box's codes is picked.
                    Code = null;
                    _feedback(TsdScanEventClass.Ok);
                    Message = null; MessageKind = null;
                }
                break;

            default:
                _feedback(TsdScanEventClass.Blocked);
                MessageKind = MarkingMessageKind.NotProductCode; Message = null;
                break;
        }

        Changed?.Invoke();
    }

    public void Pick(string code)
    {
        Code = code;
        Changed?.Invoke();
    }

    public async Task<string> PrintAsync()
    {
        if (Code is not { } km) { return null; }
        // Returns null when no code is chosen, "no-printer" when no printer is set, and otherwise
        // the printer's own result.
        return MarkingLabelPrinter.Printer is { } p ? await p.PrintKmAsync(km).ConfigureAwait(false) : "no-printer";
    }
}

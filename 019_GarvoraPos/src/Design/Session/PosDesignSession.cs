using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Session;

/// <summary>
/// Only PaymentOpen, DeviceBusy and UnsavedTicket come from the entry state. NeedsApproval means
/// the session can neither publish nor show senior approval.
/// </summary>
public enum PosDesignEntryBlock { None, PaymentOpen, UnsavedTicket, NeedsApproval, DeviceBusy }

/// <summary>
/// Of these, only Unsaved blocks entry. Empty, Busy, Rejected and Saved all pass CheckEntry.
/// </summary>
public enum PosDesignTicketState { Empty, Busy, Rejected, Unsaved, Saved }

public enum PosDesignExitKind { Save, Cancel, Defer }

/// One operator's edits to one workspace part, on copies — the `current` revision, the
/// ordering log and a history of states. Not thread-safe
public sealed class PosDesignSession : IDisposable
{
    public PosDesignStart Start { get; }
    public JsonObject Original { get; }
    public string StartedAt { get; }
    private readonly JsonObject _file;
    private readonly List<JsonObject> _ops = [];
    private readonly List<JsonObject> _states = [];
    private readonly JsonObject? _fallback;
    private readonly PosWriteGate _gate;
    private IDisposable? _freeze;
    private int _cursor;

    private PosDesignSession(PosDesignStart start, JsonObject original, PosWriteGate gate)
    {
        Start = start;
        // The file and its appearance fallback are taken from a private clone, so later changes to
        // the caller's start file do not reach previews or resolves.
        _file = (JsonObject)start.File.DeepClone();
        _fallback = _file["appearance"] as JsonObject;
        Original = original;
        // _states[0] is the opening revision and _states[i] is the result of _ops[i-1].
        // _states.Count stays _ops.Count + 1, and _cursor indexes _states.
        _states.Add((JsonObject)original.DeepClone());
        _gate = gate;
        // The freeze is held for the whole life of the session. Closed means it has been released.
        _freeze = gate.Freeze();
        // Invariant culture keeps the digits and separators the same on every till locale.
        StartedAt = start.Context.Now ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// Why a store session may not enter the designer
    public static PosDesignEntryBlock CheckEntry(PosDesignEntryState s)
    {
        // The order of these checks decides which single reason is reported when several apply.
        if (s.PaymentOpen) return PosDesignEntryBlock.PaymentOpen;
        if (s.DeviceBusy) return PosDesignEntryBlock.DeviceBusy;
        if (!s.CanPublish && !s.SeniorApproved) return PosDesignEntryBlock.NeedsApproval;
        if (s.Ticket != PosDesignTicketState.Unsaved) return PosDesignEntryBlock.None;
        return PosDesignEntryBlock.UnsavedTicket;
    }

    /// A form-factor part while its `layout/forms` entry still exists, the base otherwise
    public static string PartFor(JsonObject? workspace, string formFactor)
        => formFactor is not null && workspace?["layout"]?["forms"]?[formFactor] is JsonObject
            ? formFactor : "base";

    /// Open `start` on `entry`'s permission. Only the one named workspace is taken from
    /// the start point's file
    public static PosDesignSession Open(PosDesignStart start, PosDesignEntryState entry,
        PosDesignDraft? resume = null, PosWriteGate? gate = null)
    {
        var blocked = CheckEntry(entry);
        // Checks run before the constructor, so a refused open never takes a freeze.
        if (blocked != PosDesignEntryBlock.None) throw new InvalidOperationException("design entry blocked: " + blocked);
        if (!PosDesignOps.PartKeys.Contains(start.Part)) throw new ArgumentException("unknown part " + start.Part, nameof(start));
        var original = PosDesignSave.WorkspacesRaw(start.File)?[start.Workspace] as JsonObject
            ?? throw new ArgumentException("unknown workspace " + start.Workspace, nameof(start));
        var s = new PosDesignSession(start, (JsonObject)original.DeepClone(), gate ?? PosWriteGate.Current);
        // A draft is replayed only onto the same workspace and part. Replay stops at the first
        // refused op and keeps the ops applied before it, and LastError holds the reason.
        if (resume is not null && resume.Workspace == start.Workspace && resume.Part == start.Part)
            foreach (var op in resume.Ops)
                if (s.Apply(op) is not null) break;
        return s;
    }

    /// The revision being edited — a copy, nobody else's to persist
    public JsonObject Current => (JsonObject)_states[_cursor].DeepClone();

    /// Applied operations in order, for persistence and evidence
    public IReadOnlyList<JsonObject> Ops
        => [.. _ops.Take(_cursor).Select(o => (JsonObject)o.DeepClone())];

    public bool CanUndo => _cursor > 0;
    public bool CanRedo => _cursor < _ops.Count;
    /// <summary>
    /// Undoing everything clears Dirty even though redo is still possible.
    /// </summary>
    public bool Dirty => _cursor > 0;
    public bool Closed => _freeze == null;
    public string? Selected { get; private set; }
    public PosDesignOpError? LastError { get; private set; }
    public PosWriteGate Gate => _gate;

    /// The layout that would be on screen now, from the workspace as it is
    public PosScreenDesign Resolve() => PosScreenDesigns.Resolve(_states[_cursor], _fallback, Start.View);

    /// Apply one request. A refused op changes nothing, and the reason stays readable
    /// through `LastError`
    public PosDesignOpError? Apply(JsonObject op)
    {
        ThrowIfClosed();
        // Each op is checked against the revision at the cursor alone, not against the whole log.
        var res = PosDesignOps.Apply(_states[_cursor], Start.Part, [op], _fallback, Start.Context);
        if (res.Error is { } err) { LastError = err; return err; }
        // Applying after an undo drops the redo tail. With 3 ops and the cursor at 1, one op and
        // two states remain before the new op is added.
        if (_cursor < _ops.Count) { _ops.RemoveRange(_cursor, _ops.Count - _cursor); _states.RemoveRange(_cursor + 1, _states.Count - _cursor - 1); }
        _ops.Add((JsonObject)op.DeepClone());
        _states.Add(res.Workspace!);
        _cursor++;
        LastError = null;
        KeepSelection();
        return null;
    }

    public bool Undo()
    {
        ThrowIfClosed();
        if (!CanUndo) return false;
        _cursor--;
        KeepSelection();
        return true;
    }

    public bool Redo()
    {
        ThrowIfClosed();
        if (!CanRedo) return false;
        _cursor++;
        KeepSelection();
        return true;
    }

    /// Back to the revision the session opened on. The op log stays, so redo still works
    public void RevertAll()
    {
        ThrowIfClosed();
        // Only the cursor moves. Nothing in the logs is discarded.
        _cursor = 0;
        LastError = null;
        KeepSelection();
    }

    /// Every selectable id on the current layout, under the zone that holds it
    public IReadOnlyList<(string Zone, string Id)> Selectable()
    {
        var layout = Resolve();
        var r = new List<(string, string)>();
        // Catalog zones come first in catalog order. Zones unknown to the catalog follow in layout
        // order.
        foreach (var z in PosDesignCatalog.SaleZones.Concat(PosDesignCatalog.WindowZones))
            foreach (var id in layout.Order(z.Id)) r.Add((z.Id, id));
        foreach (var (zone, items) in layout.Zones)
            if (PosDesignCatalog.Zone(zone) == null)
                foreach (var id in items) r.Add((zone, id));
        return r;
    }

    /// Select `id`, or clear the selection with null — false when it is unknown here
    public bool Select(string? id)
    {
        if (id == null) { Selected = null; return true; }
        if (Selectable().All(s => s.Id != id)) return false;
        Selected = id;
        return true;
    }

    /// The next or previous selectable id, wrapping
    public string? SelectNext(int step = 1)
    {
        var all = Selectable();
        if (all.Count == 0) { Selected = null; return null; }
        // A selection that is not in the list behaves like no selection.
        int i = Selected == null ? -1 : all.ToList().FindIndex(s => s.Id == Selected);
        // The double modulo keeps the index non-negative for negative steps. For example, i=0,
        // step=-1 and 5 items gives (-1 % 5 + 5) % 5 = 4.
        int n = i < 0 ? (step >= 0 ? 0 : all.Count - 1) : ((i + step) % all.Count + all.Count) % all.Count;
        return Selected = all[n].Id;
    }

    /// `ui-settings` as this session would publish it: the loaded file with its workspace
    /// replaced by the current one
    public JsonObject PreviewFile()
    {
        var f = (JsonObject)_file.DeepClone();
        // The workspace container exists because Open found this workspace in the same file this
        // one was cloned from.
        PosDesignSave.WorkspacesRaw(f)![Start.Workspace] = Current;
        return f;
    }

    /// The view settings to use while this design is open — ONLY the workspaces change,
    /// everything else keeps the live value
    public PosViewSettings PreviewSettings(PosViewSettings live)
        => live with { Workspaces = PosWorkspaces.Read(PreviewFile()) };

    /// What the operator left, for the offline draft
    public PosDesignDraft ToDraft(string? savedTarget = null) => new(
        Start.LocationId, Start.Context.DeviceId ?? "", Start.Workspace, Start.Part,
        PosDesignJson.Str(_file["updatedAt"]), Start.BaseEtag, PosDesignJson.Int(Original["rev"]), Ops, StartedAt, savedTarget);

    /// Leave edit session mode. A save hands back the request to apply; cancel and defer
    /// apply nothing. Defer returns the draft the caller keeps
    public PosDesignExitResult Exit(PosDesignExitKind kind, string target = "device")
    {
        // A second Exit throws, because the first one closed the session.
        ThrowIfClosed();
        if (kind == PosDesignExitKind.Save && target is not ("device" or "workspace"))
            throw new ArgumentException("save target: device | workspace", nameof(target));
        var r = kind switch
        {
            PosDesignExitKind.Save => new PosDesignExitResult(kind,
                new PosDesignSaveRequest(Start.Workspace, Start.Part, Ops, target, PosDesignJson.Int(Original["rev"])), null),
            PosDesignExitKind.Defer => new PosDesignExitResult(kind, null, ToDraft()),
            _ => new PosDesignExitResult(kind, null, null),
        };
        // The result is built before release, while the session is still open.
        Release();
        return r;
    }

    public void Dispose() => Release();

    /// <summary>
    /// The exchange makes release happen once, so Dispose after Exit, or a repeated Dispose, does
    /// nothing.
    /// </summary>
    private void Release() => Interlocked.Exchange(ref _freeze, null)?.Dispose();

    private void ThrowIfClosed()
    {
        if (Closed) throw new InvalidOperationException("design session closed");
    }

    /// A selection that is no longer on the layout is cleared
    private void KeepSelection()
    {
        // Called after every cursor move, because an id can vanish between revisions.
        if (Selected != null && Selectable().All(s => s.Id != Selected)) Selected = null;
    }
}

using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;

using ReceiptApproval = Garvora.Orders.Taking.ReceiptApproval;

namespace Garvora.Pos.Taking;

/// <summary>Annulation d'une ligne déjà envoyée en cuisine : politique PIN, mémoire d'annulation et valorisation (fonctions pures).</summary>
public static class VoidAfterSend {
    /// <summary>La ligne a gagné la cuisine (verrouillée, lancée ou avec un statut d'avancement) et n'est ni annulée ni rejetée.</summary>
    public static bool LineInWork(TicketLine l) {
        // Cancelled or rejected wins even over a kitchen lock or fire time, and case or padding in
        // the status does not change the result.
        string status = l.WorkflowStatus.Trim().ToLowerInvariant();
        if (status == "cancelled" || status == "rejected") {
            return false;
        }

        // Any status besides empty or "new" counts as progress, so an unknown status puts the line
        // in work.
        return l.KitchenLocked || !string.IsNullOrWhiteSpace(l.FiredAt) || (status != "" && status != "new");
    }

    /// <summary>
    /// Faut-il demander un PIN de responsable : la politique l'exige et le profil connu
    /// n'a pas le droit d'annuler.
    /// </summary>
    public static bool NeedsPin(PosVoidPolicy policy, RolePermissions perm) => policy.RequirePin && perm is not null && !perm.CanVoid;

    /// <summary>Coquille <c>{ "&lt;lineId&gt;": {…} }</c> ; <c>null</c> quand il n'y a rien à mémoriser.</summary>
    public static JsonObject PosVoids(string lineId, VoidMeta meta) {
        // An approval with no approver id counts as none, so a ticket alone is never stored.
        ReceiptApproval approval = string.IsNullOrWhiteSpace(meta?.Approval?.BySub) ? null : meta.Approval;
        if (meta is null || (meta.Disposition is null && string.IsNullOrWhiteSpace(meta.Reason) && approval is null)) {
            return null;
        }

        JsonObject detail = new();
        if (meta.Disposition is { } disposition) {
            detail["disposition"] = VoidDispositions.Wire(disposition);
        }
        if (!string.IsNullOrWhiteSpace(meta.Reason)) {
            detail["reason"] = meta.Reason;
        }
        if (approval is not null) {
            JsonObject by = new() { ["bySub"] = approval.BySub };
            if (!string.IsNullOrWhiteSpace(approval.Ticket)) {
                by["ticket"] = approval.Ticket;
            }

            detail["approval"] = by;
        }

        return new JsonObject { [lineId] = detail };
    }

    /// <summary>
    /// Événement d'annulation pour une baisse de quantité : montant retiré et note.
    /// <c>null</c> quand la quantité ne baisse pas.
    /// </summary>
    public static VoidEvent Event(TicketLine line, double fromQty, double toQty, VoidMeta meta) {
        double remaining = Math.Max(0, toQty);
        // The 1e-9 margin keeps rounding noise from producing an event, and a negative target is
        // clamped to zero.
        if (remaining >= fromQty - 1e-9) {
            return null;
        }

        // A full removal notes only the name, while a partial one gives the step, e.g. "Soup ·
        // 3→1".
        string step = remaining <= 0 ? line.Name : $"{line.Name} · {FmtQty(fromQty)}→{FmtQty(remaining)}";
        string reason = string.IsNullOrWhiteSpace(meta?.Reason) ? null : meta.Reason;
        string note = reason is null ? step : step + " · " + reason;
        // The amount is rounded half up to cents, e.g. 1.25 × 1.5 = 1.875 gives 1.88.
        return new VoidEvent(
            Math.Floor(line.UnitPrice * (fromQty - remaining) * 100 + 0.5) / 100,
            note,
            meta?.Approval);
    }

    internal static string FmtQty(double q) {
        // The value is rounded to three decimals and whole values print without a fraction, e.g.
        // 2.0004 gives "2" and 1.5 gives "1.5".
        double r = Math.Floor(q * 1000 + 0.5) / 1000;
        return r == Math.Floor(r) && !double.IsInfinity(r)
            ? ((long)r).ToString(CultureInfo.InvariantCulture)
            : r.ToString("R", CultureInfo.InvariantCulture);
    }
}

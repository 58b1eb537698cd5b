using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Business.Orders;

/// <summary>The guest-order acceptance values held in the <c>settings</c> section of a venue's profile.</summary>
public sealed record AcceptanceSettings(bool AutoAccept, int SlaMin);

public static class OrdersAcceptanceCodec
{
    public const string KeyAutoAccept = "guestOrdersBeforeAcceptance";
    public const string KeySla = "guestOrderAcceptSlaMin";
    public const int DefaultSlaMin = 10;
    public const int MaxSlaMin = 1440;

    /// <summary>A missing or non-finite value falls back to the default; zero or less means 0; anything else is
    /// rounded and clamped to 1..<see cref="MaxSlaMin"/>.</summary>
    public static int NormalizeSla(double? raw)
    {
        if (raw is not { } v || double.IsNaN(v) || double.IsInfinity(v)) return DefaultSlaMin;
        if (v <= 0) return 0;
        // 2.5 becomes 3, 0.4 rounds to 0 and is clamped up to 1, and 2000 becomes 1440.
        return Math.Clamp((int)Math.Round(v, MidpointRounding.AwayFromZero), 1, MaxSlaMin);
    }

    public static AcceptanceSettings? Read(JsonObject? profile)
    {
        // Null or an empty profile means unknown. A profile without settings still reads as false
        // with 10 minutes.
        if (profile is null || profile.Count == 0) return null;
        var s = profile["settings"] as JsonObject;
        // Only a JSON true enables auto-accept. The string "true" or the number 1 reads as false.
        var auto = s?[KeyAutoAccept] as JsonValue is { } a && a.GetValueKind() == System.Text.Json.JsonValueKind.True;
        // Only a JSON number counts. A string such as "15" falls back to the default of 10.
        double? raw = (s?[KeySla] as JsonValue) is { } n && n.GetValueKind() == System.Text.Json.JsonValueKind.Number
            && double.TryParse(n.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        return new(auto, NormalizeSla(raw));
    }

    public static readonly IReadOnlyList<int> SlaPresets = [0, 5, 10, 15, 30];

    /// <summary>Null for invalid or negative input, 0 for zero, otherwise the normalized value.</summary>
    public static int? ParseSlaInput(string? text)
    {
        // A comma is taken as a decimal point: "7,5" parses as 7.5 and becomes 8.
        var trimmed = (text ?? "").Trim().Replace(',', '.');
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
        return v < 0 ? null : (v == 0 ? 0 : NormalizeSla(v));
    }

    /// <summary>Partial merge-patch of {settings:{…}} with only changed fields.</summary>
    public static JsonObject Patch(AcceptanceSettings prev, AcceptanceSettings next)
    {
        var patch = new JsonObject();
        // Unchanged fields are left out. Equal settings yield {"settings":{}}.
        if (prev.AutoAccept != next.AutoAccept) patch[KeyAutoAccept] = next.AutoAccept;
        if (prev.SlaMin != next.SlaMin) patch[KeySla] = next.SlaMin;
        return new JsonObject { ["settings"] = patch };
    }

    /// <summary>True once the profile reads back with the expected values.</summary>
    public static bool Satisfied(JsonObject? profile, AcceptanceSettings expected) => Read(profile) == expected;
}

/// <summary>Edit gate for the orders acceptance settings.</summary>
public static class OrdersAcceptanceRights
{
    /// <summary>The profile sections that grant editing these settings.</summary>
    public static readonly IReadOnlySet<string> Sections = new HashSet<string> { "settings" };

    /// <summary>Owner -> full edit; else needs at least one of the guarded sections.</summary>
    public static bool CanEdit(bool isOwner, IEnumerable<string>? sections) =>
        isOwner || (sections?.Any(s => Sections.Contains(s.Trim().ToLowerInvariant())) ?? false);
}

/// <summary>Timings for undo and read-back verification of saved acceptance settings.</summary>
public static class AcceptanceVerify
{
    public const int UndoMs = 8000;
    public static readonly IReadOnlyList<int> DelaysMs = [2500, 4000, 6000, 10000];
}

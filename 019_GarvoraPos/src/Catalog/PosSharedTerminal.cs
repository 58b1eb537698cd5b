using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Co se děje poté, co tenhle POS pošle objednávku do kuchyně.
/// Sdílí se přes <c>pos:ui</c> katalogu — žádný nový bucket.
/// </summary>
public sealed record PosSharedTerminal(
    PosSharedAfterSave AfterSave = PosSharedAfterSave.Stay,
    bool LockAfterSave = false,
    string PrintOnSave = "stations",
    PosSharedForeignTable ForeignTable = PosSharedForeignTable.Allow)
{
    /// <summary>Všechno jako dnes — zůstat nad objednávkou, vytisknout lístky pro stanice, cizí stůl otevřít. <see cref="On"/> je false.</summary>
    public static readonly PosSharedTerminal Defaults = new();

    /// <summary>Normalizuje, co katalog vrátil; cokoli nerozpoznaného nahradí hodnotou z <see cref="Defaults"/>.</summary>
    public static PosSharedTerminal Of(JsonNode? raw)
    {
        // A missing or non-object value returns the shared Defaults instance.
        if (raw is not JsonObject o) return Defaults;
        var j = o["lockAfterSave"] as JsonValue;
        // Accepts a JSON true or the exact string "true". Anything else leaves the terminal
        // unlocked.
        var locked = j is not null && (j.GetValueKind() == JsonValueKind.True || (j.GetValueKind() == JsonValueKind.String && j.GetValue<string>() == "true"));
        var after = Str("afterSave", o) == "hall" ? PosSharedAfterSave.Hall : PosSharedAfterSave.Stay;
        // The value stays a string but must be one of the four known options. Otherwise it becomes
        // "stations".
        var print = Str("printOnSave", o) is "stations" or "changes" or "ask" or "off" ? Str("printOnSave", o)! : "stations";
        var table = Str("foreignTable", o) switch
        {
            "pin" => PosSharedForeignTable.Pin,
            "deny" => PosSharedForeignTable.Deny,
            _ => PosSharedForeignTable.Allow,
        };
        // Record equality compares values, so a parsed object matching the defaults reports On as
        // false.
        return new PosSharedTerminal(after, locked, print, table);

        // A non-string value is treated as missing.
        static string? Str(string k, JsonObject obj) =>
            obj[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    }

    /// <summary>
    /// True, když se aspoň jedna hodnota odchyluje od <see cref="Defaults"/>.
    /// </summary>
    public bool On => this != Defaults;
}

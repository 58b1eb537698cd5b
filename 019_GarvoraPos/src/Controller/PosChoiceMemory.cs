using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Garvora.Pos.Controller;

/// <summary>
/// PosChoiceMemory — une petite mémoire locale, OBLIGATOIREMENT scopée par
/// compte/établissement/installation/poste/opérateur/shift, avec timestamp.
/// Elle ne mémorise QUE des Value.Id opaques (pas de libellé, pas de prix,
/// pas de logique métier). Supprimable (Forget).
///
/// 100% PURE — aucun dépôt, aucun compte. Le dépôt (IPosChoiceMemoryStore) joue
/// un rôle de simple état persisté (string json).
/// </summary>
public sealed record PosChoiceMemoryEvent(string Type)
{
    /// <summary>
    /// Events are plain data: Step reads only the fields that match Type and ignores the rest.
    /// </summary>
    public string? Group { get; init; }
    public string? ValueId { get; init; }
    public string? Remember { get; init; }
    public string? At { get; init; }
    /// <summary>
    /// Defaults to true, so a select built without Accepted is stored.
    /// </summary>
    public bool Accepted { get; init; } = true;
    public string? ShiftId { get; init; }
    public string? OperatorId { get; init; }
    public string? LocationId { get; init; }
    public string? WorkspaceId { get; init; }

    // ----- helpers de construction -----
    public static PosChoiceMemoryEvent Select(string group, string valueId, string remember, string at, bool accepted = true)
        => new("select") { Group = group, ValueId = valueId, Remember = remember, At = at, Accepted = accepted };
    public static PosChoiceMemoryEvent ShiftOpen(string shiftId)
        => new("shiftOpen") { ShiftId = shiftId };
    public static PosChoiceMemoryEvent ShiftClose() => new("shiftClose");
    public static PosChoiceMemoryEvent Operator(string operatorId)
        => new("operator") { OperatorId = operatorId };
    public static PosChoiceMemoryEvent Location(string locationId)
        => new("location") { LocationId = locationId };
    public static PosChoiceMemoryEvent Workspace(string workspaceId)
        => new("workspace") { WorkspaceId = workspaceId };
    public static PosChoiceMemoryEvent Forget(string group)
        => new("forget") { Group = group };

    /// Reconstruit un événement depuis un objet JSON (clés minuscules).
    public static PosChoiceMemoryEvent FromJson(JsonObject o)
    {
        string? S(JsonNode? n)
            => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

        // A missing or non-string type becomes "", which Step treats as unknown. Accepted is false
        // only for a literal JSON false.
        var ev = new PosChoiceMemoryEvent(S(o["type"]) ?? "")
        {
            Group = S(o["group"]),
            ValueId = S(o["valueId"]),
            Remember = S(o["remember"]),
            At = S(o["at"]),
            Accepted = o["accepted"] is not JsonValue v || v.GetValueKind() != JsonValueKind.False,
            ShiftId = S(o["shiftId"]),
            OperatorId = S(o["operatorId"]),
            LocationId = S(o["locationId"]),
            WorkspaceId = S(o["workspaceId"]),
        };
        return ev;
    }
}

public sealed record PosChoiceMemory(PosChoiceScope Scope, string? ShiftId, IReadOnlyDictionary<string, PosChoiceMemoryRecord> Records)
{
    public const string Prefix = "pos.choice.v1";

    // Groupes V1 (valeurs opaques, rien d'autre).
    public const string OrderTypeGroup = "orderType";
    public const string QtyMultiplierGroup = "qtyMultiplier";
    public const string StickyVariantGroup = "stickyVariant";

    public static PosChoiceMemory Init(PosChoiceScope scope, string? shiftId = null) =>
        new(scope, shiftId, new Dictionary<string, PosChoiceMemoryRecord>(StringComparer.Ordinal));

    /// <summary>
    /// Null and empty ids both become "-". A '|' becomes '_' so an id cannot add key segments,
    /// which means "a|b" and "a_b" share a key.
    /// </summary>
    private static string KeySegment(string? v) => string.IsNullOrEmpty(v) ? "-" : v.Replace('|', '_');

    /// <summary>
    /// The shift is not part of the key; Recall checks it. Example: account "a", location "l",
    /// installation "i", no workspace, operator "o", group "orderType" gives
    /// "pos.choice.v1|a|l|i|-|o|orderType".
    /// </summary>
    public static string Key(PosChoiceScope scope, string group) =>
        string.Join('|', Prefix, KeySegment(scope.AccountId), KeySegment(scope.LocationId), KeySegment(scope.InstallationId),
            KeySegment(scope.WorkspaceId), KeySegment(scope.OperatorId), KeySegment(group));

    private PosChoiceMemory Cleared() => this with { Records = new Dictionary<string, PosChoiceMemoryRecord>(StringComparer.Ordinal) };

    // ===================================================================== Step

    public PosChoiceMemory Step(PosChoiceMemoryEvent ev)
    {
        // Works on a copy so the current instance is never changed. Every case returns a new
        // memory.
        var records = new Dictionary<string, PosChoiceMemoryRecord>(Records, StringComparer.Ordinal);

        switch (ev.Type)
        {
            case "select":
                // Only an accepted choice with remember "shift" is kept. It is tagged with the
                // current ShiftId, which may be null.
                if (ev.Accepted && ev.Remember == "shift" && ev.Group is not null && ev.ValueId is not null)
                    records[Key(Scope, ev.Group)] = new PosChoiceMemoryRecord(ev.ValueId, ev.At ?? "", ShiftId);
                return this with { Records = records };

            // Reopening the same shift id keeps its records. Any other id, including null, drops
            // every record with a different shift.
            case "shiftOpen":
                // un changement de shift purge les records des autres shifts
                foreach (var stale in records.Where(kv => kv.Value.ShiftId != ev.ShiftId).Select(kv => kv.Key).ToList())
                    records.Remove(stale);
                return this with { ShiftId = ev.ShiftId!, Records = records };

            case "shiftClose":
                // Closing a shift drops all records, whatever shift they carry.
                return Cleared() with { ShiftId = null };

            case "operator":
                // A null operator id still counts as a change and clears the records.
                return ev.OperatorId == Scope.OperatorId
                    ? this with { Records = records }
                    : Cleared() with { Scope = Scope with { OperatorId = ev.OperatorId } };

            case "location":
                // Unlike operator and workspace, a null location id is ignored.
                return ev.LocationId is not null && ev.LocationId != Scope.LocationId
                    ? Cleared() with { Scope = Scope with { LocationId = ev.LocationId } }
                    : this with { Records = records };

            case "workspace":
                return ev.WorkspaceId != Scope.WorkspaceId
                    ? Cleared() with { Scope = Scope with { WorkspaceId = ev.WorkspaceId } }
                    : this with { Records = records };

            case "forget":
                // Forgets the group for the current scope only.
                if (ev.Group is not null)
                    records.Remove(Key(Scope, ev.Group));
                return this with { Records = records };

            default:
                return this with { Records = records }; // type inconnu ignoré
        }
    }

    // =================================================================== Recall

    /// Valeur mémorisée pour ce scope + groupe, PUIS filtrée contre une liste de
    /// valeurs courantes (disponibilité gérée par l'appelant). La
    /// mémoire ne fabrique JAMAIS une valeur absente de la liste. Null sinon.
    public string? Recall(string group, IReadOnlyCollection<string>? valid = null)
    {
        // A record whose shift differs from the current one is never returned, even when its key
        // matches.
        if (!Records.TryGetValue(Key(Scope, group), out var r) || r.ShiftId != ShiftId) return null;
        // A null list means no filtering.
        return valid is not null && !valid.Contains(r.ValueId) ? null : r.ValueId;
    }

    /// Valeur du Ticket : TOUTE nouvelle valeur écrite (bill) gagne. Si
    /// remember == "shift", la mémoire fournit la valeur initiale si bill
    /// n'écrit rien. Sinon : base.
    public string? TicketValue(string group, string? @base, string? remember,
        IReadOnlyCollection<string>? valid = null, string? bill = null)
    {
        // Order of precedence: bill, then memory (only when remember is "shift"), then base.
        // Example: bill null, remember "shift", nothing stored, so the result is base.
        if (bill is not null) return bill;          // écrit maintenant → gagne
        if (remember != "shift") return @base;
        return Recall(group, valid) ?? @base;
    }

    // ========================================================== Sérialisation

    public string ToJson()
    {
        var recs = new JsonObject();
        // Keys are sorted ordinally so equal states give identical strings. Apply relies on this
        // to detect a change.
        foreach (var (k, r) in Records.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            recs[k] = new JsonObject { ["valueId"] = r.ValueId, ["updatedAt"] = r.UpdatedAt, ["shiftId"] = r.ShiftId };

        return new JsonObject
        {
            ["v"] = 1,
            ["scope"] = new JsonObject
            {
                ["accountId"] = Scope.AccountId, ["locationId"] = Scope.LocationId,
                ["installationId"] = Scope.InstallationId, ["workspaceId"] = Scope.WorkspaceId,
                ["operatorId"] = Scope.OperatorId,
            },
            ["shiftId"] = ShiftId,
            ["records"] = recs,
        }.ToJsonString();
    }

    /// JSON → mémoire. Null si le JSON est illisible/invalide OU si la clé de
    /// version ("v") n'est pas la version reconnue (1) : une version inconnue
    /// retombe propre.
    public static PosChoiceMemory? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }      // tolère l'illisible
        // The version is compared as a double, so 1.0 is also accepted.
        if (root is null || root["v"] is not JsonValue v
            || v.GetValueKind() != JsonValueKind.Number || v.GetValue<double>() != 1)
            return null;                              // version inconnue → propre
        if (root["scope"] is not JsonObject sc) return null;

        // Missing account, location or installation become "", while workspace and operator stay
        // null.
        var scope = new PosChoiceScope(
            s(sc["accountId"]) ?? "", s(sc["locationId"]) ?? "", s(sc["installationId"]) ?? "",
            s(sc["workspaceId"]), s(sc["operatorId"]));

        var records = new Dictionary<string, PosChoiceMemoryRecord>(StringComparer.Ordinal);
        if (root["records"] is JsonObject recs)
            foreach (var (k, node) in recs)
                if (node is JsonObject o)
                {
                    var valueId = s(o["valueId"]);
                    // Entries without a string valueId, or whose key lacks the scope prefix, are
                    // dropped.
                    if (valueId is not null && k.StartsWith("pos.choice.v1|", StringComparison.Ordinal))
                        records[k] = new PosChoiceMemoryRecord(valueId, s(o["updatedAt"]) ?? "", s(o["shiftId"]));
                }
        return new PosChoiceMemory(scope, s(root["shiftId"]), records);
    }

    private static string? s(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}

/// En-mémoire, pour les tests (aucun stockage réel).
public sealed class PosChoiceMemoryMemoryStore : IPosChoiceMemoryStore
{
    public string? Json { get; private set; }
    public string? Load() => Json;
    public void Save(string json) => Json = json;
}

/// <summary>
/// PosChoiceMemoryBook — adaptateur IMPÉRATIF autour de la PURE PosChoiceMemory :
/// détient l'état + le dépôt (string json), juste une
/// enveloppe autour de Step.
/// </summary>
public sealed class PosChoiceMemoryBook
{
    private readonly IPosChoiceMemoryStore _store;
    private PosChoiceMemory _state;
    private readonly object _gate = new();

    /// Charge au démarrage : état persisté ou neuf pour ce scope.
    public PosChoiceMemoryBook(IPosChoiceMemoryStore store, PosChoiceScope scope, string? shiftId = null)
    {
        _store = store;
        var loaded = PosChoiceMemory.FromJson(SafeLoad(store));
        // A persisted state is kept only when its Scope compares equal to the requested one.
        // Otherwise it starts empty.
        _state = loaded is not null && loaded.Scope == scope ? loaded : PosChoiceMemory.Init(scope);
        // Purges records from other shifts and saves the result.
        if (shiftId is not null) Apply(PosChoiceMemoryEvent.ShiftOpen(shiftId));
    }

    /// <summary>
    /// The state is immutable, so the returned snapshot cannot change afterwards.
    /// </summary>
    public PosChoiceMemory State { get { lock (_gate) return _state; } }

    /// Step pur + persistance dès qu'il y a du changement.
    public void Apply(PosChoiceMemoryEvent ev)
    {
        string? toSave = null;
        lock (_gate)
        {
            // Both serialisations happen under the lock, so before and after describe the same
            // step.
            var before = _state.ToJson();
            _state = _state.Step(ev);
            var after = _state.ToJson();
            if (after != before) toSave = after;
        }
        // Saving happens outside the lock so store I/O does not hold the gate. Only I/O and access
        // errors are swallowed.
        if (toSave is null) return;
        try { _store.Save(toSave); }
        catch (IOException) { }                    // stockage indisponible → état en mémoire conservé
        catch (UnauthorizedAccessException) { }
    }

    /// Pick-list : mémoriser la valeur choisie (valueId opaque) pour ce groupe, au scope courant.
    public void Select(string group, string valueId, string remember, string at)
        => Apply(PosChoiceMemoryEvent.Select(group, valueId, remember, at));

    /// Recall en nouveau ticket : valeur mémorisée si elle est valide (null sinon).
    /// La validation est faite ICI contre [valid] (opaque id strings).
    public string? RecallForNewTicket(string group, IReadOnlyCollection<string> valid)
    {
        PosChoiceMemory snapshot; lock (_gate) snapshot = _state;
        // Recall runs unfiltered so that a stored value which is no longer valid can be told apart
        // from no value, and then forgotten and saved.
        var recall = snapshot.Recall(group);     // sans filtre d'abord
        if (recall is null) return null;
        // Filtrer: si la valeur mémorisée n'est plus valide → la purge.
        if (valid is not null && !valid.Contains(recall)) { Apply(PosChoiceMemoryEvent.Forget(group)); return null; }
        return recall;
    }

    private static string? SafeLoad(IPosChoiceMemoryStore store)
    { try { return store.Load(); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } }
}

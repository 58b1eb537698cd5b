namespace Garvora.Pos.Design.Model;

/// <summary>
/// Пользовательская кнопка: вид, ссылка на цель, подпись, иконка и время.
/// </summary>
public sealed record PosCustomButton(string Kind, string Ref, string? Label = null,
    string? Icon = null, string? At = null)
{
    /// <summary>
    /// An explicit icon wins, then the catalog icon for the kind, then "star", so drawing always
    /// has an icon.
    /// </summary>
    public string DrawIcon => Icon ?? PosDesignCatalog.CustomButtonIcon(Kind) ?? "star";
}

/// <summary>
/// Известные ref по видам кнопок. <see cref="Of"/> возвращает <c>null</c>,
/// если о виде нет данных.
/// </summary>
public sealed class PosCustomButtonRefs(
    IReadOnlyDictionary<string, IReadOnlyCollection<string>> byKind)
{
    /// <summary>
    /// A null result means there is no data for the kind, and RefExists then accepts any ref.
    /// </summary>
    public IReadOnlyCollection<string>? Of(string kind) => byKind.GetValueOrDefault(kind);

    /// <summary>Из JSON-объекта «вид → массив ref»; не объект — <c>null</c>.</summary>
    public static PosCustomButtonRefs? FromJson(System.Text.Json.Nodes.JsonNode? raw)
    {
        if (raw is not System.Text.Json.Nodes.JsonObject obj) return null;
        // Non-array values are skipped, which leaves that kind unchecked. Kind lookup is
        // case-sensitive.
        return new PosCustomButtonRefs(obj.Where(kv => kv.Value is System.Text.Json.Nodes.JsonArray)
            .ToDictionary(kv => kv.Key, kv => (IReadOnlyCollection<string>)PosDesignJson.Strings(kv.Value), StringComparer.Ordinal));
    }
}

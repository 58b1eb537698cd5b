namespace Garvora.Business.Menu;

/// <summary>
/// Edição pendente de estado do cardápio, capturada por um coordenador
/// que NÃO pode alterar preço ou stop direto. A edição fica em espera até
/// um gerente (ou supervisor) aprovar ou rejeitar.
/// </summary>
/// <remarks>
/// <para>
/// Coalescência: como uma mesma edição concentra preço + stop na mesma
/// submissão, o <see cref="PendingEdit"/> permite mergear sucessivas
/// mutações. Se o coordenador manda preço A e depois manda preço B antes do
/// gerente revisar, a edição passada ao gerente é a final (B).
/// </para>
/// <para>
/// TTL de 5 min (<see cref="ExpiresAtMs"/>) — edições coordenadoras
/// envelhecem rápido; expirar evita deixar o cardápio num estado stale
/// enquanto o gerente demora pra aprovar.
/// </para>
/// </remarks>
public sealed record PendingEdit
{
    /// <summary>Id do item alvo da edição.</summary>
    public required string ItemId { get; init; }

    /// <summary>
    /// True quando o coordenador quer aplicar um preço. Quando false, o
    /// apply no aprovação pula o passo de preço — útil para uma edição
    /// apenas de stop.
    /// </summary>
    public bool HasPrice { get; init; }

    /// <summary>
    /// Preço proposto.
    /// </summary>
    public double? Price { get; init; }

    /// <summary>
    /// Localização do preço (<c>delivery</c>/<c>pickup</c>/<c>both</c>).
    /// </summary>
    public string? PriceLoc { get; init; }

    /// <summary>
    /// True quando o coordenador está tocando a stoplist *de rede*
    /// (<c>stoplist</c>). False no caso "apenas stop local".
    /// </summary>
    public bool HasGlobalStop { get; init; }

    /// <summary>Stop global: true = parado, false = ativo.</summary>
    public bool Stoplist { get; init; }

    /// <summary>
    /// <c>"event"</c> / <c>"tomorrow"</c> / <c>"soldout"</c>.
    /// </summary>
    public string? StoplistUntil { get; init; }

    /// <summary>
    /// Stops locais pedidos — mapa <c>orderType → (bool, string)</c>. O
    /// coordenador pode mandar mais de uma localização (Entrega + Retirada)
    /// ou cobrir uma só. Provavelmente vazio quando só o stop global é
    /// tocado.
    /// </summary>
    public Dictionary<string, (bool Stop, string? Until)> LocalStops { get; init; } = new();

    /// <summary>
    /// Timestamp de expiração em ms (Unix epoch). Corresponde a
    /// <c>created + 5min</c>.
    /// </summary>
    public required long ExpiresAtMs { get; init; }

    /// <summary>
    /// Timestamp de criação em ms, derivado de <see cref="ExpiresAtMs"/>
    /// (TTL de 5 min).
    /// </summary>
    public long CreatedAtMs => ExpiresAtMs - 300_000L;

    /// <summary>
    /// Verifica compat. no merge — duas edições do mesmo item podem ser
    /// coalescidas numa única quando o coordenador refinou a própria
    /// proposta antes do gerente revisar: recupera a edição de stop quando
    /// o proposto só passa preço e o pendente já guarda o stop.
    /// </summary>
    public PendingEdit MergedWith(PendingEdit newer)
    {
        // Build a fresh dictionary so that neither input's LocalStops is changed by the merge.
        var locals = new Dictionary<string, (bool, string)>(LocalStops);
        // The newer value wins for each order type. Keys found only in the older edit survive, and
        // an empty newer map keeps them all.
        foreach (var (k, v) in newer.LocalStops) locals[k] = v;

        // Each part is taken from newer only when newer sets its flag, and otherwise kept from
        // this edit. The flags are OR-ed, so a price or global stop proposed earlier is never
        // dropped by a later proposal that omits it. The expiry takes the later of the two, so
        // merging never shortens the wait. For example, expiries 1,000,000 and 1,200,000 give
        // 1,200,000, which makes CreatedAtMs 900,000.
        return new PendingEdit
        {
            ItemId = ItemId,
            HasPrice = HasPrice || newer.HasPrice,
            Price = newer.HasPrice ? newer.Price : Price,
            PriceLoc = newer.HasPrice ? newer.PriceLoc : PriceLoc,
            HasGlobalStop = HasGlobalStop || newer.HasGlobalStop,
            Stoplist = newer.HasGlobalStop ? newer.Stoplist : Stoplist,
            StoplistUntil = newer.HasGlobalStop ? newer.StoplistUntil : StoplistUntil,
            LocalStops = locals,
            ExpiresAtMs = Math.Max(ExpiresAtMs, newer.ExpiresAtMs),
        };
    }
}

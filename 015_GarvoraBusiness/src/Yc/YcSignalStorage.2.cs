using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.Storage;

namespace Garvora.Business.Yc;

/// <summary>
/// Tenantti-tason S3-klientin signaalikoukku: kun webhostin pieni
/// signaali/pyyntö-tiedosto kirjoitetaan tenantin datan bucketiin YC-tilassa,
/// sitä ei tallenneta vaan se sovelletaan suoraan
/// [<see cref="YcSignalApplier"/>]. Muu S3-liikenne kulkee läpinäkyvästi
/// sisemmälle <see cref="IS3Storing"/>:lle — koukku katkaisee vain omat signaalitiedostot.
/// </summary>
public sealed partial class YcSignalStorage : IS3Storing
{
    private readonly IS3Storing inner;
    private readonly Func<bool> isYc;
    private readonly Func<string> dataBucket;
    /// <summary>
    /// This is resolved only after a key has matched, so ordinary uploads never create an applier.
    /// </summary>
    private readonly Func<YcSignalApplier> applier;

    /// <param name="inner">Läpinäkyvästi kuljetettava klientti.</param>
    /// <param name="isYc">Onko tenantti YC-tilassa (tarkistetaan joka tiedostolla).</param>
    /// <param name="dataBucket">Tenantin datan bucket (signaalit käsitellään vain täällä).</param>
    /// <param name="applier">Signaalin soveltaja (haetaan vasta käytettäessä).</param>
    public YcSignalStorage(IS3Storing inner, Func<bool> isYc,
        Func<string> dataBucket, Func<YcSignalApplier> applier)
    {
        this.inner = inner;
        this.isYc = isYc;
        this.dataBucket = dataBucket;
        this.applier = applier;
    }

    /// <summary>
    /// Onko avain webhostin signaali/pyyntö-tiedosto, ja jos on, sen
    /// (logiikkakohde-avain, action). Vain <c>users/{uid}[/{sid}]</c> + tasan
    /// yhden aikaleiman ja viisimerkkisen tunnisteen.
    /// </summary>
    public static (string Target, string Action)? ParseSignalKey(string key)
    {
        Match m = SignalKeyRe().Match(key);
        return m.Success
            ? ((m.Groups["dir"].Value + "/" + m.Groups["base"].Value + ".json",
                m.Groups["action"].Value))
            : null;
    }

    /// <summary>
    /// Example: "users/abc/1234567890_X9Y8Z.orders.patch.json" gives ("users/abc/orders.json",
    /// "patch"). The timestamp needs at least 10 digits, the ID exactly 5 characters from 0-9 and
    /// A-Z, and the action lowercase letters only. The folder part may have more than one segment
    /// after the user ID.
    /// </summary>
    [GeneratedRegex(@"^(?<dir>users/[^/]+(?:/.+)?)/\d{10,}_[0-9A-Z]{5}\.(?<base>[^/]+)\.(?<action>[a-z]+)\.json$")]
    private static partial Regex SignalKeyRe();

    public async Task UploadTextAsync(string bucket, string key, string content,
        CancellationToken ct = default)
    {
        // Each check runs only if the previous one passed, so the mode, the bucket and the applier
        // are looked up only when needed. The bucket name comparison ignores case. The upload is
        // skipped only when the applier returns true. A key that doesn't match, content that isn't
        // valid JSON, or a false result all fall through and are stored as usual.
        if (isYc() && string.Equals(bucket, dataBucket(), StringComparison.OrdinalIgnoreCase)
            && ParseSignalKey(key) is { } sig
            && Parse(content) is { } node
            && await applier().ApplyAsync(sig.Target, sig.Action, node, ct).ConfigureAwait(false))
            return;
        await inner.UploadTextAsync(bucket, key, content, ct).ConfigureAwait(false);
    }

    private static JsonObject? Parse(string content)
    {
        // Valid JSON that is not an object, such as an array or a number, also gives null, so the
        // file is stored instead of applied.
        try { return JsonNode.Parse(content) as JsonObject; }
        catch (JsonException) { return null; }
    }

    // Luku ja julkiset URLit kulkevat sisemmälle ennalleen.
    public Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
        => inner.DownloadTextAsync(bucket, key, ct);

    public Task<string> GetPublicAsync(string url, CancellationToken ct = default)
        => inner.GetPublicAsync(url, ct);

    public string? PeekText(string bucket, string key) => inner.PeekText(bucket, key);

    public string? PeekPublic(string url) => inner.PeekPublic(url);
}

using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Net;

namespace Garvora.Core.Signal;

/// <summary>What a <see cref="SignalDelivery"/> signals: absolute bucket keys, or a config <b>Order</b> action.</summary>
public abstract record SignalTarget
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Put, Order and Signal
    /// are the only possible targets.
    /// </summary>
    private SignalTarget() { }

    /// <summary>Absolute bucket keys: <c>{ "targets": [ { "bucket": "...", "key": "..." } ] }</c>.</summary>
    public sealed record Put(string Bucket, string Key) : SignalTarget();

    /// <summary>
    /// Lambda folders: <b>bucket = Order</b>, <b>key = &lt;DomainFolder&gt;/&lt;OrderId&gt;.&lt;Action&gt;.json</b>.
    /// The signal JSON payload is passed through to the Lambda verbatim.
    /// </summary>
    public sealed record Order(string DomainFolder, string OrderId, string Action) : SignalTarget();

    /// <summary>Legacy Order: <b>bucket</b> plus an explicit target file <b>path</b>.</summary>
    public sealed record Signal(string Bucket, string TargetPath, string Action) : SignalTarget();
}

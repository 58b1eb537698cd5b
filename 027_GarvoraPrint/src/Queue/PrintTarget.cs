/*
 * Models a print destination as a device printer ID or the shared PC instance, and converts it to
 * and from a short string.
 */
using System;

namespace Garvora.Print.Queue;

/// <summary>
/// プリンタ出力の送り先（端末のプリンタか PC）。
/// </summary>
public abstract record PrintTarget
{
    private PrintTarget() { }

    /// <summary>端末のプリンタを ID で指定する。</summary>
    public sealed record Device(string PrinterId) : PrintTarget;

    /// <summary>PC プリンタ。</summary>
    public sealed record Pc : PrintTarget
    {
        public static readonly Pc Instance = new();
    }

    /// <summary>文字列表現（"pc" か "device:" ＋ プリンタ ID）。</summary>
    public string Wire => this is Device d ? "device:" + d.PrinterId : "pc";

    /// <summary>
    /// Reverses Wire; any other string, null included, yields null, and a bare "device:" yields a
    /// Device with an empty ID.
    /// </summary>
    public static PrintTarget? FromWire(string? s) => s switch
    {
        "pc" => Pc.Instance,
        _ when s != null && s.StartsWith("device:", StringComparison.Ordinal) =>
            new Device(s["device:".Length..]),
        _ => null
    };
}

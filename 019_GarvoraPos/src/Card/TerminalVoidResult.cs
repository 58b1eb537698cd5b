/*
 * Exposes one shared instance of an empty result record.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

/// <summary>刷卡端點的歸約結果。</summary>
public sealed record TerminalVoidResult
{
    public static TerminalVoidResult Instance { get; } = new();
}

using System;

namespace Garvora.Pos.Catalog;

/// <summary>One place's say about one <see cref="PosCommand"/> — when its state is worked out from the situation.</summary>
/// <param name="Id">The command this rule is about.</param>
/// <param name="State">The state's say, given the situation.</param>
/// <remarks>
/// Lives beside <see cref="PosCommandContext"/>: the catalogue names the command by <see cref="Id"/> and stays pure data.
/// </remarks>
public sealed record PosCommandRule(string Id, Func<PosCommandContext, PosCommandState> State);

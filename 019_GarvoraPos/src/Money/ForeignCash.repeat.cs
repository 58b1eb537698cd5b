using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Pos;

namespace Garvora.Pos.Money;

/// <summary>Foreign-cash tender: one currency the business accepts beyond the local one.
/// `rate` is how many of the local currency one unit of this buys (0.00045 for
/// KRW against a KGS till). `source` is "cb" for a central bank quote,
/// "manual" otherwise.</summary>
public sealed record ForeignCashCurrency(string Code, double Rate, string RateDate, string Source);

public sealed record ForeignCashSettings(bool Enabled, IReadOnlyList<ForeignCashCurrency> Currencies, bool Acked)
{
    public static ForeignCashSettings Empty { get; } = new(false,
        Array.Empty<ForeignCashCurrency>(), false);
}


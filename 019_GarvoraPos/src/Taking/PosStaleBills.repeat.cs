using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;


/// <summary>A count-line choice: a variant key plus the label its chip shows.</summary>
public sealed record PosStickyChoice(string Key, string Label);

using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

/// <summary>
/// This type is separate from Garvora.Pos.Catalog.TerminalTippingMode; values cross between the two
/// only by cast or mapping.
/// </summary>
public enum TerminalTippingMode { Auto, On, Off }

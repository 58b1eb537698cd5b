using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Session;

/// <summary>Everything <see cref="PosDesignSession.Open"/> needs — the POS's entry bundle. <see cref="View"/>
/// is the optional starting <see cref="PosScreenDesignOptions"/> View mode (Orders button + L1..L4/uid footer);
/// null keeps the classic full-field design session.</summary>
public sealed record PosDesignStart(JsonObject File, string Workspace, string Part, PosDesignContext Context,
    string LocationId, string? BaseEtag = null, PosScreenDesignOptions? View = null);

using Garvora.Core.Models;
using Garvora.Pos.Money;

namespace Garvora.Pos.Offline;

/// <summary>
/// What a renewal actually did, reported back to the host's offline status.
/// </summary>
public enum RenewOutcome {
    /// <summary>A fresh session is installed and persisted.</summary>
    Installed,

    /// <summary>Nothing was attempted.</summary>
    Unchanged,

    /// <summary>There is no renewable session.</summary>
    NoSession,

    /// <summary>The server refused the credential or no answer arrived.</summary>
    Failed,
}

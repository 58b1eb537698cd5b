namespace Garvora.Pos.Offline;

/// <summary>How the POS starts.</summary>
public enum PosStart {
    /// <summary>
    /// The three ways the POS can start.
    /// </summary>
    Cloud,
    Station,
    SignIn,
}

namespace Garvora.Sync;

/// <summary>Result codes produced on the client side.</summary>
public static class ClientCodes
{
    /// <summary>
    /// These client codes sit alongside server result codes, so the values must stay distinct from
    /// them.
    /// </summary>
    public const string ClientTimeout = "client_timeout";
    public const string ClientInterrupted = "client_interrupted";
    public const string DepRejected = "dep_rejected";
    public const string InProgress = "in_progress";
}

namespace Garvora.Tsd.Picking;

public interface IPickingBackend
{
    Task<TsdApiResult<System.Text.Json.Nodes.JsonObject>> ListAsync(System.Text.Json.Nodes.JsonObject body);
    Task<TsdApiResult<System.Text.Json.Nodes.JsonObject>> GetAsync(System.Text.Json.Nodes.JsonObject body);
    /// <summary>
    /// Only CommandAsync carries an operation id; list and get calls take plain JSON bodies.
    /// </summary>
    Task<TsdApiResult<System.Text.Json.Nodes.JsonObject>> CommandAsync(string action, System.Text.Json.Nodes.JsonObject body, string operationId);
}

public enum PickMode
{
    Route,
    Check,
}

public enum PickEventKind
{
    Pick,
    Unpick,
    Short,
    Substitute,
    Check,
    Resolve,
}

/// <summary>
/// Enum values follow declaration order, with Cancelled last after HandedOver.
/// </summary>
public enum PickStatus
{
    New,
    Picking,
    Picked,
    Checking,
    Checked,
    HandedOver,
    Cancelled,
}

public enum PickDecision
{
    AcceptShort,
    AcceptSubstitute,
    RejectSubstitute,
    CancelLine,
}

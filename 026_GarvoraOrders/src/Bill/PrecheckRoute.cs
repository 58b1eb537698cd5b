namespace Garvora.Orders.Bill
{
    /// <summary>Where a precheck prints: the selected printer and this client's own bridge.</summary>
    /// <param name="Target">The selected destination.</param>
    /// <param name="LocalBridgeId">This client's bridge id.</param>
    public sealed record PrecheckRoute(PrinterTarget Target, string LocalBridgeId = null)
    {
        /// <summary>The target sits on a bridge other than this client's; both bridge ids must be known.</summary>
        public bool OtherBridge =>
            !string.IsNullOrEmpty(Target.BridgeId) && !string.IsNullOrEmpty(LocalBridgeId) && Target.BridgeId != LocalBridgeId;
    }
}

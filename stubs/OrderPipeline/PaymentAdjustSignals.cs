// The order pipeline stand-in's payment adjustments (see OrderPipelineStub.cs): a till's change of a paid order's tender
// comes as the order update's paymentAdjustOp (019's PosOrderController.PaymentAdjustSendAsync, built by
// PosPaymentAdjust.BuildOp); it is kept in the order's posPayment.adjustments, once per opId, where the till's re-read
// looks for it. An order not paid yet is refused.
using System.Text.Json.Nodes;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    private static string? PaymentAdjust(JsonObject canon, JsonObject op)
    {
        if (canon["posPayment"] is not JsonObject paid) return "order_not_paid";
        if (paid["adjustments"] is not JsonArray adjustments) paid["adjustments"] = adjustments = [];
        if (adjustments.OfType<JsonObject>().All(a => Str(a["opId"]) != Str(op["opId"])))
            adjustments.Add(op.DeepClone());
        return null;
    }
}

// The order pipeline stand-in's kitchen messages (see OrderPipelineStub.cs): a till's message to the kitchen comes as
// the order update's kitchenMsgOp (019's PosKitchenMsgs.SendOp); "send" keeps it in the order's kitchenMsgs by its
// id (text, at, by, byName, station), as the till reads them back; a message id sent again is kept once.
using System.Text.Json.Nodes;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    private static void KitchenMsg(JsonObject canon, JsonObject op)
    {
        if (Str(op["op"]) != "send" || Str(op["id"]) is not { Length: > 0 } id) return;
        var msgs = canon["kitchenMsgs"] as JsonObject ?? [];
        canon["kitchenMsgs"] = msgs;
        if (msgs.ContainsKey(id)) return;
        var msg = new JsonObject();
        foreach (var (k, v) in op)
            if (k is not ("op" or "id")) msg[k] = v?.DeepClone();
        msgs[id] = msg;
    }
}

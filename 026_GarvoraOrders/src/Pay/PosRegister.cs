using System.Text.Json.Nodes;

namespace Garvora.Orders.Pay;

/// <summary>The register an order was paid at — which terminal and, when there is one, the
/// name the client gave it. Captured at payment time and never computed after.
/// The display name is presentation and may be absent; the id names the register itself.</summary>
public sealed record PosRegister(string DeviceId, string? DeviceName = null)
{
   /// <summary>The name's display ceiling.</summary>
   public const int NameMax = 60;

   /// <summary>The register of an attributed client — <c>null</c> when the id is blank.</summary>
   public static PosRegister? Of(string? deviceId, string? deviceName)
   {
      string id = deviceId?.Trim() ?? "";
      return id.Length == 0 ? null : new(id, CleanName(deviceName));
   }

   /// <summary>Trimmed and capped; blank becomes absent.</summary>
   public static string? CleanName(string? name)
   {
      string clean = name?.Trim() ?? "";
      if (clean.Length > NameMax)
      {
         // Cuts by UTF-16 units, so a 70-char name keeps its first 60 and a surrogate pair at the
         // cut can be split.
         clean = clean[..NameMax];
      }

      // Trimming runs before the cap, so surrounding spaces never use up the 60 characters.
      return clean.Length == 0 ? null : clean;
   }

   /// The PATCH body with the terminal filled into posPayment — only once it is paid and only
   /// where no device id is set yet.
   public static JsonObject WithOnPayment(JsonObject patch, PosRegister? reg)
   {
      if (reg is null || string.IsNullOrWhiteSpace(reg.DeviceId))
      {
         return patch;
      }

      if (patch["posPayment"] is not JsonObject pp)
      {
         return patch;
      }

      // An unpaid payment is never attributed, so the terminal is stamped only once paidAt is
      // non-empty.
      if (Str(pp["paidAt"]) is not { Length: > 0 })
      {
         return patch;
      }

      // The first register recorded stays; a later terminal never overwrites it.
      if (Str(pp["deviceId"]) is { Length: > 0 })
      {
         return patch;
      }

      // A copy, not the caller's node — the next patch built from the same template must not
      // inherit this order's register.
      JsonObject body = (JsonObject)patch.DeepClone();
      JsonObject onPayment = (JsonObject)body["posPayment"]!;
      onPayment["deviceId"] = reg.DeviceId;
      // Without a name, no deviceName key is added and any existing value stays untouched.
      if (!string.IsNullOrEmpty(reg.DeviceName))
      {
         onPayment["deviceName"] = reg.DeviceName;
      }

      return body;
   }

   private static string? Str(JsonNode? n)
   {
      if (n is not JsonValue v || v.GetValueKind() == System.Text.Json.JsonValueKind.Null)
      {
         return null;
      }

      // Non-string values such as numbers count through their JSON text, so a numeric paidAt or
      // deviceId still counts as set.
      return v.TryGetValue(out string? s) ? s : v.ToJsonString();
   }
}

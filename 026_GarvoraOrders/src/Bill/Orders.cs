/*
 * Defines immutable records for an automatic print rule, its decision, the event that triggers it,
 * values for print codes and a beep pattern. Only the rule and the beep turn themselves into JSON,
 * each as a fresh JsonObject with camelCase keys.
 */
using System.Collections.Generic;
using System.Linq;
using Garvora;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;

namespace Garvora.Orders.Bill
{
	/// <summary>
	/// Optional members default to null, which marks them as unset so ToJson can leave their keys
	/// out instead of writing null.
	/// </summary>
	public sealed record PrintDocAutoWhen(IReadOnlyList<string> Channels = null!, IReadOnlyList<string> PayMethods = null!, bool? SkipIfDigital = null, bool? Ask = null) {
		public JsonObject ToJson() {
			var ret = new JsonObject();
			// A null list omits "channels", while an empty list still writes an empty array, so
			// the two cases stay distinct in the output.
			if (Channels is not null)
				ret["channels"] = new JsonArray(Channels.Select(c => (JsonNode) c).ToArray());
			if (PayMethods is not null)
				ret["payMethods"] = new JsonArray(PayMethods.Select(c => (JsonNode) c).ToArray());
			// A false value is still written, so "skipIfDigital": false differs from an absent
			// key.
			if (SkipIfDigital.HasValue) {
				var SkipIfDigitalVal = SkipIfDigital.GetValueOrDefault();
				ret["skipIfDigital"] = SkipIfDigitalVal;
			}
			if (Ask.HasValue) {
				var AskVal = Ask.GetValueOrDefault();
				ret["ask"] = AskVal;
			}
			return ret;
		}
	}

	public sealed record PrintDocAutoDecision(bool Print, bool Ask, string Reason);

	public sealed record PrintDocAutoEvent(string Event, string Channel = null!, string PayMethod = null!, bool? DigitalReceiptSent = null);

	public sealed record PrintCodeVars(string Order = null!, string Receipt = null!, double? Total = null, string Table = null!, string Location = null!, string LocationName = null!, string Date = null!, string ReviewUrl = null!, string SiteUrl = null!, string CustomerNo = null!);

	public sealed record PrintBeep(int Count, int DurationMs) {
		/// <summary>
		/// The shared default is two beeps of 200 ms each. Positional record properties are
		/// init-only, so callers cannot change this instance.
		/// </summary>
		public static readonly PrintBeep Default = new PrintBeep(2, 200);

		public JsonObject ToJson() {
			return new JsonObject {
				["count"] = Count,
				["durationMs"] = DurationMs,
			};
		}
	}
}

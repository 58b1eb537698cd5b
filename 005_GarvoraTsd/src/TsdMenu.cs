namespace Garvora.Tsd
{
    /// <summary>
    /// The TSD console's menu model. An operation is enabled only when the
    /// server offers it, it is installed on the device and, where it needs
    /// the network, the device is online. RU-only operations additionally
    /// require the installation's country to be RU.
    /// </summary>
    public static class TsdMenu
    {
        /// <summary>
        /// Verticals that carry no orders, so picking is unreachable at the menu.
        /// </summary>
        public static IReadOnlySet<string> VerticalsWithoutOrders { get; } =
            new HashSet<string>(StringComparer.Ordinal)
            { "hotel", "booking_services", "professional_services",
              "blog", "corporate_site", "widgets", "chat" };

        public sealed record Item(TsdOperationKind Kind, TsdBlockReason? Blocked)
        {
            public bool Enabled => Blocked is null;
        }

        public sealed record Input(
            IReadOnlyDictionary<TsdOperationKind, TsdServerAvailability> Server,
            string? Country,
            string? Vertical,
            IReadOnlySet<TsdOperationKind> Installed,
            bool Online);

        /// <summary>
        /// One item per operation kind, each naming its disabled reason
        /// (unknown to the server, server-disabled, vertical, not installed,
        /// offline). RU-only kinds are omitted outside RU, and kinds the
        /// server reports as RU-only are omitted.
        /// </summary>
        public static IReadOnlyList<Item> Build(Input input)
        {
            // A null country is not RU; "ru" matches as well.
            bool ru = string.Equals(input.Country, "RU", StringComparison.OrdinalIgnoreCase);
            // Lowercased so vertical matching ignores case even though the set compares ordinally.
            string vertical = input.Vertical?.ToLowerInvariant();
            var results = new List<Item>();

            foreach (var kind in TsdOperationKinds.All)
            {
                TsdServerAvailability availability = input.Server.GetValueOrDefault(kind);
                // These two checks drop the item from the list instead of showing it disabled, and
                // they run before any reason is chosen.
                if (TsdOperationKinds.RuOnly(kind) && !ru) continue;
                if (availability?.Reason == TsdBlockReason.RuOnly) continue;
                // First match wins: unknown to the server, the server's reason, vertical, not
                // installed, offline. GetValueOrDefault turns a disabled entry without a reason
                // into the enum's default value, so the item still counts as disabled.
                TsdBlockReason? reason =
                    availability is null ? TsdBlockReason.Unknown
                    : !availability.Enabled ? availability.Reason.GetValueOrDefault()
                    : kind == TsdOperationKind.Picking && vertical is not null && VerticalsWithoutOrders.Contains(vertical) ? TsdBlockReason.Vertical
                    : !input.Installed.Contains(kind) ? TsdBlockReason.NotInstalled
                    : TsdOperationKinds.Offline(kind) == TsdOfflineClass.NeedsNetwork && !input.Online
                        ? TsdBlockReason.Offline : (TsdBlockReason?)null;
                results.Add(new Item(kind, reason));
            }
            return results;
        }

        /// <summary>
        /// Looks only at server flags, not country, installation or connectivity; an empty map
        /// gives false.
        /// </summary>
        public static bool AnyAllowedByServer(IReadOnlyDictionary<TsdOperationKind, TsdServerAvailability> server) =>
            server.Values.Any(v => v.Enabled);
    }
}

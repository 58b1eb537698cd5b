using System;
using System.Collections.Generic;

namespace Garvora.Chat.Guest
{
    /// <summary>One teammate's chat availability, for the guest banner.</summary>
    public sealed record OperatorStatusRow
    {
        /// <summary>Operator email.</summary>
        public string Email { get; init; } = "";

        /// <summary><c>online</c> | <c>away</c> | <c>busy</c> | <c>offline</c>.</summary>
        public string Status { get; init; } = "offline";

        public string Reason { get; init; } = "";
        public string Chosen { get; init; } = "";
        public string ChangedAt { get; init; } = "";

        /// <summary>Last heartbeat.</summary>
        public string LastSeenAt { get; init; } = "";

        /// <summary>Where the status came from.</summary>
        public string Source { get; init; } = "";
    }

    /// <summary>Whether anyone on the team can take a new conversation right now.</summary>
    public sealed record OperatorStatusList
    {
        /// <summary>
        /// Defaults to an empty list rather than null, so callers can enumerate it without a check.
        /// </summary>
        public IReadOnlyList<OperatorStatusRow> Operators { get; init; } = Array.Empty<OperatorStatusRow>();
        /// <summary>
        /// Set as given and not computed from Operators here, so it need not match their statuses.
        /// </summary>
        public bool AnyOnline { get; init; }

        /// <summary>Auto-offline window, in seconds.</summary>
        public int AutoOfflineSec { get; init; } = 300;

        /// <summary>Heartbeat interval, in seconds.</summary>
        public int HeartbeatSec { get; init; } = 120;
    }

    public sealed record OperatorStatusMe
    {
        /// <summary>
        /// Defaults to an offline row with empty fields rather than null.
        /// </summary>
        public OperatorStatusRow Me { get; init; } = new();
    }
}

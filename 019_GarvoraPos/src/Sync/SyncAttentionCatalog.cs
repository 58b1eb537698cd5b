/*
 * Pairs a sync queue item with its display text, action, optional action label and test ids.
 */
using Garvora.Orders;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Sync;

public sealed record SyncAttentionItem(
    SyncQueueItem Item, string Text, SyncAttentionAction Action, string? ActionLabel, string TestId, string? ActionTestId);

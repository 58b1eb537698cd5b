/*
 * Declares AssistOutcomeKind: six outcomes, with Sent as the default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;

namespace Garvora.Pos.ManagerAssist;

public enum AssistOutcomeKind { Sent, Nobody, Cooldown, Offline, Failed, Busy }

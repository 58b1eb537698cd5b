namespace Garvora.Pos.ManagerAssist;

// Repeat of AssistOutcomeKind.cs (same members); left out of the build.
public enum AssistOutcomeKind { Sent, Busy, Cooldown, Offline, Nobody, Failed }

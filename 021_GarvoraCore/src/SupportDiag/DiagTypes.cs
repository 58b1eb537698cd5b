namespace Garvora.Core.SupportDiag;

/// <summary>étape du pipeline d'envoi diag — Request = (ré)émission de la demande (idempotent).
/// Complete = envoi total (fin d'état, plus de renvoi). Ordre d'enum = ordre du pipeline (marqueur, routage).</summary>
public enum DiagSendStep { Request, PosPart, BridgePart, Complete }

/// <summary>verdict self (GarvoraHelp GET send-status). Sent = envoi complet (ou skip impossible) → Complete possible.
/// Partial = mail partiel-success reçu → finaliser via mail-content + renvoi diag (backoff). Failed = aucun envoi → renvoi.</summary>
public enum DiagSelfStatus { Sent, Partial, Failed }

/// <summary>catégorie d'échec d'un envoi diag (terminal ou transitoire) — Unknown = fallback (pas de mapping fiable).</summary>
public enum DiagReasonKind { NoBridge, BridgeFailed, Network, Unauthorized, RateLimited, Region, ServiceOff, TooLarge, Expired, ServerReply, ServerError, Cancelled, Unknown }

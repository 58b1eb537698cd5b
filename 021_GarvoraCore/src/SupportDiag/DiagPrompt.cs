/*
 * Pairs a pending diagnostics request with a flag that marks sending in progress.
 */
namespace Garvora.Core.SupportDiag;

public sealed record DiagPrompt(DiagPending Request, bool Sending = false);

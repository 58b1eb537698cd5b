namespace Garvora.Auth.Account;

/// <summary>An accepted deletion request.</summary>
/// <param name="DeletionId">The deletion's id.</param>
/// <param name="Sub">The subject the deletion is for.</param>
/// <param name="State">The deletion's state.</param>
public sealed record AcceptedDeletion(string DeletionId, string Sub, DeletionState State);

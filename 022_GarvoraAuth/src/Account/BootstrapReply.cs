namespace Garvora.Auth.Account;

using System.Text.Json.Nodes;

/// <summary>Result of POST /api/v1/account/bootstrap (HTTP 201 / 202 / 200).</summary>
public abstract record BootstrapReply
{
	/// <summary>
	/// Private so that only the nested records can derive from BootstrapReply. A reply is therefore
	/// always exactly one of Completed, InProgress, Absent or Failed, and callers can match on
	/// these four cases. Adding an outcome means adding another nested record here.
	/// </summary>
	private BootstrapReply()
	{
	}

	/// <summary>Bootstrap finished: HTTP 201 fresh account or HTTP 200 identical replay, both with status=ok.</summary>
	public sealed record Completed(
		string LocationId,
		string NextAction,
		string OwnerId,
		bool Existing,
		PlanInfo Plan,
		JsonObject? ProfilePatch)
		: BootstrapReply
	{
		/// <summary>True when the server reports next_action confirm_email.</summary>
		public bool ConfirmEmail =>
			string.Equals(NextAction, "confirm_email", StringComparison.Ordinal);
	}

	/// <summary>Bootstrap still running: HTTP 202, status bootstrap_in_progress or failed_retryable.</summary>
	public sealed record InProgress(
		string Status,
		string Stage,
		int PollAfterSec,
		string OperationId,
		string NextAction)
		: BootstrapReply
	{
		/// <summary>True when the server allows or requests one POST retry.</summary>
		public bool RetryPost =>
			string.Equals(Status, "failed_retryable", StringComparison.Ordinal) ||
			string.Equals(NextAction, "retry", StringComparison.Ordinal);
	}

	/// <summary>HTTP 404 — no bootstrap snapshot yet; next_action create_owner or configure_location.</summary>
	public sealed record Absent(string NextAction) : BootstrapReply;

	/// <summary>Any other outcome — conflict, operation_failed, transport, or call exception.</summary>
	public sealed record Failed(AccountApiFailure Failure) : BootstrapReply;
}

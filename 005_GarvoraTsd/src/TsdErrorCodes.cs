/*
 * Gives the error codes that tsd responses share as string constants, all in lower snake_case.
 * Every one of them is repeated in All, so the whole vocabulary can be enumerated in one pass.
 */
namespace Garvora.Tsd
{
    /// <summary>
    /// The shared error-code vocabulary of the tsd responses.
    /// </summary>
    public static class TsdErrorCodes
    {
        public const string Unauthorized = "unauthorized";
        public const string Forbidden = "forbidden";
        public const string ScopeForbidden = "scope_forbidden";
        public const string Validation = "validation";
        public const string InvalidJson = "invalid_json";
        public const string MethodNotAllowed = "method_not_allowed";
        public const string NotFound = "not_found";
        /// <summary>
        /// session_not_found is its own code, not a variant of not_found, so a test against
        /// not_found alone does not match a missing session.
        /// </summary>
        public const string SessionNotFound = "session_not_found";
        public const string IdempotencyMismatch = "idempotency_mismatch";
        public const string Closed = "closed";
        public const string InvalidTransition = "invalid_transition";
        public const string StaleBase = "stale_base";
        public const string StaleGrant = "stale_grant";
        public const string OperationDisabled = "operation_disabled";
        /// <summary>
        /// ru_only here is a response code. It is a separate thing from the TsdBlockReason.RuOnly
        /// value that the menu uses to drop operations.
        /// </summary>
        public const string RuOnly = "ru_only";
        public const string CellsDisabled = "cells_disabled";
        public const string CellUnknown = "cell_unknown";
        /// <summary>
        /// cell_required differs from the scan-event wire value cell-required only in its
        /// separator, so the two vocabularies cannot be compared as plain strings.
        /// </summary>
        public const string CellRequired = "cell_required";
        public const string NegativeTotal = "negative_total";
        public const string UnknownCodesUnresolved = "unknown_codes_unresolved";
        public const string PlanExceeded = "plan_exceeded";
        public const string StocktakeOpenConflict = "stocktake_open_conflict";
        public const string FefoViolation = "fefo_violation";
        public const string PhotoRequired = "photo_required";
        public const string OfflinePostForbidden = "offline_post_forbidden";
        public const string MarkingOnlineOnly = "marking_online_only";
        public const string SessionFull = "session_full";
        public const string TaskTaken = "task_taken";
        public const string PickLineUnknown = "pick_line_unknown";
        public const string CheckByOther = "check_by_other";
        public const string TsdRouteUnknown = "tsd_route_unknown";
        public const string NotImplemented = "not_implemented";

        /// <summary>
        /// All repeats the 32 constants above in declaration order. A constant added above is left
        /// out of it unless it is listed here too.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = new[]
        {
            Unauthorized, Forbidden, ScopeForbidden, Validation, InvalidJson,
            MethodNotAllowed, NotFound, SessionNotFound, IdempotencyMismatch,
            Closed, InvalidTransition, StaleBase, StaleGrant,
            OperationDisabled, RuOnly, CellsDisabled, CellUnknown, CellRequired,
            NegativeTotal, UnknownCodesUnresolved, PlanExceeded,
            StocktakeOpenConflict, FefoViolation, PhotoRequired,
            OfflinePostForbidden, MarkingOnlineOnly, SessionFull, TaskTaken,
            PickLineUnknown, CheckByOther, TsdRouteUnknown, NotImplemented,
        };
    }
}

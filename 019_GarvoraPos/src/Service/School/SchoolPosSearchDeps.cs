namespace Garvora.Pos.Service.School;

/// <summary>
/// The dependencies of the school POS search: look a scanned barcode
/// number up to its accounts, optionally search students and accounts
/// by name, and optionally resolve display names for (kind, id) pairs.
/// Every dependency is a constructor seam, so the search is
/// unit-testable with deterministic fakes.
/// </summary>
public sealed record SchoolPosSearchDeps(
    Func<string, CancellationToken, Task<IReadOnlyList<SchoolPosAccount>>> LookupNumber,
    Func<string, string, CancellationToken, Task<
        (IReadOnlyList<SchoolStudentEntry> Students,
         IReadOnlyList<SchoolAccountEntry> Accounts)>>? SearchPeople = null,
    Func<IReadOnlyList<(string Kind, string Id)>, CancellationToken, Task<
        IReadOnlyDictionary<string, string>>>? ResolveNames = null);

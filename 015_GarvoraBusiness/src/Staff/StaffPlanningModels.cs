namespace Garvora.Business.Staff;

/// <summary>
/// Mitarbeitender im Staff-Stamm: Identität, Rolle, Login- und Aktivstatus sowie die
/// zugeordneten Standorte.
/// </summary>
public sealed record StaffEmployee
{
    public string Sub { get; init; } = "";
    public string? Email { get; init; }
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public string? RoleId { get; init; }
    public string? WorkRole { get; init; }
    /// <summary>
    /// Null is treated the same as true by LoginEnabled, so records without this field still allow
    /// login; only an explicit false blocks it.
    /// </summary>
    public bool? HasLogin { get; init; }
    public string? Color { get; init; }
    /// <summary>
    /// Null counts as active through IsActive; only an explicit false deactivates the person.
    /// </summary>
    public bool? Active { get; init; }
    public string? Notes { get; init; }
    public string? HomeLocationId { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check unless a caller
    /// sets null explicitly.
    /// </summary>
    public IReadOnlyList<string> LocationIds { get; init; } = [];
    public string? Source { get; init; }
    public string CreatedAt { get; init; } = "";
    public string UpdatedAt { get; init; } = "";

    /// <summary>Nur ein explizites <c>false</c> sperrt den Login.</summary>
    public bool LoginEnabled => HasLogin != false;

    /// <summary>Nur ein explizites <c>false</c> macht die Person inaktiv.</summary>
    public bool IsActive => Active != false;

    /// <summary>Name, sonst E-Mail, sonst Gedankenstrich.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Email ?? "—" : Name;

    /// <summary>Erster Buchstabe von Name oder E-Mail in Großschreibung, sonst „?“.</summary>
    public string Initial
    {
        get
        {
            // Trimming first means a name of only spaces counts as empty and falls through to the
            // email, matching DisplayName; without it the initial would be a blank. Example: name
            // "  anna" gives "A".
            var trimmed = Name.Trim();
            return char.ToUpperInvariant(
                trimmed.Length > 0 ? trimmed[0]
                : !string.IsNullOrEmpty(Email) ? Email[0]
                : '?').ToString();
        }
    }
}

/// <summary>Eine Pause innerhalb eines Dienstes.</summary>
public sealed record StaffShiftBreak(string Start = "", string? End = null);

/// <summary>
/// Ein Dienst einer Person an einem Tag: geplante und tatsächliche Zeiten, Pausen und
/// Veröffentlichungsstand.
/// </summary>
public sealed record StaffShift
{
    public string Id { get; init; } = "";
    public string EmployeeSub { get; init; } = "";
    public string Date { get; init; } = "";
    public string? PlannedStart { get; init; }
    public string? PlannedEnd { get; init; }
    public double BreakMinutes { get; init; }
    public string? Note { get; init; }
    public string? ActualStart { get; init; }
    public string? ActualEnd { get; init; }
    public string? ActualSource { get; init; }
    public string LocationId { get; init; } = "";
    public IReadOnlyList<StaffShiftBreak> Breaks { get; init; } = [];
    public string PublishedAt { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    public string UpdatedAt { get; init; } = "";
}

/// <summary>Eine Mitarbeiterrolle mit mehrsprachigem Namen.</summary>
public sealed record StaffRoleDoc
{
    public string Id { get; init; } = "";
    public string? Kind { get; init; }
    /// <summary>
    /// Each instance gets its own empty dictionary by default, so a role without names yields no
    /// entries rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Name { get; init; } = new Dictionary<string, string>();
    public bool Disabled { get; init; }
}

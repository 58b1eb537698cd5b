using System.Linq;

namespace Garvora.Business.Menu;

/// <summary>Référence portable d'une option — projeté 1:1 vers l'item global.</summary>
public sealed record OptionRef(string Key, OptionKind Kind, string Group, string Name)
{
    /// <summary>Libellé affichable « Groupe · Nom » (Nom si groupe vide).</summary>
    public string Label => string.Join(" · ", new[] { string.IsNullOrWhiteSpace(Group) ? null : Group, string.IsNullOrWhiteSpace(Name) ? "—" : Name }.Where(x => x != null));
}

/// <summary>État d'arrêt d'une option : portée et échéance.</summary>
public sealed record OptionStopState(StopScope Scope, string? Until);   // Until null = illimité

/// <summary>
/// Un toggle d'option : <c>true</c> sur un niveau EFFACE son override
/// (retour hérité, ON sémantique) ; <c>false</c> écrit <c>{off, until?}</c>.
/// </summary>
public sealed record OptionStopEdit(string Key,
                                    IReadOnlyDictionary<string, (bool On, string? Until)> Locs);

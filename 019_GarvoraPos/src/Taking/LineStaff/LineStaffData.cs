using System.Collections.Generic;

namespace Garvora.Pos.Taking.LineStaff;

/// <summary>Membre du personnel proposé pour la ligne.</summary>
/// <param name="Sub">Identifiant du membre.</param>
/// <param name="Master">Profil maître.</param>
public sealed record LineStaffCandidate(string Sub, string Name, bool Master = false);

/// <summary>Synthèse du personnel de ligne : effectifs et membres affectés.</summary>
public sealed record LineStaffSummary(int Count, int Providers, int Sellers, IReadOnlySet<string> Assigned);

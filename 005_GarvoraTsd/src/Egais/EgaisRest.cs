namespace Garvora.Tsd.Egais;

/// <summary>Остаток алкоголя в локальной базе ЕГАИС.</summary>
public sealed record EgaisRest(
    string AlcCode,
    string FullName,
    string Capacity,
    double Quantity,
    string F2RegId);

using System.Collections.Concurrent;

namespace Garvora.Delivery.Tracking;

/// <summary>
/// État mémoire de l'écriture R2 du tracking (AK-077.64.2 / AK-077.53-6) :
/// verrou par clé + finale persistée. Un type NOMMÉ (plus d'Action<...>
/// incontrôlable) ; exposé via la propriété [Locks]. Type public seulement
/// à cause du principal primaire de <see cref="TrackingRepository"/> ; son
/// contenu (Locks) reste détail interne de ce paquet.
/// </summary>
public sealed class TrackWriteRegion
{
    /// <summary>Statique pour partager la région de verrouillage entre dispatchers et livreur pendant la période transitoire.</summary>
    public static TrackWriteRegion Shared { get; } = new();

    /// <summary>
    /// One semaphore per order, keyed on domain and order id; it serializes intermediate and final
    /// writes for that order.
    /// </summary>
    internal ConcurrentDictionary<(string Domain, string OrderId), SemaphoreSlim> Locks { get; } = new();

    /// <summary>
    /// Une commande axée <c>arrivedNear</c> reçoit ensuite sa position finale :
    /// une fusée native déjà envoyée ne doit donc pas effacer ce jalon à la
    /// remise. Les jalons explicites (livraison, échec) deviennent la dernière
    /// position confirmée. Clé interne exacte et verrou réel comme exigé.
    /// </summary>
    internal ConcurrentDictionary<(string Domain, string OrderId), string> Finals { get; } = new();
}

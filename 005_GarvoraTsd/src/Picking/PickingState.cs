using System.Collections.Generic;

namespace Garvora.Tsd.Picking
{
    /// <summary>Résultat d'un scan de pique : le retour de scan + le <see cref="PickMsg"/> (ou null).</summary>
    public sealed record PickScanOutcome(TsdScanEventClass Feedback, PickMsg? Msg = null);

    /// <summary>
    /// État de la pique : les listes disponibles, la liste ouverte, le curseur et les indicateurs d'activité.
    /// </summary>
    public sealed record PickingState
    {
        /// <summary>Les listes disponibles — vide par défaut.</summary>
        public System.Collections.Generic.IReadOnlyList<PickList> Lists { get; init; } = [];
        /// <summary>Horodatage de la version des listes — absent si vide.</summary>
        public long? ListsSavedAtMs { get; init; }
        /// <summary>Dernier échec du chargement des listes.</summary>
        public string? ListsError { get; init; }
        /// <summary>Le chargement des listes est en cours.</summary>
        public bool Loading { get; init; }

        /// <summary>Identifiant de la liste ouverte.</summary>
        public string? OpenId { get; init; }
        /// <summary>La liste ouverte.</summary>
        public PickList? Open { get; init; }
        /// <summary>Horodatage de la liste ouverte.</summary>
        public long? OpenSavedAtMs { get; init; }
        /// <summary>Panne à l'ouverture — null si ok.</summary>
        public string? OpenError { get; init; }
        /// <summary>Curseur dans la liste ouverte.</summary>
        public PickCursor Cursor { get; init; } = new(null, null, null, null, null);
        /// <summary>Page occupée.</summary>
        public bool Busy { get; init; }
        /// <summary>Envoi en cours.</summary>
        public bool Sending { get; init; }
        /// <summary>Refus du dernier envoi par le serveur — null s'il n'y en a pas.</summary>
        public PickRejection? ServerRejection { get; init; }
    }

    /// <summary>Vue d'une liste de pique avec ses événements, états, résumé et lignes en attente.</summary>
    public sealed record PickView(PickList List, IReadOnlyList<PickEvent> Events, IReadOnlyDictionary<string, PickLineState> States
        , PickStatus Status, PickingLogic.SummaryInfo Summary, IReadOnlyList<PickPlace> Places, IReadOnlyList<PickEvent> Pending
        , IReadOnlyDictionary<string, string> RejectedByLine, PickLine? Current = null, bool Mine = false);
}

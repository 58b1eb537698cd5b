using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// Registre catalogue des raccourcis du poste ( = PosKeypadShortcuts.apply
/// hors grille). Le clavier n'existe QUE poste prêt et saisie ouverte - il
/// cesse d'exister à la fermeture : «ferme le poste» l'abolit par le même
/// rail que l'encaissement.
/// </summary>
public static class PosKeypadCommands {

    /// <summary>Faits accordés par les bridges (atomes hors catalogue).</summary>
    public static class Facts {
        /// <summary>Saisie ouverte ET poste prêt ({@code CanHallAdmin}) : le clavier vit.</summary>
        public const string Screen = "keypad.screen";
    }

    /// <summary>
    /// No state unless orders are being taken and the keypad.screen fact is granted; then the
    /// keypad state follows CanHallAdmin.
    /// </summary>
    private static PosCommandState KeyState(PosCommandContext c)
        => !c.Taking || !c.Has(Facts.Screen) ? null
            : new PosCommandState("keypad", c.CanHallAdmin, 0);

    public static IReadOnlyList<PosCommandRule> Rules { get; } = [
        new PosCommandRule("keypad", KeyState),
    ];
}

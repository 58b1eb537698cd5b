using System.Collections.Generic;

namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// Index de travail des raccourcis du poste : les touches simples en dictionnaire (O(1))
/// et les macros exactes en dictionnaire aussi - la fenêtre temporelle de la saisie
/// machine rend l'identification sans ambiguïté, une recherche linéaire serait juste.
/// </summary>
public sealed class PosKeypadMatcher {
    /// <summary>
    /// Shared instance with no bindings: IsEmpty is true and every lookup returns null.
    /// </summary>
    public static readonly PosKeypadMatcher Empty = new([]);

    private readonly Dictionary<KeypadKey, KeypadBinding> _keys = [];
    private readonly Dictionary<string, KeypadBinding> _macros = new(System.StringComparer.Ordinal);

    public PosKeypadMatcher(IEnumerable<KeypadBinding> bindings) {
        foreach (var b in bindings) {
            // A later binding with the same key or the same macro text replaces the earlier one;
            // triggers of any other kind are dropped.
            if (b.Trigger is KeypadKey k) _keys[k] = b;
            else if (b.Trigger is KeypadMacro m) _macros[m.Text] = b;
        }
    }

    public bool IsEmpty => _keys.Count == 0 && _macros.Count == 0;
    public bool HasMacros => _macros.Count > 0;

    /// <summary>
    /// Matches the full stroke, modifiers included; an unbound stroke gives null.
    /// </summary>
    public KeypadBinding Key(KeypadStroke s) => _keys.GetValueOrDefault(s.Trigger());
    /// <summary>null si le texte n'est pas une macro, ou si la boucle n'a pas pu l'identifier
    /// dans la fenêtre (touche humaine plus lente que la saisie machine).</summary>
    public KeypadBinding Macro(string text, long maxGapMs, int maxIntervalMs = 50)
        => !string.IsNullOrEmpty(text) && maxGapMs <= maxIntervalMs ? _macros.GetValueOrDefault(text) : null;
}

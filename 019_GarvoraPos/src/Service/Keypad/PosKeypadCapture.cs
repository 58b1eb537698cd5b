using System.Text;

namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// Un pas de capture : le déclencheur (null = rien encore, en attente) et la
/// décision d'avaler la touche vue.
/// </summary>
public sealed record KeypadCaptureStep(KeypadTrigger Trigger, bool Swallow) {
    public static readonly KeypadCaptureStep Wait = new(null, true);
    public static readonly KeypadCaptureStep Pass = new(null, false);
}

/// <summary>
/// Machine de capture d'une macro matérielle, sans cadence : le tampon accumule les
/// caractères tant qu'ils arrivent en rafale ; un intervalle plus lent clôt le
/// tampon - au PROCHAIN caractère ou quand les touches reprennent (Settle) -, les
/// caractères suivants commencent un nouveau tampon. Portée par le PosUx (la
/// saisie humaine court indéfiniment, monopoliserait la boucle sinon).
/// </summary>
public sealed class PosKeypadCapture {
    private readonly StringBuilder _buf = new();
    /// <summary>
    /// MinValue means no character seen yet, so the first one never clears the buffer.
    /// </summary>
    private long _last = long.MinValue;

    public bool Done { get; private set; }
    public bool Pending => _buf.Length > 0 && !Done;

    /// <remarks>Chaque retour DÉSIGNE la touche à avaler - un caractère précis au
    /// space, plus jamais un contexte mis en attente.</remarks>
    public KeypadCaptureStep OnKey(KeypadStroke s, long at) {
        // Capture is single-use: once a trigger is produced every later key passes through.
        if (Done) return KeypadCaptureStep.Pass;
        // With an empty buffer Enter is not printable, so it falls through and is learned as a
        // single key.
        if (s.Code == "Enter" && _buf.Length > 0)
            return Finish(new KeypadMacro(_buf.ToString())); //  Enter en capture = toujours une macro
        // Shift alone still passes here; Ctrl, Alt or Meta turn even a letter into a learned key.
        if (PosKeypadCodes.IsPrintable(s.Code) && !s.Combo)
            return KeypadCaptureStep.Pass;     //  caractère de machine : atteindra OnChar, pas l'usage
        return Finish(s.Trigger());            //  touche d'usage («Tab» bindé s'apprend)
    }

    /// <returns>Attente - un caractère se dira dans le même passage de boucle.</returns>
    public KeypadCaptureStep OnChar(string text, long at) {
        if (Done || string.IsNullOrEmpty(text)) return KeypadCaptureStep.Pass;
        foreach (char c in text) {
            if (char.IsControl(c)) continue;  //  Enter/Tab figurent aussi en caractères
            // A gap over 50 ms restarts the buffer: characters at 0, 20 and 100 ms leave only the
            // last. Characters of one call share one time, so they never split.
            if (_last != long.MinValue && at - _last > 50)
                _buf.Clear();                 //  touche humaine : clôture le tampon
            _buf.Append(c);
            _last = at;
        }
        return KeypadCaptureStep.Wait;
    }

    /// <summary>Le jeton comprimé seul, le silence établi (≥ MinGapMs) ; null sinon.</summary>
    public KeypadTrigger Settle() {
        // An empty buffer leaves Done false, so capture can go on.
        if (Done || _buf.Length == 0) return null;
        Done = true;
        return new KeypadMacro(_buf.ToString());
    }

    private KeypadCaptureStep Finish(KeypadTrigger t) { Done = true; return new KeypadCaptureStep(t, true); }
}

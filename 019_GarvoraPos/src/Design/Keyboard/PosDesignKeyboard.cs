namespace Garvora.Pos.Design.Keyboard;

/// <summary>
/// Interaction state of the designer's own keyboard. It tracks three things:
/// <list type="bullet">
/// <item>which layout is showing;</item>
/// <item>which letter layout the keyboard returns to (the <c>Globe</c> key steps on to the next
/// letter layout; the <c>123</c> key swaps to the numbers and back);</item>
/// <item>whether the next letter is capitalised. Shift is a one-shot, not a lock, the way the
/// phone keyboards it imitates work.</item>
/// </list>
/// </summary>
public sealed record PosKbState(string Layout, string Letters, bool Shift)
{
    /// <summary>A keyboard that opens on <paramref name="locale"/>'s first letter layout. The
    /// first letter is capitalised when <paramref name="capitalStart"/> is set, but only where
    /// the layout has an upper case to show.</summary>
    public static PosKbState For(string locale, bool capitalStart)
    {
        // Layout and Letters both start on the locale's first letter layout, so 123 has a letter
        // layout to return to.
        var layout = PosDesignKeyboardLayouts.LetterOrderFor(locale)[0];
        return new PosKbState(layout, layout, capitalStart && PosDesignKeyboardLayouts.Get(layout).HasShift);
    }

    /// <summary>The layout on screen right now.</summary>
    public PosKbLayout Current => PosDesignKeyboardLayouts.Get(Layout);
}

/// <summary>
/// One entry's text after a key press.
/// `Action` is for the two keys that don't touch the text at all.
/// </summary>
public sealed record PosKbEdit(string Text, int Caret, PosKbState State, PosKbAction Action)
{
    /// <summary>Whether the entry's text changed.</summary>
    public bool Changed { get; init; }
}

/// <summary>
/// The designer's on-screen keyboard for typing a design element's text.
/// </summary>
public static class PosDesignKeyboard {
	// Widget ids of the keyboard and its hide control.
	// The per-key ids come from `PosKbKey.Code`.
	public const string PadId = "pos-dm-kb";
	public const string HideId = "pos-dm-kb-hide";

	// BACKSPACE's auto-delete curve: ~450 ms to a repeat, then a letter every ~70 ms.
	public const int RepeatDelayMs = 450;
	public const int RepeatIntervalMs = 70;

	/// <summary>Applies one key to an entry.
	/// <paramref name="caret"/> is a character index. A valid selection is replaced by a typed
	/// character, and deleted by BACKSPACE. <paramref name="maxLength"/> is a UTF-16 budget
	/// (0 = unlimited); a letter or SPACE that would grow the text past it is refused.
	/// <paramref name="locale"/> picks which letter layouts the GLOBE key steps through.</summary>
	public static PosKbEdit Press(
		string text, int caret, int selectionStart, int selectionLength,
		PosKbKey key, PosKbState state, int maxLength = 0, string? locale = null) {
		// Null text is edited as an empty entry.
		var written = text ?? "";
		// A caret out of range is pulled to the nearest end rather than rejected.
		caret = Math.Clamp(caret, 0, written.Length);
		// A selection counts only when it is non-empty and lies wholly inside the text. Otherwise
		// it is ignored and the caret is used, so a stale selection from a shorter text can't
		// index past the end.
		var selected = selectionLength > 0 && selectionStart >= 0
			&& selectionStart + selectionLength <= written.Length;

		switch (key.Kind) {
			case PosKbKeyKind.Char:
			case PosKbKeyKind.Space:
				// SHIFT only applies on a layout that has an upper case, so a stale Shift flag
				// can't pick Upper on the numbers.
				var shown = key.Text(state.Shift && state.Current.HasShift);
				var start = selected ? selectionStart : caret;
				var length = selected ? selectionLength : 0;
				// The budget counts UTF-16 units after the selection is removed. For example, with
				// 10 chars, 3 selected, a 1-char key and a limit of 10, the result is 10 - 3 + 1 =
				// 8 and the key is accepted. A refused key reports Changed as false and leaves the
				// caret where it was.
				if (maxLength > 0 && written.Length - length + shown.Length > maxLength)
					// Refused; SHIFT stays pending for the next letter that does fit.
					return new PosKbEdit(written, caret, state, PosKbAction.None);
				// Both start and start + length are within the text, thanks to the selection check
				// or the caret clamp, so the spans never throw.
				var newText = string.Concat(written.AsSpan(0, start), shown, written.AsSpan(start + length));
				var newCaret = start + shown.Length;
				// A letter consumes a pending SHIFT, but SPACE leaves it pending, so
				// shift-then-space still capitalises the next letter.
				return new PosKbEdit(
					newText, newCaret,
					state with { Shift = key.Kind != PosKbKeyKind.Space ? false : state.Shift },
					PosKbAction.None) { Changed = true };
			case PosKbKeyKind.Backspace:
				// A selection is deleted whole, whatever the caret position, and the caret lands
				// at its start.
				if (selected)
					return new PosKbEdit(
						string.Concat(written.AsSpan(0, selectionStart), written.AsSpan(selectionStart + selectionLength)),
						selectionStart, state, PosKbAction.None) { Changed = true };
				// Nothing lies before the caret, so the text is returned unchanged with Changed
				// false.
				if (caret == 0)
					return new PosKbEdit(written, caret, state, PosKbAction.None);
				// Step the whole scalar — an astral symbol is one character, not two.
				var step = caret >= 2 && char.IsLowSurrogate(written[caret - 1]) && char.IsHighSurrogate(written[caret - 2])
					? 2 : 1;
				return new PosKbEdit(string.Concat(written.AsSpan(0, caret - step), written.AsSpan(caret)),
					caret - step, state, PosKbAction.None) { Changed = true };
			case PosKbKeyKind.Shift:
				// On a layout without upper case SHIFT always ends up off, so it can't be toggled
				// on.
				return new PosKbEdit(
					written, caret,
					state with { Shift = state.Current.HasShift && !state.Shift },
					PosKbAction.None);
			case PosKbKeyKind.NextLayout:
				// Step to the next letter layout in the locale's order.
				var cycle = PosDesignKeyboardLayouts.LetterOrderFor(locale);
				// IndexOf gives -1 when Letters is not in this locale's order, and that is treated
				// as the first entry. For example, with 3 layouts, index 2 wraps to (2 + 1) % 3 =
				// 0. With a single layout, GLOBE stays put.
				var index = Math.Max(0, cycle.ToList().IndexOf(state.Letters));
				var nextLayout = cycle[(index + 1) % cycle.Count];
				// Switching language drops any pending SHIFT.
				return new PosKbEdit(written, caret,
					new PosKbState(nextLayout, nextLayout, false), PosKbAction.None);
			case PosKbKeyKind.Symbols:
				// 123 from a letter layout → the numbers; from the numbers → back
				// to the letters the user left.
				var next = state.Layout == "digits" ? state.Letters : "digits";
				// Letters is left untouched, so 123 from the numbers returns to the letter layout
				// the user left.
				return new PosKbEdit(written, caret, state with { Layout = next, Shift = false }, PosKbAction.None);
			case PosKbKeyKind.Done: {
				return new PosKbEdit(written, caret, state, PosKbAction.Done);
			}
			case PosKbKeyKind.Hide: {
				return new PosKbEdit(written, caret, state, PosKbAction.Hide);
			}
			default: {
				// An unknown key kind leaves the text, caret and state unchanged.
				return new PosKbEdit(written, caret, state, PosKbAction.None);
			}
		}
    }

    /// <summary>The text on a key cap. A letter key shows the character it types (upper case
    /// while SHIFT is on). The 123 key shows the other layout's name, so the key itself says
    /// what's behind it.</summary>
    public static string Label(PosKbKey key, PosKbState state, PosDesignKeyboardTexts tx) {
        // The SPACE key shows the current layout's name, and 123 shows the name of the layout it
        // leads to.
        return key.Kind switch {
			PosKbKeyKind.Char    => key.Text(state.Shift && state.Current.HasShift),
			PosKbKeyKind.Shift   => "⇧",
			PosKbKeyKind.Backspace => "⌫",
			PosKbKeyKind.NextLayout => "🌐",
			PosKbKeyKind.Space   => state.Current.Name,
			PosKbKeyKind.Symbols => state.Layout == "digits" ? PosDesignKeyboardLayouts.Get(state.Letters).Name : PosDesignKeyboardLayouts.Get("digits").Name,
			PosKbKeyKind.Done    => tx.Done,
			PosKbKeyKind.Hide    => "⌄",
			_                    => "",
		};
    }

    /// <summary>The name of a key. A function key is named after what it does, since what it
    /// shows moves with the layout and the shift state. (`PosKbKey.Code` is what matches a
    /// click back to a key.)</summary>
    public static string Name(PosKbKey key, PosKbState state, PosDesignKeyboardTexts tx) {
        // The 123 key is named after its caption, so it names the destination layout.
        return key.Kind switch {
			PosKbKeyKind.Char    => key.Text(state.Shift && state.Current.HasShift),
			PosKbKeyKind.Shift   => tx.Shift,
			PosKbKeyKind.Backspace => tx.Backspace,
			PosKbKeyKind.NextLayout => tx.NextLayout,
			PosKbKeyKind.Space   => tx.Space,
			PosKbKeyKind.Symbols => Label(key, state, tx),
			PosKbKeyKind.Done    => tx.Done,
			PosKbKeyKind.Hide    => tx.Hide,
			_                    => "",
		};
    }

    /// <summary>The key's ctl id, used to match a click back to its key.</summary>
    public static string KeyId(PosKbKey key) =>
        "pos-dm-kb-key-" + key.Code;

    /// <summary>BACKSPACE (and only BACKSPACE) auto-deletes while held, the way the phone
    /// keyboards it imitates do.</summary>
    public static bool Repeats(PosKbKey key) =>
        key.Kind == PosKbKeyKind.Backspace;
}

/// <summary>One key of a layout: what it does, what it types in lower and upper case, its
/// relative width, and the fixed code its id is built from.</summary>
public sealed record PosKbKey(
    PosKbKeyKind Kind,
    string Lower,
    string Upper,
    int Width,
    string Code
) {
    /// <summary>What the key types — the upper-case text while SHIFT is on.</summary>
    public string Text(bool shift) => shift ? Upper : Lower;
}

/// <summary>A layout: its id, its name and its rows of keys.
/// <c>HasShift</c> says whether the layout has upper-case letters at all.
/// <c>IsLetters</c> says whether it is a letter layout.</summary>
public sealed record PosKbLayout(
    string Id,
    string Name,
    IReadOnlyList<IReadOnlyList<PosKbKey>> Rows,
    bool HasShift,
    bool IsLetters
);

/// <summary>What a key does.</summary>
public enum PosKbKeyKind {
	/// <summary>Types a character.</summary>
	Char = 0,

	/// <summary>The shift key — capitalises the next letter.</summary>
	Shift,

	/// <summary>Deletes a character.</summary>
	Backspace,

	/// <summary>Steps to the next letter layout (the globe key).</summary>
	NextLayout,

	/// <summary>Types a space.</summary>
	Space,

	/// <summary>The user is done with the keyboard.</summary>
	Done,

	/// <summary>Hide the keyboard.</summary>
	Hide,

	/// <summary>Switches between the letters and the numbers.</summary>
	Symbols,
}

    /// <summary>What a key did beyond changing the text.</summary>
    public enum PosKbAction {
	    /// <summary>Nothing. Default.</summary>
	    None,

	    /// <summary>The user is done with the keyboard.</summary>
	    Done,

	    /// <summary>Hide the keyboard.</summary>
	    Hide,
}

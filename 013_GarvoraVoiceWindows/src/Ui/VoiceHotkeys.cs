using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Garvora.Voice.Windows.Ui
{
    /// <summary>Hold a key to speak, or bind press-keys to voice commands, in any window.
    /// One per voice window; multiple windows share the media buttons via <see cref="Voice.MediaButtonArbiter"/>.</summary>
    public sealed class VoiceHotkeys : MediaButtonArbiter.IHolder, IDisposable
    {
        /// <summary>Tap vs hold: a hold this long or longer stops on release; a quick tap leaves the session open.</summary>
        public static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(450);

        private readonly Window _window;
        private readonly VoiceSession _session;
        private readonly Func<IReadOnlyDictionary<string, VoiceKeyAction>> _bindings;
        private readonly Func<bool> _enabled;
        private readonly Func<VoiceKeyAction, bool>? _host;
        private readonly int _priority;
        private readonly Stopwatch _held = new Stopwatch();
        private string? _pttKey;
        private Action<string>? _capture;
        private bool _granted;

        public VoiceHotkeys(Window window, VoiceSession session,
            Func<IReadOnlyDictionary<string, VoiceKeyAction>> bindings, Func<bool> enabled,
            Func<VoiceKeyAction, bool>? host = null, int priority = 0)
        {
            _window = window;
            _session = session;
            _bindings = bindings;
            _enabled = enabled;
            _host = host;
            _priority = priority;
            // Registering in the constructor means OnGranted may run before this returns, so the
            // key handlers can be attached by the time the object is constructed.
            MediaButtonArbiter.Shared.Acquire(this, priority);
        }

        /// <summary>The next key pressed in the window becomes the capture result — the options' "press a key" box.</summary>
        public void CaptureNext(Action<string> onKey) => _capture = onKey;

        public void CancelCapture() => _capture = null;

        public void OnGranted()
        {
            // Grant and revoke are idempotent, so repeated calls from the arbiter never
            // double-subscribe or unsubscribe twice.
            if (_granted) return;
            _granted = true;
            _window.PreviewKeyDown += OnKeyDown;
            _window.PreviewKeyUp += OnKeyUp;
        }

        public void OnRevoked()
        {
            if (!_granted) return;
            _granted = false;
            _window.PreviewKeyDown -= OnKeyDown;
            _window.PreviewKeyUp -= OnKeyUp;
        }

        public void Dispose() => MediaButtonArbiter.Shared.Release(this);

        /// <summary>Canonical binding string: modifiers in a fixed order, then the key — matching <see cref="BindingStore"/>.</summary>
        public static string? Format(Key key, ModifierKeys mods)
        {
            // Bare modifier and IME presses are not keys on their own; returning null keeps "Ctrl"
            // alone from ever becoming a binding.
            if (key is Key.None or Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftAlt or Key.RightAlt or Key.ImeProcessed or Key.DeadCharProcessed) return null;
            var parts = new List<string>();
            if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            // Example: Ctrl+Shift with F5 gives "Ctrl+Shift+F5", always in this order whatever
            // order the modifiers were pressed.
            parts.Add(key.ToString());
            return string.Join("+", parts);
        }

        /// <summary>Keys that make a usable binding. Keys that move or edit — Enter, Tab, Esc, Backspace, Insert/Delete,
        /// arrows, Home/End, Page, Caps/Num Lock, Apps — never bind. With Ctrl, Alt or Win anything else does; alone (or
        /// with Shift) the keys you type with — letters, digits, Space, numpad, OEM keys — are rejected, so a stray press
        /// can't steal typing.</summary>
        public static bool IsBindable(Key key, ModifierKeys mods)
        {
            if (key is Key.Back or Key.Tab or Key.Enter or Key.CapsLock or Key.Escape
                or Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down
                or Key.Insert or Key.Delete or Key.Apps or Key.NumLock) return false;
            // Any of Ctrl, Alt or Win makes the combination bindable; Shift alone does not count,
            // so Shift+A is still rejected as typing.
            if ((mods & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None) return true;
            var typing = key is Key.Space or (>= Key.D0 and <= Key.D9) or (>= Key.A and <= Key.Z)
                or (>= Key.NumPad0 and <= Key.Divide) or (>= Key.OemSemicolon and <= Key.OemBackslash);
            return !typing;
        }

        // Alt combos arrive as Key.System with the real key in SystemKey.
        private static Key RealKey(KeyEventArgs e) => e.Key == Key.System ? e.SystemKey : e.Key;

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            var key = RealKey(e);
            // The field is copied to a local because the callback may start a new capture, and the
            // copy keeps this press tied to the old prompt.
            var capture = _capture;
            if (capture != null)
            {
                // Esc cancels the prompt without binding anything.
                if (key == Key.Escape) { _capture = null; e.Handled = true; return; }
                // Unbindable keys leave the prompt open and are not handled, so the user can keep
                // trying and the key still reaches the window.
                if (IsBindable(key, Keyboard.Modifiers) && Format(key, Keyboard.Modifiers) is { } combo)
                {
                    // The prompt is cleared before the callback runs, so a callback that calls
                    // CaptureNext again opens a fresh prompt instead of being wiped.
                    _capture = null;
                    e.Handled = true;
                    capture(combo);
                }
                return;
            }

            if (!_enabled()) return;
            var formatted = Format(key, Keyboard.Modifiers);
            if (formatted == null || !_bindings().TryGetValue(formatted, out var action)) return;
            // A bound key is swallowed even when auto-repeating, so holding a walkie-talkie key
            // never types into the focused control.
            e.Handled = true;
            // Repeats are ignored so a held key starts listening once rather than toggling it on
            // every repeat.
            if (e.IsRepeat) return;
            if (!Act(action, formatted)) e.Handled = false; // nothing to do (e.g. confirm with no pending card): let the key through
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (_pttKey == null || !_enabled()) return;
            // Releasing the modifier first can leave Format returning null, for example for a
            // modifier key itself; the raw key name is then used for the match.
            var formatted = Format(RealKey(e), Keyboard.Modifiers) ?? RealKey(e).ToString();
            // Keys can be released in any order: accept the right base key with or without its modifier.
            if (!formatted.EndsWith(_pttKey.Split('+')[^1], StringComparison.Ordinal)) return;
            var held = _held.Elapsed;
            _pttKey = null;
            _held.Reset();
            // A tap shorter than HoldThreshold (450 ms) leaves listening running, so the same key
            // can later stop it with a press.
            if (held >= HoldThreshold && _session.State.Phase == VoicePhase.Listening)
            {
                e.Handled = true;
                _ = _session.StopListeningAsync();
            }
        }

        private bool Act(VoiceKeyAction action, string key)
        {
            switch (action)
            {
                case VoiceKeyAction.PushToTalk:
                    // A press while listening stops it, which is how a tapped session ends.
                    if (_session.State.Phase == VoicePhase.Listening) _ = _session.StopListeningAsync();
                    else
                    {
                        _pttKey = key;
                        _held.Restart();
                        _ = _session.StartListeningAsync();
                    }
                    return true;
                case VoiceKeyAction.Confirm:
                    // Returning false lets the key through to the window when there is nothing to
                    // confirm.
                    if (_session.State.Phase != VoicePhase.Confirming) return false;
                    _ = _session.ConfirmAsync();
                    return true;
                case VoiceKeyAction.Cancel:
                    _ = _session.CancelAsync();
                    return true;
            }

            // The host gets first say on any other action; repeat-last falls back to the session.
            if (_host?.Invoke(action) == true) return true;
            if (action == VoiceKeyAction.RepeatLast)
            {
                _ = _session.RepeatLastAsync();
                return true;
            }

            return false;
        }
    }
}

/*
 * Declares a talk session's controls (activate by trigger, interrupt, cancel, close) and its
 * observable state.
 */
using System;

namespace Garvora.Talk.Session;

public enum Trigger { Button, Widget, Tile, Shortcut, Headset }

public interface ITalkSession
{
    TalkState State { get; }
    event Action<TalkState>? StateChanged;

    void Activate(Trigger trigger);
    void Interrupt();
    void Cancel();
    void Close();
}

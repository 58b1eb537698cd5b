/*
 * Lists, as six flags, which measures the lock window applies; nothing here applies them.
 */
namespace Garvora.Core.ScreenLock
{
    /// <summary>画面ロック全画面の窓に要る基盤の面：
    /// Fullscreen（全画面），
    /// Topmost（窓を一番前に），
    /// KeyHook（ScreenKeyFilter へ通すキーフックを持つ），
    /// Refocus（短周期の再フォーカス），
    /// KeepAwake（画面・端末をスリープさせない），
    /// CloseGuard（×/Alt+F4 で閉じさせない）。
    /// Open はどれも張らない窓。</summary>
    public sealed record ScreenWindowPlan(
        bool Fullscreen,
        bool Topmost,
        bool KeyHook,
        bool Refocus,
        bool KeepAwake,
        bool CloseGuard)
    {
        /// <summary>
        /// Every flag is false here. Record value equality means a plan built with all six false
        /// equals Open.
        /// </summary>
        public static readonly ScreenWindowPlan Open = new ScreenWindowPlan(
            Fullscreen: false,
            Topmost: false,
            KeyHook: false,
            Refocus: false,
            KeepAwake: false,
            CloseGuard: false);
    }
}

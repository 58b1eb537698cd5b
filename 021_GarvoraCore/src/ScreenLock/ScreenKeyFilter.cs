/*
 * Decides, one key event at a time, whether the hook lets a key through, swallows it, or treats it
 * as the service chord. The only state is the two Win flags. They persist across calls until a Win
 * key-up or Reset clears them, so one instance must see every event in order. The checks in Decide
 * run in a fixed order and the first match wins.
 */
namespace Garvora.Core.ScreenLock
{
    /// <summary>何を受けても例外を投げず、決まった通過／遮断だけを返す、状態を持つキー判定ロジック。
    /// 左右 Win の押下（_lwin/_rwin）を追い、握っている間はほかのキー（Win+Tab 等の合成）も遮る。
    /// 境界（キーフック）は受けたキーを ScreenKey に直してここへ渡し、返った命令（ScreenKeyVerdict）に従う。
    /// </summary>
    public class ScreenKeyFilter
    {
        // 仮想キーコード（フックが渡す生の VK）。
        public const int VkTab = 0x09, VkEscape = 0x1B, VkSpace = 0x20, VkDelete = 0x2E, VkF4 = 0x73, VkF12 = 0x7B,
            VkLWin = 0x5B, VkRWin = 0x5C, VkApps = 0x5D, VkSleep = 0x5F;
        // 起動系のキー：ブラウザ系（0xA6–0xAC）・メール／メディア選択／アプリ起動（0xB4–0xB7）。
        private bool _lwin, _rwin;

        /// <summary>
        /// Both ranges are inclusive: 0xA6–0xAC is seven codes and 0xB4–0xB7 is four, so 0xB5
        /// counts as a launch key and 0xB3 does not.
        /// </summary>
        public static bool IsLaunchKey(int vk) => vk is (>= 0xA6 and <= 0xAC) or (>= 0xB4 and <= 0xB7);

        /// <summary>サービス窓を開く合図：Ctrl+Shift+F12（Alt なし）。通常の F12 は通す。</summary>
        public static bool IsServiceChord(ScreenKey k) =>
            k.Vk == VkF12 && k.Ctrl && k.Shift && !k.Alt;

        /// <summary>Win キーを追っている間か（左右どちらかを握っている間）。</summary>
        public bool WinHeld => _lwin || _rwin;

        public ScreenKeyVerdict Decide(ScreenKey k)
        {
            // Win キーの追跡（Down も Up も遮る）。
            if (k.Vk == VkLWin) { _lwin = k.Down; return ScreenKeyVerdict.Block; }
            if (k.Vk == VkRWin) { _rwin = k.Down; return ScreenKeyVerdict.Block; }
            // This runs before the Win test, so Ctrl+Alt+Delete passes even while a Win key is
            // held. Down is not checked, so both the press and the release pass.
            if (k.Vk == VkDelete && k.Ctrl && k.Alt)
                return ScreenKeyVerdict.Pass;     // Ctrl+Alt+Delete は通す。
            if (WinHeld)
                return ScreenKeyVerdict.Block;    // Win を握っている間は全キー遮断。
            // サービス窓の合図：Down で窓を開き、Up は遮る。
            if (IsServiceChord(k))
                return k.Down ? ScreenKeyVerdict.Service : ScreenKeyVerdict.Block;
            // Alt+Tab / Alt+Esc / Alt+Space / Alt+F4 を遮る。
            if (k.Alt && k.Vk is VkTab or VkEscape or VkSpace or VkF4)
                return ScreenKeyVerdict.Block;
            // Only reached without Alt, because Alt+Esc was already blocked above.
            if (k.Ctrl && k.Vk == VkEscape) return ScreenKeyVerdict.Block;                             // Ctrl+Esc= スタート
            if (k.Vk is VkApps or VkSleep || IsLaunchKey(k.Vk)) return ScreenKeyVerdict.Block;        // アプリケーション・スリープ・起動系
            return ScreenKeyVerdict.Pass;
        }

        /// <summary>後始末（窓を畳んだとき）・テスト：Win の押下状態を消す。</summary>
        public void Reset() { _lwin = _rwin = false; }
    }
}

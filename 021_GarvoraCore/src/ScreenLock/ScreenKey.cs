namespace Garvora.Core.ScreenLock
{
    // 画面ロックのキーボードフックが捕まえたキーを、純粋な値として表す（仮想キーコードと修飾の状態）。
    // ここでは「キーが来る」ことも「フックを張る」こともしない（プラットフォームの境界の仕事）。
    public readonly record struct ScreenKey(
        int Vk,
        bool Down,
        bool Alt = false,
        bool Ctrl = false,
        bool Shift = false);
}

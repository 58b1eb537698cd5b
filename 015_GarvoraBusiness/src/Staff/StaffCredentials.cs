using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Garvora.Business.Staff;

/// <summary>
/// Пароль и почта для создаваемого или сбрасываемого онлайн-входа.
/// </summary>
public static partial class StaffCredentials {
    /// <summary>
    /// Letters and digits that are easily confused are absent from these sets.
    /// </summary>
    private const string Lower = "abcdefghijkmnpqrstuvwxyz";

    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";

    private const string Digits = "23456789";

    private const string Special = "!@#$%*-_+=";

    /// <summary>
    /// The check asks only for one @ and a dot after it, with no whitespace.
    /// </summary>
    [GeneratedRegex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$")]
    private static partial Regex EmailRe();

    /// <summary>Критерий сложности пароля: 8+ символов, строчная и заглавная буква, цифра и символ другого рода.</summary>
    public static bool ValidPassword(string password) =>
        password.Length >= 8 && password.Any(c => c is >= 'a' and <= 'z') &&
        password.Any(c => c is >= 'A' and <= 'Z') && password.Any(c => c is >= '0' and <= '9') &&
        password.Any(c => !char.IsLetterOrDigit(c) || c > '\u007f');

    /// <summary>Простая почта без совершенной проверки RFC.</summary>
    public static bool ValidEmail(string email) => EmailRe().IsMatch(email.Trim());

    /// <summary>12 символов через стойкий генератор; минимум по символу каждого рода; без двусмысленных символов.</summary>
    public static string GeneratePassword(Func<int, int>? next = null) {
        // next(n) must return a value in [0, n); the default is a cryptographic generator.
        next ??= RandomNumberGenerator.GetInt32;
        // One character from each class is placed first, so every generated password passes
        // ValidPassword.
        List<char> chars = [Lower[next(Lower.Length)], Upper[next(Upper.Length)],
            Digits[next(Digits.Length)], Special[next(Special.Length)]];
        while (chars.Count < 12) {
            // The remaining eight characters come from the combined pool of all four classes.
            chars.Add((Lower + Upper + Digits + Special)[next((Lower + Upper + Digits + Special).Length)]);
        }
        // перемешивание Фишера–Йетса
        for (int i = chars.Count - 1; i > 0; i--) {
            // j ranges over 0..i inclusive, as the shuffle requires, so the first four guaranteed
            // characters do not stay at the front.
            int j = next(i + 1);
            (chars[i], chars[j]) = (chars[j], chars[i]);
        }
        return new string([.. chars]);
    }
}

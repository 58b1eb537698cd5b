namespace Garvora.Orders.KitchenPaper;

/// <summary>Общая арифметика и форматирование для печатных документов.</summary>
public static class KitchenJs
{
    /// <summary>Число как JS <c>String(x)</c>: целые — без дробной части,
    /// экспонента до 1e21 → обычная запись (<c>String(1e20)</c> = <c>"100000000000000000000"</c>).</summary>
    public static string Num(double x)
    {
        if (double.IsNaN(x)) return "NaN";
        if (double.IsInfinity(x)) return x > 0 ? "Infinity" : "-Infinity";
        // Both 0 and -0 print as "0", as in JS.
        if (x == 0) return "0";
        // Integers below 9e15 convert to long exactly. F0 covers the rest up to 1e21, where JS
        // switches to exponent form.
        if (x % 1 == 0 && Math.Abs(x) < 9e15)
            return ((long)x).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (x % 1 == 0 && Math.Abs(x) < 1e21)
            return x.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
        return x.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary><c>round3(x)</c>: <c>Math.floor(x * 1000 + .5) / 1000</c> — кол-во в подтотале.</summary>
    public static double Round3(double x) => Math.Floor(x * 1000 + 0.5) / 1000;

    /// <summary>Целый «индексный» ключ JS-объекта: канон без лидирующих нулей, &lt; 2^32−1
    /// (<c>"007"</c> и <c>"4294967295"</c> — обычные ключи по порядку вставки).</summary>
    public static bool IsArrayIndex(string k)
    {
        // More than ten digits always exceeds 2^32.
        if (k.Length == 0 || k.Length > 10) return false;
        if (k.Length > 1 && k[0] == '0') return false;
        foreach (var c in k) if (c is < '0' or > '9') return false;
        // Strict comparison, so 4294967295 itself is not an index.
        return ulong.Parse(k, System.Globalization.CultureInfo.InvariantCulture) < uint.MaxValue;
    }
}

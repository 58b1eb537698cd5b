using System.Linq;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Lookup;

/// <summary>Наполнение новой карточки. Имя и цена обязательны; остальное можно дослать позже.</summary>
public sealed class CreateProductForm
{
    private LookupEnv env;

    /// <summary>Обрезает текст до лимита поля.</summary>
    private static string Take(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Единицы измерения товара на выбор.</summary>
    public static readonly IReadOnlyList<string> Units = ["pcs", "kg", "g", "l", "ml"];

    /// <summary>Код, под который заводится карточка.</summary>
    public string? Code { get; }

    /// <summary>The scanned code prefills the barcode; a public classifier card, if found, the name, unit and category.</summary>
    public CreateProductForm(LookupEnv env, string code, GlobalHint? hint)
    {
        this.env = env;
        Code = code;
        Name = hint?.Title ?? "";
        Unit = hint?.Unit is { } unit && Units.Contains(unit) ? unit : Units[0];
        Price = "";
        Category = hint?.Category ?? "";
        Barcode = code;
    }

    /// <summary>Обрезается до 200 символов.</summary>
    public string? Name
    {
        get => _name;
        set => _name = Take(value!, 200);
    }
    private string? _name;
    public string? Unit { get; set; }
    /// <summary>Только цифры, запятая и точка, не длиннее 12 символов.</summary>
    public string? Price
    {
        get => _price;
        // Every character except ASCII digits, comma and dot is stripped before the 12-character
        // cut. For example "1 234,50 ₽" becomes "1234,50".
        set => _price = Take(new string(value!.Where(c => char.IsAsciiDigit(c) || c is ',' or '.').ToArray()), 12);
    }
    private string? _price;
    /// <summary>Обрезается до 100 символов.</summary>
    public string? Category
    {
        get => _category;
        set => _category = Take(value!, 100);
    }
    private string? _category;
    /// <summary>Без пробелов по краям, не длиннее 64 символов.</summary>
    public string? Barcode
    {
        get => _barcode;
        // The value is trimmed before it is cut to length, so leading spaces don't use up the
        // 64-character limit.
        set => _barcode = Take(value!.Trim(), 64);
    }
    private string? _barcode;
    /// <summary>JPEG фото товара; <c>null</c> — без фото.</summary>
    public byte[]? Photo { get; set; }
    public bool Tried { get; private set; }
    public bool Saving { get; private set; }
    /// <summary>Исход последнего сохранения: <see cref="CatalogError.Of"/> для отказа, а при успехе —
    /// <see cref="CatalogErrorKind.PhotoFailed"/>, если фото не дошло; иначе <c>null</c>.</summary>
    public CatalogError? Error { get; private set; }

    /// <summary>Цена числом; <c>null</c>, если не разобралась, отрицательна или не конечна.</summary>
    public double? PriceValue =>
        double.TryParse(Price!.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var p) && p >= 0 && double.IsFinite(p) ? p : null;

    /// <summary>Только после <see cref="Tried"/> — до первой попытки пустое поле не ругается.</summary>
    public bool NameMissing => Tried && string.IsNullOrWhiteSpace(Name);
    /// <inheritdoc cref="NameMissing"/>
    public bool PriceMissing => Tried && PriceValue is null;

    /// <summary>Сохраняет; не прошла валидация, уже идёт сохранение или сервер отказал — <c>null</c>.</summary>
    public async Task<CatalogOutcome.Done?> SaveAsync()
    {
        Tried = true;
        // Tried is set first so that a blocked save still turns on the missing-field hints. The
        // Saving check stops a double tap from starting a second create.
        if (string.IsNullOrWhiteSpace(Name) || PriceValue is not { } price || Saving) return null;
        Saving = true;
        // The previous error is cleared so that a photo warning from an earlier save doesn't
        // survive into this result.
        Error = null;
        try
        {
            // The name and category are trimmed here, and blank barcode or category becomes null.
            // The stored field values are left as typed.
            var draft = new NewProductDraft(Name.Trim(), Unit, price,
                string.IsNullOrWhiteSpace(Barcode) ? null : Barcode,
                string.IsNullOrWhiteSpace(Category) ? null : Category.Trim());
            var r = await env.Flow.CreateAsync(draft, Photo);
            if (r.Outcome is CatalogOutcome.Done d)
            {
                env.Feedback(TsdScanEventClass.Ok);
                // Success can still carry an error: the product exists but its photo was not
                // attached.
                if (r.PhotoError is { } pe) Error = new CatalogError(CatalogErrorKind.PhotoFailed, pe);
                return d;
            }
            // Only Taken and Denied give the blocked signal. Offline and Failed just set the
            // error, with no sound.
            if (r.Outcome is CatalogOutcome.Taken or CatalogOutcome.Denied)
                env.Feedback(TsdScanEventClass.Blocked);
            Error = CatalogError.Of(r.Outcome);
            return null;
        }
        finally { Saving = false; }
    }
}

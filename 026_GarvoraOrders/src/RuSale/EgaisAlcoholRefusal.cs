namespace Garvora.Orders.RuSale;

/// <summary>Причина отказа в алкоголе по ЕГАИС.</summary>
public enum EgaisRefusalKind
{
    /// <summary>Нет кода маркировки.</summary>
    MarkMissing,

    /// <summary>Нет EAN-штрихкода.</summary>
    EanMissing,

    /// <summary>Портионная продажа.</summary>
    Portion,

    /// <summary>Таровый алкоголь.</summary>
    Tare,

    /// <summary>Нет кода вида алкоголя.</summary>
    AlcCodeMissing,

    /// <summary>Лицензия просрочена.</summary>
    LicenseExpired,

    /// <summary>Постановление о запрете.</summary>
    SaleBanned,

    /// <summary>Не подтверждён возраст.</summary>
    AgeNotConfirmed,

    /// <summary>ЕГАИС недоступен.</summary>
    Offline,

    /// <summary>Ниже минимальной цены.</summary>
    BelowMrc,
}

/// <summary>Формат кода маркировки ФСМ.</summary>
public enum FsmMarkFormat
{
    /// <summary>150 символов.</summary>
    Fsm150,

    /// <summary>68 символов.</summary>
    Fsm68,

    /// <summary>40 цифр.</summary>
    Digits40,
}

/// <summary>Вид сканированного алкоголя.</summary>
public enum RuAlcoholScanKind
{
    /// <summary>ФСМ.</summary>
    Fsm,

    /// <summary>Честный знак.</summary>
    Cz,

    /// <summary>Штрих-код.</summary>
    Barcode,

    /// <summary>Не определён.</summary>
    Unknown,
}

namespace Garvora.Business.Devices;

/// <summary>Доступ к кодам входа.</summary>
public enum LoginCodesAccess
{
    /// <summary>Доступ разрешён.</summary>
    Allowed,
    /// <summary>Только владельцу.</summary>
    OwnerOnly,
    /// <summary>Сессия по коду.</summary>
    CodeSession,
}

/// <summary>Вид кода входа.</summary>
public enum LoginCodeKind
{
    /// <summary>Код устройства.</summary>
    Device,
    /// <summary>Код администратора.</summary>
    Admin,
}

namespace Garvora.UiPersonalization;

/// <summary>Render-ready form field.</summary>
/// <param name="Name">Payload value key.</param>
/// <param name="LabelRef">Label key.</param>
/// <param name="Control">UI control.</param>
/// <param name="Required">Required flag.</param>
/// <param name="Readonly">Readonly flag.</param>
/// <param name="Sensitive">Secret flag.</param>
/// <param name="EnumValues">Options.</param>
/// <param name="Currency">ISO 4217.</param>
/// <param name="Scale">Decimal scale.</param>
/// <param name="Value">Current preset value.</param>
public sealed record InputField(string Name, string LabelRef, InputControl Control, bool Required, bool Readonly,
    bool Sensitive, IReadOnlyList<string> EnumValues, string? Currency, int? Scale, string? Value)
{
    /// <summary>True for controls not in the basic set.</summary>
    public bool Complex => Control is not (InputControl.Text or InputControl.Number or InputControl.Enum);
}

using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Garvora.UI.Markup;

/// <summary>
/// <c>{l:Loc Key}</c> — binds to the string table that resolves the key,
/// falling back to the literal reference itself: a missing key shows as text
/// rather than nothing, so a missing entry fails visibly instead of blanking
/// the UI.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension(string reference) : MarkupExtension
{
    public string Reference { get; set; } = reference;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var resolved = Localization.GarvoraStrings.Resolve(Reference);
        // Unresolved references come back as plain text, not a binding, so they will not update if
        // a table is registered later.
        if (resolved is not var (table, key))
            return Reference;

        // Indexer binding on the resolving table, one way.
        return new Binding("[" + key + "]")
        {
            Source = table,
            Mode = System.Windows.Data.BindingMode.OneWay,
        }.ProvideValue(serviceProvider);
    }
}

/*
 * Fields turns a mutation receipt into a set of field names, and Dish and Location use that set to
 * merge a freshly loaded record into the one being edited. Each listed property is taken from
 * fresh, and every other property keeps its current value. When the receipt is null, names another
 * entity, or fails AdminVoiceResult.ShouldRefresh, the set is empty, so both merges return a plain
 * copy of current. Callers compute the set once and pass it to the merge for that entity.
 */
using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Voice;

namespace Garvora.Business.Voice;

/// <summary>Конкурентная свежесть: между preview и exact confirm проверяются только
/// field/entity/id из исходного receipt; чужие поля остаются, локальные edits не затираются.</summary>
public static class AdminVoiceRefresh
{
    /// <summary>
    /// A change without its own TargetId falls back to the receipt's TargetId. For example, with
    /// receipt TargetId "d1" and changes {price, no id} and {name, id "d2"}, asking for "d1" yields
    /// {"price"}.
    /// </summary>
    public static IReadOnlySet<string> Fields(VoiceMutationReceipt receipt, string entity, string id)
    {
        // The null test must come first because ShouldRefresh reads receipt.State.
        if (receipt == null || receipt.Entity != entity || !AdminVoiceResult.ShouldRefresh(receipt))
            return new HashSet<string>();
        // Field names are compared ordinally, so "Price" would not match the "price" key used by
        // Dish.
        return receipt.Changes.Where(c => (c.TargetId ?? receipt.TargetId) == id)
            .Select(c => c.Field).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Only these nine receipt keys are recognised for a dish; any other changed field is ignored
    /// and stays as currently edited.
    /// </summary>
    public static EditableDish Dish(EditableDish current, EditableDish fresh, IReadOnlySet<string> fields) =>
        current with
        {
            Name = fields.Contains("name") ? fresh.Name : current.Name,
            Description = fields.Contains("description") ? fresh.Description : current.Description,
            Price = fields.Contains("price") ? fresh.Price : current.Price,
            Status = fields.Contains("status") ? fresh.Status : current.Status,
            CookingTime = fields.Contains("cookingTime") ? fresh.CookingTime : current.CookingTime,
            Calories = fields.Contains("calories") ? fresh.Calories : current.Calories,
            Proteins = fields.Contains("proteins") ? fresh.Proteins : current.Proteins,
            Fats = fields.Contains("fats") ? fresh.Fats : current.Fats,
            Carbs = fields.Contains("carbs") ? fresh.Carbs : current.Carbs
        };

    /// <summary>
    /// Location keys carry the "settings." prefix, and "settings.callWaiterEnabled" maps to the
    /// CallWaiter property.
    /// </summary>
    public static LocationDraft Location(LocationDraft current, LocationDraft fresh, IReadOnlySet<string> fields) =>
        current with
        {
            Timezone = fields.Contains("settings.timezone") ? fresh.Timezone : current.Timezone,
            ServiceCharge = fields.Contains("settings.serviceCharge") ? fresh.ServiceCharge : current.ServiceCharge,
            ServiceChargeType = fields.Contains("settings.serviceChargeType")
                ? fresh.ServiceChargeType : current.ServiceChargeType,
            TipsEnabled = fields.Contains("settings.tipsEnabled") ? fresh.TipsEnabled : current.TipsEnabled,
            CallWaiter = fields.Contains("settings.callWaiterEnabled") ? fresh.CallWaiter : current.CallWaiter,
            ShowPausedItems = fields.Contains("settings.showPausedItems")
                ? fresh.ShowPausedItems : current.ShowPausedItems
        };
}

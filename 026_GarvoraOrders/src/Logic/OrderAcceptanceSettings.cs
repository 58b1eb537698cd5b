using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Orders.Logic;

/// <summary>A location's acceptance settings: the placed-before-accept toggle and the waiter-app settings.</summary>
public sealed record OrderAcceptanceSettings(bool BeforeAcceptance, AcceptanceWaiterApp WaiterApp)
{
    /// <summary>Absent opinion: no placed-before-accept, and the default waiter-app settings.</summary>
    public static OrderAcceptanceSettings None { get; } = new(false, OrderAcceptanceRule.DefaultWaiterApp());
}

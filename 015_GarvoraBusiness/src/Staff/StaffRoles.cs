/*
 * Defines the five staff role codes as lowercase string constants.
 */
namespace Garvora.Business.Staff;

public static class StaffRoles
{
    public const string Manager = "manager";
    public const string Waiter = "waiter";
    public const string Cook = "cook";
    public const string Courier = "courier";
    public const string Master = "master";

    /// <summary>
    /// Lists every role in declaration order, manager first.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Manager, Waiter, Cook, Courier, Master];
}

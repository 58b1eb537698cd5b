/*
 * Wraps a list of employee entries as a WireModel record, with a ToString that prints the record
 * name, any base members, then the list.
 */
using System.Collections.Generic;
using System.Text;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>Response envelope listing employees.</summary>
public sealed record EmployeesIndex : WireModel
{
    public List<EmployeeEntry> Employees { get; set; } = new List<EmployeeEntry>();

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("EmployeesIndex");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Employees = ");
        // List's own ToString yields its type name, not its entries, so the employees themselves
        // never appear in this text.
        builder.Append((object?)Employees);
        return true;
    }
}

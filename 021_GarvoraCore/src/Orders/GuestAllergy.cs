using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Core.Orders;

/// <summary>
/// Guest allergy annotation on an order: recognised stable <see cref="Codes"/> plus an
/// optional <see cref="Note"/>. Equality compares the codes by sequence; <see cref="ToString"/>
/// never renders the health data.
/// </summary>
public sealed record GuestAllergy(IReadOnlyList<string> Codes, string Note = null)
{
    /// <summary>
    /// This gives empty codes and a null note, so Present is false.
    /// </summary>
    public GuestAllergy() : this(Array.Empty<string>())
    {
    }

    /// <summary>True when there is any allergy annotation to carry.</summary>
    public bool Present => Codes.Count > 0 || !string.IsNullOrEmpty(Note);

    /// <summary>
    /// The list is compared by content and order rather than by reference. Note uses ordinal string
    /// equality.
    /// </summary>
    public bool Equals(GuestAllergy other)
    {
        if (other is null) return false;
        if (Note != other.Note) return false;
        return Codes.SequenceEqual(other.Codes);
    }

    public override int GetHashCode()
    {
        // The hash joins codes in order, so sequence-equal instances hash alike.
        return HashCode.Combine(Note, Codes.Count > 0 ? string.Join(',', Codes) : "");
    }

    /// <summary>
    /// This replaces the generated record printout so the codes and note never reach logs.
    /// </summary>
    public override string ToString() => "GuestAllergy([health])";
}

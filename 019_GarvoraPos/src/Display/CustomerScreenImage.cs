using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>Eine Abbildung im Ruhe-Diashow. Woher sie stammt, sagt <see cref="Source"/>.</summary>
public sealed record CustomerScreenImage(string Url, string Source = null);

/// <summary>Ein Video im Ruhebild. <paramref name="Url"/> ist die fertige, signierte
/// Abspiel-Adresse der Anzeige. Woher das Video stammt, sagt das <paramref name="Source"/>.</summary>
public sealed record CustomerScreenVideo(string Url, string PosterUrl = null, string Source = null)
{
    /// <summary>Als belegtes JSON-Objekt für <c>ui.screen</c>.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["url"] = Url };
        // A null optional field is left out of the object, not written as JSON null.
        if (PosterUrl != null) o["posterUrl"] = PosterUrl;
        if (Source != null) o["source"] = Source;
        return o;
    }
}

/// <summary>Ruhebild: was angezeigt wird, solange nichts verkauft wird.</summary>
public sealed record CustomerScreenIdle(string Mode, string Text, IReadOnlyList<CustomerScreenImage> Images, int IntervalSec, CustomerScreenVideo Video = null)
{
    /// <summary>
    /// The record's default equality would compare Images by reference. This compares the images
    /// element by element and in order, using record equality.
    /// </summary>
    public bool Equals(CustomerScreenIdle o) => o != null
        && Mode == o.Mode && Text == o.Text && IntervalSec == o.IntervalSec
        && Images.SequenceEqual(o.Images) && Equals(Video, o.Video);

    /// <summary>
    /// Hashes only the image count, not the images. Two idles that are equal have equal counts, so
    /// the hash still agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Mode, Text, IntervalSec, Images.Count);
}

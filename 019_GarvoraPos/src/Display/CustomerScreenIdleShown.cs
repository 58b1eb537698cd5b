namespace Garvora.Pos.Display;

/// <summary>
/// Опубликованная заставка экрана покупателя локальными путями. Экземпляр неизменяем, смена — заменой
/// ссылки. HasFiles — есть ли у заставки файлы. HeldMode — режим прежней заставки, пока новая качается.
/// </summary>
public sealed record CustomerScreenIdleShown(
    IReadOnlyList<string> Slides, int IntervalSec, string? Video, string? Poster, string? HeldMode = null,
    string? Logo = null)
{
    /// <summary>
    /// Interval 8 matches the default that Update uses when the idle snapshot has none.
    /// </summary>
    public static readonly CustomerScreenIdleShown None = new([], 8, null, null);

    public bool HasFiles => Slides.Count > 0 || Video != null || Poster != null || Logo != null;

    /// <summary>
    /// Slides are compared element by element. Record equality would compare the list references,
    /// and Set would then republish an unchanged snapshot.
    /// </summary>
    public bool Equals(CustomerScreenIdleShown? o) =>
        o is not null && Slides.SequenceEqual(o.Slides) && IntervalSec == o.IntervalSec && Video == o.Video
        && Poster == o.Poster && HeldMode == o.HeldMode && Logo == o.Logo;

    /// <summary>
    /// Hashing only the slide count keeps equal records on equal hashes under the sequence
    /// comparison.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Slides.Count, IntervalSec, Video, Poster, HeldMode, Logo);
}

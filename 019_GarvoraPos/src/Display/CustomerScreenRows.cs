namespace Garvora.Pos.Display;

/// <summary>
/// One line of the bill: quantity, what it is, and the figure, with an optional image.
///
/// The three parts are separate named fields, so a line never has to be split apart on a space.
/// </summary>
public sealed record CustomerScreenRow(string Qty, string Name, string Amount, string ImageUrl = null);

/// <summary>
/// A labelled money figure, such as a saving, fee, tip or total.
/// </summary>
public sealed record CustomerScreenAmount(string Label, string Amount);

/// <summary>
/// A payment QR the screen shows: the link it encodes and a caption to go with it.
/// </summary>
public sealed record CustomerScreenPayQr(string Url, string Hint);

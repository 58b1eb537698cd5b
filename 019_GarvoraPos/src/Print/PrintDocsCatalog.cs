/*
 * Two immutable records describe a print-docs payload: the first holds numeric caps and min/max
 * pairs, with defaults only for the bottom-feed range (0 to 12), and the second holds the allowed
 * values for each enumerated field.
 */
namespace Garvora.Pos.Print;

using System.Collections.Generic;

/// <summary>
/// Wire-format constants for the structured print-docs payload.
/// </summary>
public sealed record PrintDocsLimits(
    int Docs,
    int Images,
    int ImageW,
    int ImageH,
    int ImageB64,
    int TextChars,
    int TextLines,
    int CopiesMin,
    int CopiesMax,
    int Workspaces,
    int Devices,
    IReadOnlyList<int> PaperWidths,
    int PaperCharsMin,
    int PaperCharsMax,
    int FeedBottomMin = 0,
    int FeedBottomMax = 12);

/// <summary>
/// Each list holds the accepted values for one field, with rotation as integers and the rest as
/// strings; record equality compares these lists by reference, not by contents.
/// </summary>
public sealed record PrintDocsEnums(
    IReadOnlyList<string> PrinterMode,
    IReadOnlyList<string> FontSize,
    IReadOnlyList<string> ItemsSize,
    IReadOnlyList<string> FontFace,
    IReadOnlyList<int> Rotate,
    IReadOnlyList<string> Channels,
    IReadOnlyList<string> LangPrimary,
    IReadOnlyList<string> LangSecond,
    IReadOnlyList<string> ImageRef);

/*
 * Regex patterns for checking argument values, held either as constant pattern strings or as
 * source-generated Regex instances. The constants have no end anchor, so they can match inside
 * longer text. The generated regexes use ^ and \z, so the whole value must match.
 */
using System.Text.RegularExpressions;

namespace Garvora.Pos;

public static partial class ArgumentRegex
{
    // STRING ARGUMENTS

    public const string Email = @"[^\s@{}/]+@[^\s@{}/]+\.[A-Za-z]{2,}";

    /// <summary>
    /// Words joined by single spaces; a double space ends the match.
    /// </summary>
    public const string Search = @"\w+( \w+)*";

    /// <summary>
    /// URI schemes
    /// </summary>
    public const string Uri = @"\b(mailto|tel|sms):";


    // RANGE ARGUMENTS

    public const string PhoneNumber = @"\+[0-9][0-9\s\-().]{8,}[0-9]";

    /// <summary>
    /// Checks only the digit layout, so 2024-13-99 matches, and trailing text is allowed.
    /// </summary>
    public const string Date = @"^\d{4}-\d{2}-\d{2}";


    // SINGLE CHARACTER ARGUMENTS

    public const string Alignment = @"^\[(l|c|r|b|2)\]";

    /// <summary>
    /// A run of mixed CR, LF and tab characters matches as one.
    /// </summary>
    public const string Newline = @"[\r\n\t]+";


    // SLUG ARGUMENTS

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.:-]{0,63}\z", RegexOptions.CultureInvariant)]
    public static partial Regex Slug();

    /// <summary>
    /// A leading alphanumeric plus up to 31 more characters gives 1 to 32 in total.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,31}\z", RegexOptions.CultureInvariant)]
    public static partial Regex Version();

    [GeneratedRegex(@"^[A-Za-z0-9._:@-]{1,128}\z", RegexOptions.CultureInvariant)]
    public static partial Regex ClientTransactionId();

    /// <summary>
    /// The prefix plus 6 to 24 lowercase characters gives 10 to 28 in total.
    /// </summary>
    [GeneratedRegex(@"^idf_[a-z0-9]{6,24}\z", RegexOptions.CultureInvariant)]
    public static partial Regex Identifier();

    /// <summary>
    /// A leading ] or ) followed by 1 to 4 alphanumerics.
    /// </summary>
    [GeneratedRegex(@"^[\])][A-Za-z0-9]{1,4}\z")]
    public static partial Regex BarcodeSymbolID();

}

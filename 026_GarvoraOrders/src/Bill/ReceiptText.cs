using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill
{
    /// <summary>
    /// A receipt's custom header and footer text.
    /// </summary>
    public sealed record ReceiptTextBlock(string Header = null, string Footer = null);

    /// <summary>
    /// Customer receipt branding: an optional logo plus the header and footer lines.
    /// </summary>
    public sealed record ReceiptBrandingLines(
        string Logo,
        IReadOnlyList<string> Header,
        IReadOnlyList<string> Footer)
    {
        /// <summary>
        /// Means no branding: empty header and footer lists, never null lists, so callers can
        /// enumerate without checks.
        /// </summary>
        public static readonly ReceiptBrandingLines None = new(null, Array.Empty<string>(), Array.Empty<string>());
    }
}

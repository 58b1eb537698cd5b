/*
 * A reprint outcome, either a permitted print job or a refusal result.
 */
using Garvora.Orders.Kiosk;
namespace Garvora.Pos.Kiosk
{
    public abstract record KioskReprint
    {
        /// <summary>
        /// The private constructor limits subtypes to the two nested records.
        /// </summary>
        private KioskReprint() { }

        public sealed record Allowed(KioskPrintJob Job) : KioskReprint;
        public sealed record Forbidden(KioskPrintResult Result) : KioskReprint;
    }
}

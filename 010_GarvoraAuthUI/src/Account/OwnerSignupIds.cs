/*
 * Fixed AutomationId strings for the owner signup wizard's screen, buttons, fields and status
 * areas, plus builders for per-item ids in the country list, business-type picker and free-plan
 * limits. Tests find controls by these strings, so changing one breaks any lookup that uses it.
 * CreateAccount carries a sign-in prefix rather than the owner-signup one.
 */
namespace Garvora.Auth.UI.Account
{
    /// Stable UI Automation ids for the owner signup wizard.
    public static class OwnerSignupIds
    {
        public const string Screen = "owner-signup-screen";
        public const string Back = "owner-signup-back";
        public const string Step = "owner-signup-step";
        public const string Problem = "owner-signup-problem";
        public const string Country = "owner-signup-country";
        public const string CountryQuery = "owner-signup-country-query";
        public const string SwitchCloud = "owner-signup-switch-cloud";
        public const string CompanyName = "owner-signup-company-name";
        public const string CompanyNext = "owner-signup-company-next";
        public const string Creating = "owner-signup-creating";
        public const string CreatingRetry = "owner-signup-creating-retry";
        public const string Existing = "owner-signup-existing";
        public const string Done = "owner-signup-done";
        public const string FreePlan = "owner-signup-free-plan";
        public const string Start = "owner-signup-start";
        public const string Continue = "owner-signup-continue";
        public const string CreateAccount = "sign-in-create-account";

        /// <summary>
        /// Upper-cases the code, so "de" and "DE" map to the same id.
        /// </summary>
        public static string CountryOption(string iso) => $"owner-signup-country-{iso.ToUpperInvariant()}";
        /// <summary>
        /// Uses the type id as given, without changing its case.
        /// </summary>
        public static string TypeOption(string id) => $"owner-signup-type-{id}";
        public static string FreePlanLimit(string key) => $"owner-signup-free-plan-{key}";
    }
}

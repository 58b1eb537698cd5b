using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Auth.Account;

/// <summary>
/// Everything the signup page needs in one record. Values the server sends are kept as
/// strings rather than enums.
/// </summary>
public sealed record BootstrapOptions(
    string App,
    string Cloud,
    /// <summary>
    /// The build identifier this server answered to.
    /// </summary>
    string Brand,
    bool RegistrationOpen,
    /// <summary>Methods the server will accept today, e.g. <c>identifierPassword</c>.</summary>
    IReadOnlyList<string> AuthMethods,
    /// <summary>
    /// What a new workspace may be created through, e.g. <c>emailOtp</c> or <c>phone</c>.
    /// </summary>
    IReadOnlyList<string> SignupMethods,
    IReadOnlyList<SignupCountry> Countries,
    /// <summary>Code of the best guess, or <c>null</c> when the server did not suggest one.</summary>
    string? SuggestedCountry,
    IReadOnlyList<BusinessTypeChoice> BusinessTypes,
    FreePlanInfo FreePlan,
    TestSignupInfo TestSignup,
    /// <summary>
    /// The legal links published for this client, if any.
    /// </summary>
    LegalLinks? Legal)
{
    /// <summary>
    /// The one question the shell asks before offering self-signup. <paramref name="internalBuild"/>
    /// is the caller's word that this build is one this server would authorize test signups for.
    /// </summary>
    public bool SignupVisible(bool internalBuild)
        => RegistrationOpen || ( internalBuild && TestSignup?.Allowed == true );

    /// <summary>
    /// Unlike the country lookup, this match is ordinal and case-sensitive, so "EmailOtp" does not
    /// match "emailOtp". Pass the method exactly as the server spells it.
    /// </summary>
    public bool CanSignUpWith(string method)
        => SignupMethods.Contains(method, StringComparer.Ordinal);

    /// <summary>
    /// Country codes match ignoring case, so "de" finds an entry coded "DE". A null code returns
    /// null without searching, an unknown code also gives null, and the first of any duplicate
    /// codes wins.
    /// </summary>
    public SignupCountry? Country(string? code)
        => code is null ? null : Countries.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The id is compared with string equality, which is exact and case-sensitive. A null or
    /// unknown id gives null, and the first of any duplicate ids wins.
    /// </summary>
    public BusinessTypeChoice? BusinessType(string? id)
        => id is null ? null : BusinessTypes.FirstOrDefault(t => t.Id == id);
}

/// <summary>
/// What the page asks the backend about itself. <c>Country</c>, <c>Locale</c> and
/// <c>AppVersion</c> are optional.
/// </summary>
public sealed record BootstrapOptionsQuery(
    /// <summary>Accepted API value, e.g. <c>backend-panel</c>.</summary>
    string App,
    /// <summary>Accepted API value, e.g. <c>desktop</c>.</summary>
    string Channel,
    string? Country = null,
    string? Locale = null,
    string? AppVersion = null);

/// <summary>
/// Everything the signup page tells the signup service about the new workspace.
/// </summary>
public sealed record BootstrapInput(
    string CompanyName,
    string Country,
    string BusinessType,
    string Locale,
    string? Timezone,
    string Product)
{
    /// <remarks>
    /// The product id is sent verbatim.
    /// </remarks>
    public JsonObject ToJson() => new()
    {
        ["companyName"] = CompanyName,
        ["country"] = Country,
        ["businessType"] = BusinessType,
        ["locale"] = Locale,
        ["timezone"] = Timezone,
        ["product"] = Product,
    };
}

/// <summary>
/// A product's metered allowance as the account service publishes it.
/// </summary>
public sealed record PlanInfo(string Id, bool Paid, IReadOnlyDictionary<string, long> Limits);

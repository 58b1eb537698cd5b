/*
 * Maps the owner-signup string keys to text with the same layout as the account-deletion table.
 * AllKeys lists the key literals, Keys holds one constant per key whose value equals its name, and
 * a static member per key reads it through Table. Plain members call Table.Get on each read, while
 * members that take arguments, such as StepOf or the brand-based cloud texts, hand named pairs to
 * Table.Format. Several key names, including Title, Password, Retry, ErrRateLimited,
 * ErrServiceUnavailable and ErrUnknown, also occur in the account-deletion table; each is resolved
 * through its own Table.
 */
namespace Garvora.Auth.UI.Strings;

using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

/// <summary>Owner signup flow (<see cref="Signup.OwnerSignupFlow"/>).</summary>
public static class OwnerSignupStrings
{
    /// <summary>String table <c>owner-signup</c>.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(OwnerSignupStrings).Assembly,
        "Garvora.Auth.UI.Strings.OwnerSignupStrings", "owner-signup");

    /// <summary>Keys in table order (bundle coverage, discovery).</summary>
    public static readonly string[] AllKeys = new[]
    {
        "Title", "ContinueSetup", "StepOf", "Next", "Back", "Offline",
        "CompanyTitle", "Country", "CountryHint", "CountrySearch", "CompanyName", "CompanyNameRequired", "CompanyNameTooLong",
        "BusinessType", "BusinessTypeHint", "GroupFood", "GroupTrade", "GroupServices",
        "TypeRestaurant", "TypeCafe", "TypeBar", "TypeFastfood", "TypeCanteen", "TypeBakery",
        "TypeRetail", "TypeEcommerce", "TypePickupPoint",
        "TypeHotel", "TypeBeauty", "TypeBookingServices", "TypeClinic", "TypeAutoService",
        "TypeProfessionalServices", "TypeEducation",
        "CloudNotice", "CloudSeparate", "SwitchCloud",
        "AccountTitle", "Email", "Password", "PasswordAgain", "PasswordRule", "PasswordMismatch", "EmailInvalid",
        "AuthGoogle", "AuthApple", "OrDivider", "Terms", "Privacy", "Agree", "EmailTaken", "SignIn", "ResetPassword",
        "ConfirmTitle", "ConfirmBody", "ConfirmCode", "ConfirmResend", "ConfirmResendIn", "ConfirmWrong",
        "ConfirmLater", "ConfirmEmailHint",
        "CreatingTitle", "CreatingStage1", "CreatingStage2", "CreatingStage3", "CreatingSlow", "Retry",
        "ExistingTitle", "ExistingHint",
        "DoneTitle", "FreePlanTitle", "FreePlanHint",
        "LimitLocations", "LimitMenuItems", "LimitDevices",
        "Start",
        "ErrRegistrationClosed", "OpenWebsite", "ErrManagedIdentity", "ErrCloudMismatch", "ErrInputConflict",
        "ErrIdempotencyConflict", "ErrBusinessTypeUnknown", "ErrRateLimited", "ErrServiceUnavailable", "ErrUnknown",
    };

    /// <summary>
    /// The module initializer runs when the assembly loads, before any caller can reach a key, so
    /// this table is in GarvoraStrings without an explicit setup call. The account-deletion table
    /// registers the same way from its own initializer in this assembly.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>String keys.</summary>
    public static class Keys
    {
        /// <summary>
        /// The constants mirror AllKeys in value and order. Because AllKeys spells the strings out
        /// as literals, any key change has to be made in AllKeys, here, and in the matching member
        /// below.
        /// </summary>
        public const string Title = "Title";
        public const string ContinueSetup = "ContinueSetup";
        /// <summary>
        /// StepOf is a formatted key with two placeholders, which the key name alone does not show.
        /// </summary>
        public const string StepOf = "StepOf";
        public const string Next = "Next";
        public const string Back = "Back";
        public const string Offline = "Offline";
        public const string CompanyTitle = "CompanyTitle";
        public const string Country = "Country";
        public const string CountryHint = "CountryHint";
        public const string CountrySearch = "CountrySearch";
        public const string CompanyName = "CompanyName";
        /// <summary>
        /// CompanyNameRequired is plain text, while CompanyNameTooLong is formatted with a max
        /// value that the caller supplies.
        /// </summary>
        public const string CompanyNameRequired = "CompanyNameRequired";
        public const string CompanyNameTooLong = "CompanyNameTooLong";
        public const string BusinessType = "BusinessType";
        public const string BusinessTypeHint = "BusinessTypeHint";
        public const string GroupFood = "GroupFood";
        public const string GroupTrade = "GroupTrade";
        public const string GroupServices = "GroupServices";
        /// <summary>
        /// The Type keys follow one another in the same sequence in AllKeys, with the three Group
        /// keys just ahead of them.
        /// </summary>
        public const string TypeRestaurant = "TypeRestaurant";
        public const string TypeCafe = "TypeCafe";
        public const string TypeBar = "TypeBar";
        public const string TypeFastfood = "TypeFastfood";
        public const string TypeCanteen = "TypeCanteen";
        public const string TypeBakery = "TypeBakery";
        public const string TypeRetail = "TypeRetail";
        public const string TypeEcommerce = "TypeEcommerce";
        public const string TypePickupPoint = "TypePickupPoint";
        public const string TypeHotel = "TypeHotel";
        public const string TypeBeauty = "TypeBeauty";
        public const string TypeBookingServices = "TypeBookingServices";
        public const string TypeClinic = "TypeClinic";
        public const string TypeAutoService = "TypeAutoService";
        public const string TypeProfessionalServices = "TypeProfessionalServices";
        public const string TypeEducation = "TypeEducation";
        /// <summary>
        /// All three cloud keys are formatted with a brand value, as is ErrCloudMismatch further
        /// down.
        /// </summary>
        public const string CloudNotice = "CloudNotice";
        public const string CloudSeparate = "CloudSeparate";
        public const string SwitchCloud = "SwitchCloud";
        public const string AccountTitle = "AccountTitle";
        public const string Email = "Email";
        /// <summary>
        /// Password also names a key in the account-deletion table. The constants live in separate
        /// nested Keys classes, so the two do not collide in code.
        /// </summary>
        public const string Password = "Password";
        public const string PasswordAgain = "PasswordAgain";
        public const string PasswordRule = "PasswordRule";
        public const string PasswordMismatch = "PasswordMismatch";
        public const string EmailInvalid = "EmailInvalid";
        public const string AuthGoogle = "AuthGoogle";
        public const string AuthApple = "AuthApple";
        public const string OrDivider = "OrDivider";
        public const string Terms = "Terms";
        public const string Privacy = "Privacy";
        public const string Agree = "Agree";
        public const string EmailTaken = "EmailTaken";
        public const string SignIn = "SignIn";
        public const string ResetPassword = "ResetPassword";
        /// <summary>
        /// ConfirmBody and ConfirmResendIn are the only formatted keys among the Confirm keys.
        /// </summary>
        public const string ConfirmTitle = "ConfirmTitle";
        public const string ConfirmBody = "ConfirmBody";
        public const string ConfirmCode = "ConfirmCode";
        public const string ConfirmResend = "ConfirmResend";
        public const string ConfirmResendIn = "ConfirmResendIn";
        public const string ConfirmWrong = "ConfirmWrong";
        public const string ConfirmLater = "ConfirmLater";
        public const string ConfirmEmailHint = "ConfirmEmailHint";
        /// <summary>
        /// The three numbered Creating keys are separate plain strings, so a fourth would need its
        /// own entry in AllKeys, a constant and a member.
        /// </summary>
        public const string CreatingTitle = "CreatingTitle";
        public const string CreatingStage1 = "CreatingStage1";
        public const string CreatingStage2 = "CreatingStage2";
        public const string CreatingStage3 = "CreatingStage3";
        public const string CreatingSlow = "CreatingSlow";
        public const string Retry = "Retry";
        public const string ExistingTitle = "ExistingTitle";
        public const string ExistingHint = "ExistingHint";
        public const string DoneTitle = "DoneTitle";
        public const string FreePlanTitle = "FreePlanTitle";
        public const string FreePlanHint = "FreePlanHint";
        /// <summary>
        /// The three Limit keys each take a single value under the placeholder name n.
        /// </summary>
        public const string LimitLocations = "LimitLocations";
        public const string LimitMenuItems = "LimitMenuItems";
        public const string LimitDevices = "LimitDevices";
        public const string Start = "Start";
        /// <summary>
        /// Of the keys from here to the end of the list, only OpenWebsite lacks the Err prefix, and
        /// it sits in the same position in AllKeys.
        /// </summary>
        public const string ErrRegistrationClosed = "ErrRegistrationClosed";
        public const string OpenWebsite = "OpenWebsite";
        public const string ErrManagedIdentity = "ErrManagedIdentity";
        public const string ErrCloudMismatch = "ErrCloudMismatch";
        public const string ErrInputConflict = "ErrInputConflict";
        public const string ErrIdempotencyConflict = "ErrIdempotencyConflict";
        public const string ErrBusinessTypeUnknown = "ErrBusinessTypeUnknown";
        public const string ErrRateLimited = "ErrRateLimited";
        public const string ErrServiceUnavailable = "ErrServiceUnavailable";
        /// <summary>
        /// This is the last key in both lists, so the ends of AllKeys and Keys can be compared
        /// directly after an edit.
        /// </summary>
        public const string ErrUnknown = "ErrUnknown";
    }

    /// <summary>
    /// Plain members call Table.Get on every access and cache nothing. Code that reads them again
    /// after a language change gets whatever the table returns at that point.
    /// </summary>
    public static string Title => Table.Get(Keys.Title);
    public static string ContinueSetup => Table.Get(Keys.ContinueSetup);
    /// <summary>
    /// Sends two named pairs to Table.Format: StepOf(2, 4) passes ("n", 2) and ("total", 4). Both
    /// parameters are object, so the caller's values are handed over as they are.
    /// </summary>
    public static string StepOf(object n, object total) => Table.Format(Keys.StepOf, ("n", n), ("total", total));
    public static string Next => Table.Get(Keys.Next);
    public static string Back => Table.Get(Keys.Back);
    public static string Offline => Table.Get(Keys.Offline);
    public static string CompanyTitle => Table.Get(Keys.CompanyTitle);
    public static string Country => Table.Get(Keys.Country);
    public static string CountryHint => Table.Get(Keys.CountryHint);
    public static string CountrySearch => Table.Get(Keys.CountrySearch);
    public static string CompanyName => Table.Get(Keys.CompanyName);
    public static string CompanyNameRequired => Table.Get(Keys.CompanyNameRequired);
    /// <summary>
    /// The limit comes from the caller; this member only forwards it to Table.Format as ("max",
    /// max).
    /// </summary>
    public static string CompanyNameTooLong(object max) => Table.Format(Keys.CompanyNameTooLong, ("max", max));
    public static string BusinessType => Table.Get(Keys.BusinessType);
    public static string BusinessTypeHint => Table.Get(Keys.BusinessTypeHint);
    public static string GroupFood => Table.Get(Keys.GroupFood);
    public static string GroupTrade => Table.Get(Keys.GroupTrade);
    public static string GroupServices => Table.Get(Keys.GroupServices);
    public static string TypeRestaurant => Table.Get(Keys.TypeRestaurant);
    public static string TypeCafe => Table.Get(Keys.TypeCafe);
    public static string TypeBar => Table.Get(Keys.TypeBar);
    public static string TypeFastfood => Table.Get(Keys.TypeFastfood);
    public static string TypeCanteen => Table.Get(Keys.TypeCanteen);
    public static string TypeBakery => Table.Get(Keys.TypeBakery);
    public static string TypeRetail => Table.Get(Keys.TypeRetail);
    public static string TypeEcommerce => Table.Get(Keys.TypeEcommerce);
    public static string TypePickupPoint => Table.Get(Keys.TypePickupPoint);
    public static string TypeHotel => Table.Get(Keys.TypeHotel);
    public static string TypeBeauty => Table.Get(Keys.TypeBeauty);
    public static string TypeBookingServices => Table.Get(Keys.TypeBookingServices);
    public static string TypeClinic => Table.Get(Keys.TypeClinic);
    public static string TypeAutoService => Table.Get(Keys.TypeAutoService);
    public static string TypeProfessionalServices => Table.Get(Keys.TypeProfessionalServices);
    public static string TypeEducation => Table.Get(Keys.TypeEducation);
    /// <summary>
    /// CloudNotice, CloudSeparate and SwitchCloud each forward their brand value under the
    /// placeholder name brand, so CloudNotice(b) passes ("brand", b).
    /// </summary>
    public static string CloudNotice(object brand) => Table.Format(Keys.CloudNotice, ("brand", brand));
    public static string CloudSeparate(object brand) => Table.Format(Keys.CloudSeparate, ("brand", brand));
    public static string SwitchCloud(object brand) => Table.Format(Keys.SwitchCloud, ("brand", brand));
    public static string AccountTitle => Table.Get(Keys.AccountTitle);
    public static string Email => Table.Get(Keys.Email);
    public static string Password => Table.Get(Keys.Password);
    public static string PasswordAgain => Table.Get(Keys.PasswordAgain);
    public static string PasswordRule => Table.Get(Keys.PasswordRule);
    public static string PasswordMismatch => Table.Get(Keys.PasswordMismatch);
    public static string EmailInvalid => Table.Get(Keys.EmailInvalid);
    public static string AuthGoogle => Table.Get(Keys.AuthGoogle);
    public static string AuthApple => Table.Get(Keys.AuthApple);
    public static string OrDivider => Table.Get(Keys.OrDivider);
    public static string Terms => Table.Get(Keys.Terms);
    public static string Privacy => Table.Get(Keys.Privacy);
    public static string Agree => Table.Get(Keys.Agree);
    public static string EmailTaken => Table.Get(Keys.EmailTaken);
    public static string SignIn => Table.Get(Keys.SignIn);
    public static string ResetPassword => Table.Get(Keys.ResetPassword);
    public static string ConfirmTitle => Table.Get(Keys.ConfirmTitle);
    /// <summary>
    /// Forwards the value under the placeholder name email.
    /// </summary>
    public static string ConfirmBody(object email) => Table.Format(Keys.ConfirmBody, ("email", email));
    public static string ConfirmCode => Table.Get(Keys.ConfirmCode);
    public static string ConfirmResend => Table.Get(Keys.ConfirmResend);
    /// <summary>
    /// No arithmetic is done on sec here; the value is forwarded unchanged under the name sec.
    /// </summary>
    public static string ConfirmResendIn(object sec) => Table.Format(Keys.ConfirmResendIn, ("sec", sec));
    public static string ConfirmWrong => Table.Get(Keys.ConfirmWrong);
    public static string ConfirmLater => Table.Get(Keys.ConfirmLater);
    public static string ConfirmEmailHint => Table.Get(Keys.ConfirmEmailHint);
    public static string CreatingTitle => Table.Get(Keys.CreatingTitle);
    public static string CreatingStage1 => Table.Get(Keys.CreatingStage1);
    public static string CreatingStage2 => Table.Get(Keys.CreatingStage2);
    public static string CreatingStage3 => Table.Get(Keys.CreatingStage3);
    public static string CreatingSlow => Table.Get(Keys.CreatingSlow);
    /// <summary>
    /// Reads this table's Retry entry, not the account-deletion one, even though both tables use
    /// the same key name.
    /// </summary>
    public static string Retry => Table.Get(Keys.Retry);
    public static string ExistingTitle => Table.Get(Keys.ExistingTitle);
    public static string ExistingHint => Table.Get(Keys.ExistingHint);
    public static string DoneTitle => Table.Get(Keys.DoneTitle);
    public static string FreePlanTitle => Table.Get(Keys.FreePlanTitle);
    public static string FreePlanHint => Table.Get(Keys.FreePlanHint);
    /// <summary>
    /// LimitLocations, LimitMenuItems and LimitDevices share the placeholder name n, so
    /// LimitDevices(5) passes ("n", 5).
    /// </summary>
    public static string LimitLocations(object n) => Table.Format(Keys.LimitLocations, ("n", n));
    public static string LimitMenuItems(object n) => Table.Format(Keys.LimitMenuItems, ("n", n));
    public static string LimitDevices(object n) => Table.Format(Keys.LimitDevices, ("n", n));
    public static string Start => Table.Get(Keys.Start);
    public static string ErrRegistrationClosed => Table.Get(Keys.ErrRegistrationClosed);
    public static string OpenWebsite => Table.Get(Keys.OpenWebsite);
    public static string ErrManagedIdentity => Table.Get(Keys.ErrManagedIdentity);
    /// <summary>
    /// This is the only formatted Err member in this table, and its brand value uses the same
    /// placeholder name as the three cloud members.
    /// </summary>
    public static string ErrCloudMismatch(object brand) => Table.Format(Keys.ErrCloudMismatch, ("brand", brand));
    public static string ErrInputConflict => Table.Get(Keys.ErrInputConflict);
    public static string ErrIdempotencyConflict => Table.Get(Keys.ErrIdempotencyConflict);
    public static string ErrBusinessTypeUnknown => Table.Get(Keys.ErrBusinessTypeUnknown);
    public static string ErrRateLimited => Table.Get(Keys.ErrRateLimited);
    public static string ErrServiceUnavailable => Table.Get(Keys.ErrServiceUnavailable);
    /// <summary>
    /// Ends the member list in the same order as Keys and AllKeys.
    /// </summary>
    public static string ErrUnknown => Table.Get(Keys.ErrUnknown);
}

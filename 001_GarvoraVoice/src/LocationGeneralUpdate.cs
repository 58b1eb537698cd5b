using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents normalized changes to apply to a location's general settings.
/// </summary>
public sealed record LocationGeneralUpdate
{
	/// <summary>
	/// Gets the new display name of the outlet.
	/// </summary>
	[CallbackValue(1, "displayName")]
	public string? DisplayName { get; init; }

	/// <summary>
	/// Gets the new internal name of the outlet.
	/// </summary>
	[CallbackValue(2, "name")]
	public string? Name { get; init; }

	/// <summary>
	/// Gets the new page title of the outlet.
	/// </summary>
	[CallbackValue(3, "pageTitle")]
	public string? PageTitle { get; init; }

	/// <summary>
	/// Gets the new currency code of the outlet.
	/// </summary>
	[CallbackValue(4, "currency")]
	public string? Currency { get; init; }

	/// <summary>
	/// Gets the new ISO country code of the outlet.
	/// </summary>
	[CallbackValue(5, "country")]
	public string? Country { get; init; }

	/// <summary>
	/// Gets the new IANA timezone of the outlet.
	/// </summary>
	[CallbackValue(6, "timezone")]
	public string? Timezone { get; init; }

	/// <summary>
	/// Gets the new outlet status.
	/// </summary>
	[CallbackValue(7, "locationStatus")]
	public string? LocationStatus { get; init; }

	/// <summary>
	/// Gets a value indicating whether waiter call is enabled.
	/// </summary>
	[CallbackValue(8, "callWaiterEnabled")]
	public bool? CallWaiterEnabled { get; init; }

	/// <summary>
	/// Gets a value indicating whether paused items are shown in the customer menu.
	/// </summary>
	[CallbackValue(9, "showPausedItems")]
	public bool? ShowPausedItems { get; init; }

	/// <summary>
	/// Gets a value indicating whether tipping is enabled.
	/// </summary>
	[CallbackValue(10, "tipsEnabled")]
	public bool? TipsEnabled { get; init; }

	/// <summary>
	/// Gets the suggested tip percentages.
	/// </summary>
	[CallbackValue(11, "suggestedTipPercentages")]
	public List<int>? SuggestedTipPercentages { get; init; }

	/// <summary>
	/// Gets a value indicating whether customers may enter custom tip values.
	/// </summary>
	[CallbackValue(12, "allowCustomTip")]
	public bool? AllowCustomTip { get; init; }

	/// <summary>
	/// Gets the default language enum of the outlet.
	/// </summary>
	[CallbackValue(13, "defaultLanguage")]
	public string? DefaultLanguage { get; init; }
}

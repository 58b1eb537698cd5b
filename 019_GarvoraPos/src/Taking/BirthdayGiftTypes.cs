namespace Garvora.Pos.Taking;

/// <summary>The birthday reward the guest lookup offers: its type (<c>discount_percent</c> or
/// <c>free_item</c>), the percent, the free item and an optional title.</summary>
public sealed record BirthdayReward(string Type, double? Value = null, string? ItemId = null, string? Title = null);

/// <summary>Why the gift cannot become a discount on the current cart.</summary>
public enum BirthdayGiftRefusal { None, NotConfigured, AddItem, Discounted, PriceFloor }

/// <summary>What already on the check keeps the gift off it.</summary>
public enum BirthdayGiftBlock { None, Locked, NoCustomer, Loyalty, Coupon, Discount }

/// <summary>Where the birthday check of the ticket's phone stands.</summary>
public enum BirthdayCheckStatus { Idle, Debouncing, Loading, Ready, Lost, Error }

/// <summary>What the birthday chip shows.</summary>
public enum BirthdayChipKind { Hidden, Loading, Error, Available, Applied, Used }

/// <summary>How a claim or release of the gift ended.</summary>
public enum BirthdayGiftOutcome { Done, Failed, AlreadyGiven }

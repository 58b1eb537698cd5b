namespace Garvora.Business.Orders;

/// <summary>Whether the server supports phone search: without this, "nothing found" would look like a real empty result instead of "the check didn't go through".</summary>
public enum PhoneSearchSupport { Unknown, Supported, Unsupported }

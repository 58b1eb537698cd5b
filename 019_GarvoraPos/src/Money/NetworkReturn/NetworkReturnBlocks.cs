namespace Garvora.Pos.Money.NetworkReturn;

/// <summary>Why a sale can't be refunded through the network from this till.</summary>
public enum NetworkRefundBlock { Offline, SaleOnly, Method, Terminal, Currency }

/// <summary>Why the network receipt lookup gave no usable answer.</summary>
public enum NetworkLookupError { Offline, Forbidden, Failed }

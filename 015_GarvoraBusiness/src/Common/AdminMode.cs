namespace Garvora.Business.Common;

/// <summary>Which admin layout a business uses: restaurant, salon or shop.</summary>
public enum AdminMode { Restaurant, Salon, Shop }

/// <summary>Business type: restaurant group, salon group, shop group.</summary>
public enum BusinessType { Restaurant, Cafe, Bar, Retail, Hotel, Beauty }

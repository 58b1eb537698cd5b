namespace Garvora.Business.Common;

/// <summary>Режим администрирования.</summary>
public enum AdminMode { Restaurant, Salon, Shop }

/// <summary>Тип заведения.</summary>
public enum BusinessType { Restaurant, Cafe, Bar, Retail, Hotel, Beauty }

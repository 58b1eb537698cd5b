using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money;

/// <summary>Quick date ranges for the receipt-history search screen. Lowercase = locale-free enum id.</summary>
public enum ReceiptPeriod
{
    All = 0,
    Today,
    Yesterday,
    Week,
    Month,
    Custom,
}


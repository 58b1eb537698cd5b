namespace Garvora.Business.Voice;

/// <summary>
/// Admin-välilehden tunnisteen muunnos Voice-assistentin sivunimeksi.
/// Tuntemattomalle välilehdelle palautetaan null.
/// </summary>
public static class AdminVoicePages
{
    /// <summary>
    /// Matching is exact and case-sensitive. Two tabs get a different name: "codes" becomes
    /// "client-codes" and "account" becomes "settings".
    /// </summary>
    public static string? ForTab(string tabId) => tabId switch
    {
        "menu" => "menu",
        "labels" => "labels",
        "codes" => "client-codes",
        "locations" => "locations",
        "orders" => "orders",
        "phone" => "phone",
        "account" => "settings",
        _ => null
    };
}

/*
 * Names the navigation apps that NavCandidates switches on; any other value falls to Google.
 */
namespace Garvora.Delivery.Format;

public static class NavApp
{
    public const string Google = "google";
    public const string Waze = "waze";
    public const string Yandex = "yandex";
}

/*
 * Invite outcome with recipient, delivery, link and credentials.
 */
namespace Garvora.Business.Staff;

public sealed record StaffInvite(string SentTo = "", string Delivery = "", string MailError = "", string Url = "", string Login = "", string TempPassword = "")
{
    /// <summary>
    /// Exact, case-sensitive match.
    /// </summary>
    public bool IsManual => Delivery == "manual";
}

/*
 * Error payload: a code, an attachable flag and a limit.
 */
namespace Garvora.Business.Staff;

public sealed record StaffErrorBody(string Error = "", bool Attachable = false, int Limit = 0);

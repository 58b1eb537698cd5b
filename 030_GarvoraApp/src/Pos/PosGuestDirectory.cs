using Garvora.Auth.Session;
using Garvora.Business.Customers;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// The till's guest directory (the controller's <c>Guests</c>, a <see cref="GuestDirectory"/>): the owner's customers.db
/// on the DB bucket, where the brand carries customers (<see cref="CustomersRepository.IsAvailable"/>), read with the
/// session's storage and cached under the till's folder; a guest added at the till goes through the staff backend.
/// </summary>
internal static class PosGuestDirectory
{
    public static GuestDirectory For(SessionManager sessions, MoneyPost post, string dir) => new(
        _ => Task.FromResult(CustomersRepository.IsAvailable(sessions.Brand)),
        async ct => await sessions.CurrentOwnerIdAsync(ct),
        async (bucket, key, ct) => await sessions.Storage().GetBytesAsync(bucket, key, ct) ?? [],
        post, dir);
}

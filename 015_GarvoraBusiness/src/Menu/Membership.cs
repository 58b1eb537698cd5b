/*
 * Menu enumerations for membership, option kinds, price risk and portions failures, plus the
 * portions store seam, which reads a location's snapshot and writes content back with an etag.
 */
namespace Garvora.Business.Menu;

using System.Threading;
using System.Threading.Tasks;

public enum Membership { Member, NotMember, Shared }
public enum OptionKind { Variant, Addon, Modifier }
public enum PriceRiskKind { Ok, Same, Zero, BigChange }

public enum PortionsFailure { Offline, Session, Forbidden, Unavailable, Conflict, Server }

public interface IPortionsStore
{
    Task<PortionsSnapshot> ReadAsync(string locationId, CancellationToken ct = default);
    Task WriteAsync(string locationId, string content, string etag, CancellationToken ct = default);
}

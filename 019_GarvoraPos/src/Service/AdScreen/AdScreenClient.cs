using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Orders.Data;

namespace Garvora.Pos.Service.AdScreen;

/// <summary>
/// 광고 화면 클라이언트 — 조종판 한 곳. 계약은 `/signage/ops` 단일 통로이고 이 앱들의
/// "조종 통로"는 <see cref="StaffApi"/>이다.
/// 계정 해소는 도메인 API의 <c>ISessionProviding.CurrentOwnerIdAsync()</c> 하나.
///
/// 읽기는 `profile.location.json`을 통째로 받아
/// 장치 쪽 형식으로 바꿔 담는다(<see cref="AdScreenLogic.ParseProfile"/>). 파일이 없으면 빈 묶음.
/// 이 대화가 마지막으로 보낸 판과 지금 받은 것 중 더 새것을 고른다.
///
/// 쓰기는 op들을 한 통으로 보내고, 응답의 판 숫자(version)를 우리가 합성한 상태에 얹는다.
/// </summary>
public sealed class AdScreenClient(
	IS3Storing s3, ISessionProviding sessions,
	Func<string, JsonObject, CancellationToken, Task<JsonObject>> post,
	TimeProvider? time = null)
{
	/// <summary>`/signage/ops` 경로 — 계약 문서와 맞춘다.</summary>
	public const string OpsPath = "/signage/ops";

	/// <summary>이 대화가 지역마다 마지막으로 보낸 상태.</summary>
	private readonly Dictionary<string, AdScreenState> _mine = new(StringComparer.Ordinal);

	/// <summary>
	/// The adapter drops the token, so cancelling stops only the owner lookup.
	/// </summary>
	public static AdScreenClient Of(IS3Storing s3, ISessionProviding sessions, StaffApi api) => new(s3, sessions, (path, body, _) => api.PostAsync(path, body));

	/// <summary>주입된 시계의 지금(UTC).</summary>
	private DateTimeOffset Now => (time ?? TimeProvider.System).GetUtcNow();

	/// <summary>지역의 마지막 판을 읽는다 — 클래스 위 노트 참고.</summary>
	public async Task<AdScreenState> ReadAsync(string locationId, CancellationToken ct = default)
	{
		var owner = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
		AdScreenState read;
		try
		{
			// Only a missing profile becomes the empty state; other storage failures reach the
			// caller.
			read = AdScreenLogic.ParseProfile(await s3.DownloadTextAsync(sessions.Brand.DataBucket,
				$"users/{owner}/locations/{locationId}/profile.location.json", ct).ConfigureAwait(false));
		}
		catch (GarvoraCoreException e) when (e.Kind == CoreErrorKind.NotFound) { read = AdScreenState.Empty; }
		// The comparison is strict, so on equal versions the stored profile wins over what this
		// client last sent.
		lock (_mine) return _mine.TryGetValue(locationId, out var mine) && mine.Version > read.Version ? mine : read;
	}

	/// <summary>
	/// 운영자의 op들을 보내고 받은 상태를 돌려준다. 거절되면 <paramref name="current"/>를 그대로 돌려준다.
	/// </summary>
	public async Task<(AdOpsOutcome Outcome, AdScreenState State)> RunAsync(
		string locationId, AdScreenState current, IReadOnlyList<JsonObject> ops,
		CancellationToken ct = default)
	{
		var owner = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
		JsonObject body;
		try
		{
			// Each op is deep-cloned because a JsonObject can have only one parent, and the
			// originals are applied again below.
			body = await post(OpsPath, AdScreenLogic.Request(owner, locationId,
				ops.Select(o => (JsonObject)o.DeepClone()), current.Version), ct).ConfigureAwait(false);
		}
		catch (StaffApiException e) { return (Classify(e.Status, e.ErrorCode, e.Message), current); }
		// 판 숫자만 장치에서 읽는다(내용은 우리가 보낸 op들을 합성한다)
		var node = body["version"] as JsonValue;
		// The version is read as a double first and truncated, so 7.9 becomes 7. If it is absent
		// or not a number, current.Version + 1 is used.
		var version = node is not null
			? node.TryGetValue<double>(out var fv) ? (long)fv
			: node.TryGetValue<long>(out var lv) ? lv
			: node.TryGetValue<int>(out var iv) ? iv
			: current.Version + 1
			: current.Version + 1;
		// 보낸 op들을 지금 시각으로 덧입히고 응답의 판 숫자를 얹는다
		var next = ops.Aggregate(current, (s, op) => AdScreenLogic.Apply(s, op, Now)) with { Version = version };
		// Only successful sends update the cache. The cached state is our ops replayed with Now,
		// not the service's contents.
		lock (_mine) _mine[locationId] = next;
		return (new AdOpsOutcome.Done(version), next);
	}

	/// <summary>거절을 화면의 말로.</summary>
	public static AdOpsOutcome Classify(int status, string? code, string detail) =>
		status >= 500 || status == 0 ? new AdOpsOutcome.Unavailable(detail)
		: !string.IsNullOrEmpty(code) ? new AdOpsOutcome.Rejected(code, status)
		: status is 404 or 405 ? new AdOpsOutcome.Unavailable(detail)
		: new AdOpsOutcome.Rejected(status == 403 ? "forbidden" : $"http_{status}", status);
}

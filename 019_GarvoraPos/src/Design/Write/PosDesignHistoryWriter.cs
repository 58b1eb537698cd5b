using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Design.Write;

/// <summary>POS 디자인 워크스페이스 이력 원장 — 순수 JSON 연산과 S3 기록.</summary>
public sealed class PosDesignHistoryWriter(IS3Storing storage, Func<string> bucket)
{
  /// <summary>settingsKey 파일과 나란히 둘 이력 파일</summary>
  public const string FileName = "pos-workspaces-history.json";
  /// <summary>보존할 워크스페이스 항목 상한</summary>
  public const int WorkspaceMax = 15;
  /// <summary>CAS 412 재시도 횟수</summary>
  public const int CasAttempts = 4;
  /// <summary>구형 단일 레이아웃을 감쌀 예약 워크스페이스 ID</summary>
  private const string LegacyId = "default";

  /// <summary>settingsKey 옆의 이력 S3 키</summary>
  public static string KeyFor(string settingsKey)
  {
    var slash = settingsKey.LastIndexOf('/');
    // Keeps everything up to and including the last slash, so "a/b/settings.json" gives
    // "a/b/pos-workspaces-history.json"; a key with no slash gives the bare file name.
    return (slash >= 0 ? settingsKey[..(slash + 1)] : "") + FileName;
  }

  /// <summary>
  /// Shared by all writers in the process. Taken modulo 1296 so it always fits two base-36 digits,
  /// and it wraps, so IDs with the same millisecond can repeat after 1296 calls.
  /// </summary>
  private static int _seq;
  /// <summary>이력 항목 ID: 시각 36진 + 순번 36진 패드2</summary>
  public static string NewEntryId(long ms) =>
    "h_" + PosDesignJson.Base36(ms) + PosDesignJson.Base36(Interlocked.Increment(ref _seq) % (36 * 36)).PadLeft(2, '0');

  /// <summary>파일의 워크스페이스 맵 — 구형 screenLayout 단일 레이아웃은 예약 ID로 감싼다</summary>
  private static (JsonObject Map, bool Legacy) WorkspacesOf(JsonObject file)
  {
    if (PosDesignSave.WorkspacesRaw(file) is { } raw) return (raw, false);
    // A legacy layout that fails sanitizing counts as no workspaces, so it yields no history
    // entries.
    if (PosDesignLayout.SanitizeLayout(file["screenLayout"]) is null) return (new JsonObject(), false);
    return (new JsonObject
    {
      [LegacyId] = new JsonObject
      {
        ["id"] = LegacyId,
        ["name"] = "",
        ["rev"] = 0,
        ["layout"] = file["screenLayout"]!.DeepClone(),
      },
    }, true);
  }

  /// <summary>adopt 1건의 원장 항목 — 이전 워크스페이스별 값 비교로 edit/remove 분류</summary>
  public static List<JsonObject> EntriesFor(JsonObject prev, JsonObject next, PosDesignActor? actor, string at)
  {
    var (prevMap, prevLegacy) = WorkspacesOf(prev);
    var (nextMap, nextLegacy) = WorkspacesOf(next);
    // An unparseable time falls back to now; it only feeds the entry ID, while "at" keeps the
    // given string.
    var now = PosDesignJson.ParseTime(at) ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var entries = new List<JsonObject>();
    // Only IDs present in prev are visited, so a workspace that appears only in next records
    // nothing.
    foreach (var (id, pv) in prevMap)
    {
      if (pv is not JsonObject nw) continue;
      var nx = nextMap[id] as JsonObject;
      if (nx is not null)
      {
        // The legacy wrapper's id, name and rev are made up, so only the layout is compared.
        var changed = prevLegacy ? !JsonNode.DeepEquals(nx["layout"], nw["layout"]) : !JsonNode.DeepEquals(nx, nw);
        if (!changed) continue;
      }
      var entry = new JsonObject
      {
        ["id"] = NewEntryId(now),
        ["kind"] = "workspace",
        ["at"] = at,
        ["by"] = "pos",
      };
      if (actor?.Sub is { Length: > 0 } sub) entry["bySub"] = sub;
      if (actor?.Name is { Length: > 0 } name) entry["byName"] = PosDesignJson.TakeCodePoints(name, 80);
      if (actor?.Role is { Length: > 0 } role) entry["byRole"] = PosDesignJson.TakeCodePoints(role, 40);
      entry["workspaceId"] = id;
      entry["workspaceName"] = PosDesignJson.TakeCodePoints(PosDesignJson.Str(nw["name"]) ?? "", 80);
      entry["reason"] = nx is null ? "remove" : "edit";
      if (prevLegacy) entry["legacy"] = true;
      entry["snapshot"] = nw.DeepClone(); // remove의 원복 기준도 스냅샷
      // afterRev is recorded only for a real, non-legacy workspace with a rev of zero or more.
      if (nx is not null && !nextLegacy && PosDesignJson.Int(nx["rev"]) is { } ar and >= 0) entry["afterRev"] = ar;
      if (PosDesignJson.Int(next["version"]) is { } sv and > 0) entry["schema"] = sv;
      entries.Add(entry);
    }
    return entries;
  }

  /// <summary>새 항목을 기존 원장 앞에 붙인 파일 — 워크스페이스 항목만 WorkspaceMax줄 캡, 나머지는 순서대로 보존</summary>
  public static JsonObject Append(JsonObject? cur, IReadOnlyList<JsonObject> entries, string at)
  {
    var file = cur is null
      ? new JsonObject { ["v"] = 1 }
      : (JsonObject)cur.DeepClone();
    var old = file["entries"] as JsonArray;
    var merged = new JsonArray();
    // New entries go before old ones, so the first workspace entries seen below are the newest.
    foreach (var e in entries) merged.Add(e.DeepClone());
    if (old is not null) foreach (var e in old) merged.Add(e?.DeepClone());
    var kept = 0;
    var rest = new JsonArray();
    foreach (var e in merged.ToList()) // 워크스페이스 항목은 최신 WorkspaceMax개만, 다른 종류는 모두 보존
    {
      // Entries with no kind count as workspace entries. Null or other entries are never counted
      // and always kept.
      if (IsWorkspaceEntry(e) && ++kept > WorkspaceMax) continue;
      // A node can belong to only one array, so it is detached from merged before being added to
      // rest.
      merged.Remove(e);
      rest.Add(e);
    }
    file["entries"] = rest;
    file["updatedAt"] = at;
    return file;
  }

  private static bool IsWorkspaceEntry(JsonNode? e) =>
    e is JsonObject o && (o["kind"] is null || PosDesignJson.Str(o["kind"]) == "workspace");

  /// <summary>S3 즉시 read-modify-write + CAS.
  /// false: 읽기 실패·손상 본문·쓰기 실패 또는 CAS 소진</summary>
  public async Task<bool> AppendAsync(string key, IReadOnlyList<JsonObject> entries, CancellationToken ct = default)
  {
    // An empty batch succeeds without reading or writing storage.
    if (entries.Count == 0) return true;
    var bucketName = bucket();
    var at = PosDesignJson.Str(entries[0]["at"]) ?? PosDesignJson.Now();
    for (var attempt = 0; attempt < CasAttempts; attempt++)
    {
      JsonObject? cur = null;
      string? etag = null;
      var exists = true;
      try
      {
        string? text;
        if (storage is IS3ConditionalStoring c)
          (text, etag) = await c.DownloadTextWithEtagAsync(bucketName, key, ct).ConfigureAwait(false);
        else
          text = await storage.DownloadTextAsync(bucketName, key, ct).ConfigureAwait(false);
        try { cur = JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) // 손상/비객체 본문 → 원본 파일 보존
        {
          cur = null;
        }
        // An unreadable body returns false without writing, so the existing file is never
        // overwritten.
        if (cur is null) return false;
      }
      catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
      {
        if (StorageReadFailures.Classify(e) is not StorageReadFailure.NotFound)
        {
          return false; // 읽기 실패는 원본 파일을 보호하려 기록을 건너뛴다
        }
        exists = false; // 없음 → 새 파일
      }
      // Rebuilt on every attempt from the freshly read file, so entries written by others are
      // kept.
      var next = Append(cur, entries, at).ToJsonString(Out);
      try
      {
        // 쓰기 게이트 거부도 아래 catch에서 false로 끝난다.
        PosWriteGate.Current.Ensure(PosWritePoint.SettingsFile, "AppendAsync");
        // Conditional upload needs either a known ETag or a missing file. Otherwise the write is
        // unconditional.
        if (storage is IS3ConditionalStoring cs && (!string.IsNullOrEmpty(etag) || !exists))
          await cs.UploadTextConditionalAsync(bucketName, key, next, exists ? etag : null, ct).ConfigureAwait(false);
        else
          await storage.UploadTextAsync(bucketName, key, next, ct).ConfigureAwait(false);
        return true;
      }
      catch (S3PreconditionFailedException) { } // 다른 곳이 갱신함 → 다시 읽어 병합
      catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
      {
        return false; // 원장은 감사 추적 — 본 저장/임포트를 막지 않음
      }
    }
    return false;
  }

  private static readonly System.Text.Json.JsonSerializerOptions Out = new()
  {
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // 한글 원형
  };
}

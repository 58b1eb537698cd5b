using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// 카테고리 순서 편집의 요청 본문. 끼워 넣기 = 그 카테고리의 children 순서 교체, 원으로 = 엔진 기본으로.
/// </summary>
public sealed record CategoryOrderChange(
    /// <summary>순서를 바꿀 카테고리 id. Reset 이면 안 쓴다.</summary>
    string? Parent,
    /// <summary>그 카테고리의 children 을 새 순서로 나열한 id 목록. Reset 이면 안 쓴다.</summary>
    IReadOnlyList<string>? Ids,
    /// <summary>true 면 카테고리 편집 레이어를 통째로 지운다 — 엔진 기본으로 돌아간다.</summary>
    bool Reset = false,
    /// <summary>Reset 과 함께 — 타일 순서도 같이 지우려면 true.</summary>
    bool TileOrder = false)
{
    /// <summary>
    /// 한 카테고리의 children 을 새 순서로 나열한 것으로 교체하는 요청을 만든다.
    /// </summary>
    public static CategoryOrderChange Set(string parent, IReadOnlyList<string> ids)
        => new(parent, ids);

    /// <summary>편집 레이어를 통째로 지우는 요청을 만든다 — tileOrder 면 타일 순서도 같이 지운다.</summary>
    public static CategoryOrderChange ResetAll(bool tileOrder = true)
        => new(null, null, Reset: true, TileOrder: tileOrder);

    /// <summary>요청 모양 검증 — 집합을 맞추는 검사는 여기서 하지 않는다.</summary>
    public bool IsValid
        => Reset || (Parent is { Length: <= 128 });

    /// <summary>보내는 본문(JSON).</summary>
    public JsonObject ToJson() => Reset
        ? new JsonObject { ["reset"] = true, ["tileOrder"] = TileOrder }
        : new JsonObject
        {
            ["parent"] = Parent,
            ["ids"] = Ids is null ? null : new JsonArray([.. Ids.Select(id => JsonValue.Create(id))])
        };

    /// <summary>JSON 본문에서 만든다 — 모양이 맞지 않으면 null 을 돌린다.</summary>
    public static CategoryOrderChange? Of(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }

        // reset 은 값이 true 일 때만 '모두 지우기'다 — `{"reset":false}` 는 '모두 지우기'가 아니다.
        if (o["reset"] is JsonValue { } ra && ra.GetValueKind() == System.Text.Json.JsonValueKind.True)
        {
            // tileOrder counts only when it is literally true, so a missing or non-boolean value
            // keeps tile order, unlike ResetAll's default of true.
            return ResetAll(tileOrder: o["tileOrder"] is JsonValue { } t && t.GetValueKind() == System.Text.Json.JsonValueKind.True);
        }

        // Reset is checked first, so a reset body needs no parent. Otherwise a parent that is a
        // number or null is rejected rather than converted.
        if (o["parent"] is not JsonValue { } pn || pn.GetValueKind() != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        var parent = pn.GetValue<string>();
        // A missing or non-array ids gives null ids, and the request still passes, because IsValid
        // does not look at Ids.
        var ids = o["ids"] is JsonArray arr ? PosCategoryOrder.SanitizeIds(arr) : null;
        var change = new CategoryOrderChange(parent, ids);
        // On this path IsValid only rejects a parent longer than 128 characters. An empty parent
        // string passes.
        return change.IsValid ? change : null;
    }
}

/// <summary>
/// 카테고리 순서의 계산 결과.
/// </summary>
public sealed record CategoryOrderResult(
    /// <summary>카테고리 부모 → 순서대로 줄 지은 children id.</summary>
    IReadOnlyDictionary<string, IReadOnlyList<string>> Children,
    /// <summary>루트에서 깊이 우선 전위 순서로 나열한 카테고리 id.</summary>
    IReadOnlyList<string> Preorder);

/// <summary>
/// 카테고리 순서 변경의 결과 한 장.
/// </summary>
public sealed record CategoryOrderPatch(
    CategoryOrderPatchKind Kind,
    /// <summary>새 본문 — 없으면 null.</summary>
    JsonObject? File = null,
    /// <summary>바뀌기 전 본문의 rev — 없으면 null.</summary>
    string? Rev = null,
    /// <summary>타일 순서도 바뀌었나.</summary>
    bool TileOrderChanged = false);

/// <summary>
/// 카테고리 순서 패치의 결과 종류: 파일 없음, 변화 없음, 바뀜.
/// </summary>
public enum CategoryOrderPatchKind { NoFile, Unchanged, Changed }

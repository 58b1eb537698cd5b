using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Write;

/// <summary>저장 주체 신원 — 이력 원장 bySub·byName·byRole 출처</summary>
public sealed record PosDesignActor(string? Sub = null, string? Name = null, string? Role = null);

/// <summary>저장 1건의 결과와 그 진단 로그 한 줄.</summary>
public sealed record PosDesignWrite(
  PosDesignSaveKind Kind,
  string? Rev = null,            // Saved 시 요약 rev
  string? WorkspaceId = null,    // 중단·실패 사유가 걸린 워크스페이스 ID
  string? Reason = null,         // 실패·중단 분류 키
  int? CloudRev = null,          // 서버 본문의 워크스페이스 rev
  string? Code = null,           // 가드 코드 — 실패 원인 분류
  int? Op = null,                // 진단용 op 값
  IReadOnlyList<string>? Sections = null, // 중단 시 이미 본문에 반영된 섹션
  string? Text = null,           // 이 저장이 파일에 기록한 본문
  bool History = false)          // Saved 한정. 이력 파일 반영 성공
{
  /// <summary>
  /// Only Saved and Discarded count as finished.
  /// </summary>
  public bool Done => Kind is PosDesignSaveKind.Saved or PosDesignSaveKind.Discarded;

  // 충돌(CAS 소진)·네트워크·인증·서버 실패만 재시도 대상 — 기록 없는 종료(거부·NoFile·추월)는 재시도하지 않는다.
  public bool Retry => Kind is PosDesignSaveKind.Conflict or PosDesignSaveKind.Offline or PosDesignSaveKind.Denied or PosDesignSaveKind.Failed;

  /// <summary>
  /// Any kind not listed, including Rejected, logs as "frozen".
  /// </summary>
  public string Status => Kind switch
  {
    PosDesignSaveKind.Saved => "saved",
    PosDesignSaveKind.Conflict => "conflict",
    PosDesignSaveKind.Discarded => "discarded",
    PosDesignSaveKind.Rejected => "rejected",
    PosDesignSaveKind.Offline => "offline",
    PosDesignSaveKind.NoFile => "noFile",
    PosDesignSaveKind.Denied => "denied",
    PosDesignSaveKind.Failed => "failed",
    _ => "frozen",
  };

  /// <summary>호출부가 기록할 진단 한 줄 — 있으면 ws·reason·cloudRev·code·op·sections, Saved이면 history가 붙는다</summary>
  public string LogLine
  {
    get
    {
      // Fields follow in a fixed order. For example, Conflict with ws "a" and CloudRev 3 gives
      // "pos.design.write conflict ws=a cloudRev=3".
      var line = $"pos.design.write {Status}";
      if (WorkspaceId is not null) line += " ws=" + WorkspaceId;
      if (Reason is not null) line += " reason=" + Reason;
      if (CloudRev is { } cr) line += $" cloudRev={cr}";
      if (Code is not null) line += " code=" + Code;
      if (Op is { } op) line += $" op={op}";
      // An empty Sections list is left out, the same as null.
      if (Sections is { Count: > 0 }) line += " sections=" + string.Join(',', Sections);
      // "history=-" covers both a failed and a skipped history write.
      if (Kind is PosDesignSaveKind.Saved) line += History ? " history=ok" : " history=-";
      return line;
    }
  }
}

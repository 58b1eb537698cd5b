/*
 * These records model a shift task together with its tags, the reason it is blocked and the
 * evidence it needs before completion. Each display property asks the optional ShiftTr for a
 * translated field and falls back to the stored value when Text returns null. Status and priority
 * are plain strings that the Is* properties compare against the constants declared on ShiftTask.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Business.ShiftTasks;

public sealed record ShiftTag(string Id = "", string Name = "", string Color = "")
{
    /// <summary>端末翻訳 {'name'}。訳が無ければ元の値を静かに返す。</summary>
    public ShiftTr? Tr { get; init; }

    /// <summary>表示名。未訳は元の値。</summary>
    public string ShownName => Tr?.Text("name") ?? Name;

    /// <summary>
    /// This is true only when Tr is set and has a "name" text, so ShownName can equal Name even
    /// while this is false.
    /// </summary>
    public bool IsTranslated => Tr?.Text("name") is not null;
}

/// <summary>
/// ここで止まっている理由（明示）。状態「blocked」と理由文字列を分けて持つ（plan D8）。
/// 依存（dependsOn）は別配列で、「理由」ではないためここに入れない。
/// </summary>
public sealed record ShiftBlocker(
    string Kind = "",   // ShiftTasksCodec の Blocker* のいずれか
    string Ref = "",    // T-4 / カードID / URL
    string Note = "",   // 自由記述の1行
    string SetBy = "",
    string SetAt = "")  // ms
{
}

/// <summary>完了に必要な証跡（plan 鉄則③）。立てれば付けるまで完了できない。</summary>
public sealed record ShiftDoneRule(bool Photo = false, bool Note = false, bool Subtasks = false)
{
}

/// <summary>
/// タスク1本（plan 8.2 tasks）。
/// 時刻はすべて ms 数値の文字列。
///
/// - Title / Note は本文、Tags は1行タグ。
/// - BlockedBy は理由を「持つ」フィールド。状態「blocked」との同居は決めない（D8）。
/// </summary>
public sealed record ShiftTask
{
    /// <summary>
    /// Status is a plain string, and IsDone and IsDoing use exact, case-sensitive equality, so
    /// "Done" counts as neither.
    /// </summary>
    public const string StatusOpen = "open";
    public const string StatusDoing = "doing";
    public const string StatusDone = "done";

    public const string PriorityNormal = "normal";
    public const string PriorityHigh = "high";

    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>
    /// The empty-array default lets readers enumerate Tags and DependsOn without a null check when
    /// an initializer omits them.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();   // 1行タグ
    public string Status { get; init; } = StatusOpen;
    public string Priority { get; init; } = PriorityNormal;
    public string DueDate { get; init; } = "";                                   // "yyyy-MM-dd"
    public int SortOrder { get; init; }
    public ShiftUser? CreatedBy { get; init; }
    public string CreatedAt { get; init; } = "";
    public string UpdatedAt { get; init; } = "";
    public ShiftUser? DoneBy { get; init; }
    public string DoneAt { get; init; } = "";
    public ShiftBlocker? BlockedBy { get; init; }
    public IReadOnlyList<string> DependsOn { get; init; } = Array.Empty<string>(); // D8: blocker_id ではなく依存タスクID
    public int EstimateMinutes { get; init; }
    public ShiftDoneRule? DoneRequires { get; init; }
    public string TemplateId { get; init; } = "";                                // 由来。空なら自分で作ったタスク
    public int RescheduleCount { get; init; }
    public string NoteFormat { get; init; } = "";                                // plan 8.2: "plain" | "markdown"

    /// <summary>端末翻訳 {'title','note'}。訳が無ければタスクの値を静かに返す。</summary>
    public ShiftTr? Tr { get; init; }

    /// <summary>表示名。未訳は元の値。</summary>
    public string ShownTitle => Tr?.Text("title") ?? Title;

    /// <summary>表示本文。訳は markdown として持ち、"plain" はプレーンへ剥がして返す。</summary>
    public string? TranslatedNote
    {
        get
        {
            // Unlike ShownTitle, this returns null rather than Note when no "note" translation
            // exists, so callers pick the fallback themselves.
            var raw = Tr?.Text("note");
            // The translated text goes through NotePlain with this task's NoteFormat, so a "plain"
            // task gets the markdown stripped.
            return raw is null ? null : ShiftTasksCodec.NotePlain(raw, NoteFormat);
        }
    }

    public bool IsTranslated =>
        Tr?.Text("title") is not null || Tr?.Text("note") is not null;

    /// <summary>
    /// The property pattern is false when Tr is null, Pending is null or Pending is empty.
    /// </summary>
    public bool IsTranslationPending => Tr?.Pending is { Count: > 0 };

    public bool IsDone => Status == StatusDone;
    public bool IsDoing => Status == StatusDoing;
    public bool IsHigh => Priority == PriorityHigh;

    /// <summary>状態とは別に理由が要る場合だけ（plan D8）。</summary>
    public bool IsBlocked => BlockedBy != null;

    /// <summary>
    /// A TemplateId made only of spaces counts as a task the user created.
    /// </summary>
    public bool IsFromTemplate => !string.IsNullOrWhiteSpace(TemplateId);
}

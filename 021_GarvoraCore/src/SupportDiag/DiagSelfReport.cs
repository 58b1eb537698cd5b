/*
 * Of maps one DiagSendOutcome, plus the caller's bridge request, API base and time, to a
 * self-report. FailureKind re-derives the category from FailureCode and HttpStatus on each read.
 * LogData flattens the report into the history entry. Nothing reads the clock, so the same inputs
 * always give the same report.
 */
using System;
using System.Collections.Generic;
using static Garvora.Core.SupportDiag.DiagReasons;

namespace Garvora.Core.SupportDiag
{
    // 診断の手動送信が、自端末の「診断・サポート」画面で 1 回ごとに自分へ答える行。
    //   ・DiagSendOutcome を「どう伝えるか」に写す、Core に座る純粋な値。
    //   ・HTTP・時刻・編集・画面を介さない。ここでは列挙の引きと文字列だけを扱う。
    //   ・分類（Classify）は DiagReasons の語彙をそのまま使う。ここにコードの表を二度と書かない。
    //   ・値オブジェクト（= record）で持ち、送信経路・端末欄・画面の間を「読める事実」のひと塊のまま渡す
    //     ——日時（At）は Now プロパティで読まない。
    public sealed record DiagSelfReport
    {
        /// <summary>
        /// Required, so every initializer must set it; each branch of Of does.
        /// </summary>
        public required DiagSelfStatus Status { get; init; }

        /// <summary>完了票の ref（Done でなければ null）。</summary>
        public string? Ref { get; init; }

        /// <summary>pos 断片の送信結果（送信結果の語彙を素のまま）。断片が無ければ null。</summary>
        public string? PosStatus { get; init; }

        /// <summary>この送信で bridge の取り込みが要求されたか。</summary>
        public bool BridgeRequested { get; init; }

        /// <summary>bridge 断片の送信結果。断片を送らなかったら null。</summary>
        public string? BridgeStatus { get; init; }

        /// <summary>ref が完了まで確証したか。Done 以外は false。</summary>
        public bool Completed { get; init; }

        /// <summary>失敗の分類コード（pos が送れていなければ DiagReasons.CodeOf の結果、想定外の結果は "error"）。
        /// 成功なら null。</summary>
        public string? FailureCode { get; init; }

        /// <summary>失敗時の HTTP 状態（0 なし）。</summary>
        public int HttpStatus { get; init; }

        /// <summary>Retry-After（秒）。無ければ null。</summary>
        public int? RetryAfterSec { get; init; }

        /// <summary>送った先のホスト名（読めなければ null）。</summary>
        public string? ApiHost { get; init; }

        /// <summary>送った日時（呼び側が値で渡す）。</summary>
        public DateTimeOffset At { get; init; }

        /// <summary>分類（殻の語彙）。</summary>
        public DiagReasonKind FailureKind => Classify(FailureCode, HttpStatus);

        /// <summary>文字列から送信先ホスト名を取る（不正なら null）。完全 URL ではなくホスト名までを事実として残す。</summary>
        public static string? HostOf(string? apiBase)
        {
            // A null base becomes null after ?. and fails TryCreate. A base without a scheme is
            // not absolute and fails too. The length check drops absolute URIs whose host is
            // empty, so only the host name survives, without port or path.
            if (Uri.TryCreate(apiBase?.Trim(), UriKind.Absolute, out var uri) && uri.Host.Length > 0)
                return uri.Host;
            return null;
        }

        /// <summary>DiagSendOutcome から読める事実の行へ。失敗の分類は DiagReasons。</summary>
        public static DiagSelfReport Of(DiagSendOutcome outcome, bool bridgeRequested, string? apiBase, DateTimeOffset at)
        {
            // Computed once before the switch so every branch, including the default, records the
            // host.
            var host = HostOf(apiBase);
            switch (outcome)
            {
                case DiagSendOutcome.Done done:
                    var bridge = done.BridgeStatus;
                    // bridge を要求したのに bridge が送れず、分類のつく結果なら一部だけ送れた扱い。
                    var partial = bridgeRequested && bridge != null && bridge !=
                        "sent" && DiagReasons.Classify(bridge, 0) != DiagReasonKind.Unknown;
                    // Trace: pos not sent gives Failed whatever the bridge did. Pos sent with the
                    // partial condition gives Partial, otherwise Sent. So a bridge result that
                    // classifies as Unknown still leaves Sent.
                    var posSent = done.PosSent;
                    // An empty Ref becomes null. PosStatus and the failure code read the same
                    // "pos" entry; with no entry, the code is CodeOf("error"). HttpStatus is kept
                    // only on failure, and RetryAfterSec stays null in this branch.
                    return new DiagSelfReport
                    {
                        Status = posSent
                            ? (partial ? DiagSelfStatus.Partial : DiagSelfStatus.Sent)
                            : DiagSelfStatus.Failed,
                        Ref = string.IsNullOrEmpty(done.Ref) ? null : done.Ref,
                        PosStatus = done.Parts.TryGetValue("pos", out var pos) ? pos : null,
                        BridgeRequested = bridgeRequested,
                        BridgeStatus = bridge,
                        Completed = done.Completed,
                        FailureCode = posSent ? null : DiagReasons.CodeOf(done.Parts.TryGetValue("pos", out var posFail) ? posFail : "error"),
                        HttpStatus = posSent ? 0 : done.PosHttpStatus,
                        ApiHost = host,
                        At = at,
                    };
                // A whole-send failure has no ref, part statuses or completion. The code still
                // goes through CodeOf, while the HTTP status and Retry-After are copied unchanged.
                case DiagSendOutcome.Failed failed:
                    return new DiagSelfReport
                    {
                        Status = DiagSelfStatus.Failed,
                        BridgeRequested = bridgeRequested,
                        FailureCode = DiagReasons.CodeOf(failed.Code),
                        HttpStatus = failed.Status,
                        RetryAfterSec = failed.RetryAfterSec,
                        ApiHost = host,
                        At = at,
                    };
                // Here "error" is set directly, not through CodeOf, and HttpStatus stays 0.
                default:
                    // 想定外の結果は失敗（コード "error"）として記録する。
                    return new DiagSelfReport
                    {
                        Status = DiagSelfStatus.Failed,
                        BridgeRequested = bridgeRequested,
                        FailureCode = "error",
                        ApiHost = host,
                        At = at,
                    };
            }
        }

        /// <summary>端末の送信履歴の記録用の値。status は語彙どおり小文字で持つ。
        /// bridge は要求なしなら not_requested、要求したが結果が無ければ none。</summary>
        public IReadOnlyDictionary<string, object> LogData()
        {
            // Keys compare ordinally, and null values stay as keys rather than being dropped. The
            // enum name is lowercased, so Partial logs "partial". When the bridge was not
            // requested, "not_requested" wins even if BridgeStatus is set. An HTTP status of 0 is
            // logged as null.
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["status"] = Status.ToString().ToLowerInvariant(),
                ["ref"] = Ref,
                ["pos"] = PosStatus,
                ["bridge"] = BridgeRequested ? (BridgeStatus ?? "none") : "not_requested",
                ["completed"] = Completed,
                ["code"] = FailureCode,
                ["http"] = HttpStatus == 0 ? null : HttpStatus,
                ["retryAfterSec"] = RetryAfterSec,
                ["host"] = ApiHost,
            };
        }
    }
}

namespace Garvora.Tsd.Picking;

/// <summary>Pick 调度器对"扫描处理管线"的唯一语言。
/// StageHandler 只翻译物理事件 → 这些纯数据，调度/显示/上报只消费它们。</summary>
public abstract record PickMsg
{
    /// <summary>
    /// The private constructor keeps the set closed: only the nested records can derive from
    /// PickMsg, so a switch over these cases sees every message that can exist.
    /// </summary>
    private PickMsg() { }

    // ---- 采集结果 ----
    public sealed record Collected(string Name, double Qty) : PickMsg;   // 扫到可登记的条码
    public sealed record Checked(string Name) : PickMsg;                 // 良品质检通过
    public sealed record Rejected(string Code) : PickMsg;                // 不良/未包装，丢弃计数

    // ---- 库内校验 ----
    public sealed record NotInList(string Name) : PickMsg;               // 不在该订单需求材料
    public sealed record AlreadyCollected(string Name) : PickMsg;        // 本订单已扫过该物料
    public sealed record NotCollected(string Name) : PickMsg;            // 未采（上料模式）

    // ---- 贮位 / QC ----
    public sealed record CellSet(string Cell) : PickMsg;                 // QC 模式：贮位已设置
    public sealed record CellWrong(string Need) : PickMsg;               // 未到规定 QC 贮位
    /// <summary>
    /// CellRequired has no payload; the cell to declare is only reported by CellWrong through Need.
    /// </summary>
    public sealed record CellRequired : PickMsg;                         // 需先声明 QC 贮位
    /// <summary>
    /// PlaceNo is a plain int and nothing here bounds it, so consumers check its range themselves.
    /// </summary>
    public sealed record PlaceSet(int PlaceNo) : PickMsg;                // 完工放台已设

    // ---- 分类（退料等）----
    public sealed record OtherList : PickMsg;                            // 不在本单/本批 → 记待处理

    // ---- 世界/流控 ----
    public sealed record Unknown(string Code) : PickMsg;                 // "我"不识别的可扫入主体（写入当前单的待报列）
    /// <summary>
    /// Blocked carries a reason string, while the other flow messages carry no data, so consumers
    /// must not assume a Blocked has an empty reason.
    /// </summary>
    public sealed record Blocked(string Reason) : PickMsg;               // 当前状态一切不接受 = 引脚高（下水友好）

    // ---- 代领 ----
    public sealed record SubstituteArmed(string Name) : PickMsg;         // 已扫入并预约（代领备妥）
    public sealed record SubstituteSent(string Name) : PickMsg;          // 预约已登记（代领完成）

    // ---- 回执 ----
    public sealed record ShortSent : PickMsg;                            // 欠料单已登记
    public sealed record Undone : PickMsg;                               // 上一条采集已撤销
    public sealed record NothingToUndo : PickMsg;                        // 无可撤销（下水友好）

    // ---- 运行时 ----
    public sealed record NeedNetwork : PickMsg;                          // 需先到「设置」设定设备号（C2）
    public sealed record WaitQueue : PickMsg;                            // 已进等待队列（C1）
    public sealed record HandedOver : PickMsg;                           // 待处理已转待上扳头（C3）
    public sealed record Resolved : PickMsg;                             // 某放台已清空（C4）
    public sealed record CheckByOther : PickMsg;                         // 去别的线验证（C5）
    /// <summary>
    /// Failed carries a code string, separate from Rejected and Unknown, so a handler can tell a
    /// general failure apart from a scan result.
    /// </summary>
    public sealed record Failed(string Code) : PickMsg;                  // 通用失败码（备用）
}

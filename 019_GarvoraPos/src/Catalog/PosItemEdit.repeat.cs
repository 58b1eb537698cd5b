using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Pos.Money;

namespace Garvora.Pos.Catalog;

/// <summary>重命名/改价的结果。</summary>
public abstract record ItemEditOutcome
{
    /// <summary>缺工牌（屏显口令输入弹窗）。</summary>
    public sealed record PinRequired : ItemEditOutcome;

    /// <summary>工牌错（弹窗原地停留重输）。</summary>
    public sealed record PinRejected : ItemEditOutcome;

    /// <summary>工牌对但没权限（区别于错口令）。</summary>
    public sealed record PinNoRight : ItemEditOutcome;

    /// <summary>权限不足/跨 owner。</summary>
    public sealed record Forbidden : ItemEditOutcome;

    /// <summary>条目不存在/已下架。</summary>
    public sealed record NotFound : ItemEditOutcome;

    /// <summary>空名/未变更/价格非法等参数拒绝。</summary>
    public sealed record Refused(string Reason) : ItemEditOutcome;

    /// <summary>网络/服务器错。</summary>
    public sealed record Failed : ItemEditOutcome;

    /// <summary>preview 成功：双流 + 母店口令判定。</summary>
    public sealed record Form(ItemEditForm Data) : ItemEditOutcome;

    /// <summary>save 成功：Changes 中文确认回显。</summary>
    public sealed record Saved(string Name, double Price, IReadOnlyList<string> Changes) : ItemEditOutcome;

    /// <summary>是否需 POS 侧弹窗转口令。</summary>
    public bool NeedsPin => this is PinRequired or PinRejected or PinNoRight;
}


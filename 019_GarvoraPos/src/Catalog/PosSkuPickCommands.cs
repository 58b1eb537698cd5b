/*
 * Defines the one command rule for changing a line's SKU. The rule returns no state unless an
 * order is being taken and the SKU screen fact is present. Otherwise the command is enabled only
 * when WhyOff finds no missing fact. WhyOff checks target, matrix and editable in that order, so a
 * line lacking both a matrix and editability reports NoMatrix.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>
/// 改档位命令的可用性规则。
/// </summary>
public static class PosSkuPickCommands
{
    /// <summary>
    /// 点单中且在 SKU 屏上时给出命令状态；光标行、矩阵和可编辑都满足时可用。
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[] { new PosCommandRule(PosSkuPick.CommandId, c =>
        {
            if (!c.Taking || !c.Has(Facts.Screen)) return null;
            return new PosCommandState(PosSkuPick.CommandId, WhyOff(c) == Why.None, 0);
        }) };

    /// <summary>命令上下文里的事实键。</summary>
    public static class Facts
    {
        public const string Screen = "sku.screen";
        public const string Target = "sku.target";        // 光标在某一行
        public const string Matrix = "sku.matrix";        // LiveVariants 非空
        public const string Editable = "sku.editable";    // LineEditable（含锁）
    }

    /// <summary>关闭原因。</summary>
    public enum Why { None, NoTarget, NoMatrix, Locked }

    /// <summary>按顺序检查光标行、矩阵、可编辑，给出第一个不满足的原因。</summary>
    public static Why WhyOff(PosCommandContext c) =>
        !c.Has(Facts.Target) ? Why.NoTarget : !c.Has(Facts.Matrix) ? Why.NoMatrix : !c.Has(Facts.Editable) ? Why.Locked : Why.None;
}

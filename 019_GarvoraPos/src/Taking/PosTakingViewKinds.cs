namespace Garvora.Pos.Taking;

/// <summary>What a tap on the table grid does: open the busy table's bill, or select a free table.</summary>
public enum PosTablePickKind { Select, OpenBill }

/// <summary>How the table picker shows the tables: the hall scheme or a plain list.</summary>
public enum PosTablePickView { Scheme, List }

/// <summary>The sent mark of a ticket line: none, sent (still editable), or locked.</summary>
public enum PosSentLineMark { None, Sent, Locked }

/// <summary>How a tight ticket row draws: not tight, selected, locked, or with its quantity chip.</summary>
public enum PosLineTightView { Off, Selected, Locked, Chip }

/// <summary>The entries of a ticket line's More menu, in menu order.</summary>
public enum PosLineMoreItem { Info, PrepAhead, Workflow, Discount, DiscountRemove, Note }

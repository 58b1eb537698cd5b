namespace Garvora.Pos.Data;

/// <summary>Что показывать на точке: состояние и отметка блокировки или вывода из обслуживания.</summary>
public sealed record PosRegisterScreen(PosRegisterState State = PosRegisterState.Active, PosRegisterMark? Mark = null);

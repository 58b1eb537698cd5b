namespace Garvora.Pos.Data
{
    // Wat dit werkstation tonen moet voor zijn eigen stand in het register.
    public sealed record PosRegisterScreen(PosRegisterState State = PosRegisterState.Active, PosRegisterMark? Mark = null);
}

namespace Garvora.Pos.Data;

/// <summary>The enforced working state of a device register.</summary>
public enum PosRegisterState
{
    /// <summary>May work sales offline; heartbeat expected.</summary>
    Active,

    /// <summary>Pending the explicit unlock; no sales, no sync, no reporting.</summary>
    Locked,

    /// <summary>Decommissioned; only the server can restore it.</summary>
    Retired,
}

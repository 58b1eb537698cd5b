namespace Garvora.Core.ScreenLock;

/// <summary>Voie OS de verrou (computer-side). Session = verrou userland UserLockGate (toujours dispo).
/// AssignedAccess = verrou noyau (Secure Boot Restriction cliente). ShellLauncher = session dédiée AnyApp.</summary>
public enum ScreenOsLockMode { None, AssignedAccess, ShellLauncher, Session }

/// <summary>état de la voie bas-niveau (meilleur-effort).</summary>
public enum ScreenHookState { NotTried, Installed, Failed }

/// <summary>état de la tâche de démarrage à l'ouverture (Verrou > enabled, best-effort HKCU Run).</summary>
public enum ScreenStartupTaskState { Disabled, DisabledByUser, Enabled, DisabledByPolicy, EnabledByPolicy }

/// <summary>verdict d'un filtre sur une touche (le Hook l'interprète). Service = passée à Windows.</summary>
public enum ScreenKeyVerdict { Pass, Block, Service }

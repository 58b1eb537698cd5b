using System.Text.Json;

namespace Garvora.Print;

/// Stored print setup of the host.
public interface IPrintSetupStore
{
    /// <summary>
    /// Current snapshot of the setup.
    /// </summary>
    PrintSetup State { get; }
    event Action<PrintSetup>? Changed;

    /// <summary>
    /// Changes go through a function from old to new setup.
    /// </summary>
    void Update(Func<PrintSetup, PrintSetup> fn);
}

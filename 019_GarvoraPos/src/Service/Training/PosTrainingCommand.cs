using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.Training;

/// The toggle-training command.
/// </summary>
public static class PosTrainingCommand
{
    public const string Id = "trainingToggle";

    public static class Facts
    {
        // True while training runs. The only bridge input the command needs.
        public const string On = "training.on";
    }

    /// While training is on and commands are being taken, the toggle is enabled only
    /// with a bound location; otherwise this rule does not apply.
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(Id, c =>
        {
            // Returns null while training is off or commands are not being taken, so this rule
            // does not apply then.
            if (!c.Has(Facts.On) || !c.Taking) return null;
            // Enabled exactly when a location is bound; turning training off needs no other
            // condition.
            return new PosCommandState(Id, c.HasLocation, 0);
        }),
    ];
}

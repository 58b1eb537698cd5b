namespace Garvora.Sync;

/// <summary>A command could not be captured or replayed because its recorded input was
/// unusable or incompatible with the current replay.</summary>
public sealed class CommandInputException : Exception
{
    /// <summary>Creates a command input failure.</summary>
    public CommandInputException(string message) : base(message) { }
}

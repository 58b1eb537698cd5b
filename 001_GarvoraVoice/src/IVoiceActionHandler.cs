/*
 * Contract for code that carries out a voice command; by default, Present returns the command
 * unchanged.
 */
namespace Garvora.Voice;

using System.Threading;
using System.Threading.Tasks;

public interface IVoiceActionHandler
{
    VoiceCommand Present(VoiceCommand command) => command;

    Task<VoiceOutcome> HandleAsync(VoiceCommand command, CancellationToken ct = default);
}

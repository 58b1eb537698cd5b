using Garvora.Auth;
using Garvora.Tests.Auth;
using Garvora.Voice;

namespace Garvora.Tests.Voice;

/// <summary>What the host app hands the session: its menu and page and its action handler; the sign-in is
/// the owner's session on moto's Cognito (<see cref="AuthRig"/>, through <see cref="SessionVoiceAuth"/>) and the
/// backend stand-in answers. Typed input only, so the recognizer (a device) hears nothing.</summary>
internal sealed class VoiceHost : IVoiceContextProvider, IVoiceActionHandler, IVoiceSpeechEngine, IAsyncDisposable
{
    private AuthRig _rig = null!;
    private AuthServices _owner = null!;
    public readonly List<VoiceCommand> Presented = [];
    public readonly List<VoiceCommand> Handled = [];

    public static async Task<VoiceHost> StartAsync()
    {
        var host = new VoiceHost { _rig = await AuthRig.StartAsync() };
        host._owner = await host._rig.OwnerAsync();
        return host;
    }

    public VoiceSession Session(out VoiceRepository repo) =>
        new(this, this, repo = new VoiceRepository(new SessionVoiceAuth(_owner.Sessions), _rig.Http()), this, new NoOpVoiceSpeaker());

    public ValueTask DisposeAsync() => _rig.DisposeAsync();

    public string Locale() => "en";
    public IReadOnlyList<CategoryCompact> MenuData() =>
    [
        new() { Id = "cat-mains", Name = "Mains", Items = [new() { Id = "item-burger", Name = "Burger", Price = 10 }, new() { Id = "item-soup", Name = "Soup", Price = 6 }] },
    ];
    public IReadOnlyList<LocationCompact> Locations() => [];
    public string CurrentPage() => "menu";
    public string AppContext() => "page=menu";

    public VoiceCommand Present(VoiceCommand command)
    {
        Presented.Add(command);
        return command;
    }

    public Task<VoiceOutcome> HandleAsync(VoiceCommand command, CancellationToken ct = default)
    {
        Handled.Add(command);
        return Task.FromResult<VoiceOutcome>(new VoiceOutcome.Navigated());
    }

    public bool IsRecognitionAvailable() => false;
    public Task StartAsync(string locale, bool preferCloud, IVoiceSpeechListener listener) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public Task CancelAsync() => Task.CompletedTask;
}

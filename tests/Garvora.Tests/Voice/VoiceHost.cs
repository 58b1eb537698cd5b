using Garvora.Voice;

namespace Garvora.Tests.Voice;

/// <summary>What the host app hands the session: its menu and page, its action handler, and its
/// sign-in; the backend stand-in answers. Typed input only, so the recognizer hears nothing.</summary>
internal sealed class VoiceHost : IVoiceContextProvider, IVoiceActionHandler, IVoiceAuth, IVoiceSpeechEngine
{
    private readonly Uri _api;
    public readonly List<VoiceCommand> Presented = [];
    public readonly List<VoiceCommand> Handled = [];

    public VoiceHost(Uri api) => _api = api;

    public VoiceSession Session(out VoiceRepository repo) =>
        new(this, this, repo = new VoiceRepository(this, new HttpClient()), this, new NoOpVoiceSpeaker());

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

    public Task<string> ApiBaseAsync(CancellationToken ct = default) => Task.FromResult(_api.ToString());
    public Task<string> IdTokenAsync(CancellationToken ct = default) => Task.FromResult("test-id-token");

    public bool IsRecognitionAvailable() => false;
    public Task StartAsync(string locale, bool preferCloud, IVoiceSpeechListener listener) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public Task CancelAsync() => Task.CompletedTask;
}

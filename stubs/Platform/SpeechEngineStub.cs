// Stand-in for the speech recognizer behind IVoiceSpeechEngine (on Windows: WindowsSpeechEngine in 013), which can't be
// had here: it offers no recognition, so the assistant takes typed input only, and it hears nothing.
using Garvora.Voice;

namespace Garvora.Platform.Stub;

public sealed class SpeechEngineStub : IVoiceSpeechEngine
{
    public bool IsRecognitionAvailable() => false;
    public Task StartAsync(string locale, bool preferCloud, IVoiceSpeechListener listener) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public Task CancelAsync() => Task.CompletedTask;
}

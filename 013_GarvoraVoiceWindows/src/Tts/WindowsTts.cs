using Garvora.Talk.Audio;
using Garvora.Talk.Speech;
using Garvora.Voice.Windows.Audio;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace Garvora.Voice.Windows.Tts;

/// <summary>The Windows voice (WinRT <see cref="SpeechSynthesizer"/>): speaks the assistant's replies and is
/// the consultant's system speech engine. It speaks a language only when a voice for it is installed.</summary>
public sealed class WindowsTts : IVoiceSpeaker, ITtsEngine
{
    private readonly ClipPlayer _player = new();

    public bool IsEnabled { get; private set; } = true;
    public string Id => "windows-tts";
    public EngineKind Kind => EngineKind.Local;

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        if (!enabled) Stop();
    }

    /// <summary>Returns when the phrase has been said, or stopped; silent while muted or without a voice.</summary>
    public async Task SpeakAsync(string text, string locale, float volume = 1f)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(text)) return;
        if (await WavAsync(text, locale, default) is { } wav)
            await _player.PlayAsync(wav, "audio/wav", volume, default);
    }

    public void Stop() => _player.Stop();

    public void Shutdown() => _player.Close();

    public Task<bool> CanSpeakAsync(string lang) => Task.FromResult(VoiceFor(lang) is not null);

    public async Task<TalkAudio?> SynthesizeAsync(SpeakItem item, CancellationToken ct = default) =>
        await WavAsync(item.Text, item.Lang, ct) is { } wav ? new TalkAudio(wav, "audio/wav") : null;

    /// <summary>A voice for the exact tag (<c>ru-RU</c>), else one for its language (<c>ru</c>).</summary>
    private static VoiceInformation? VoiceFor(string locale)
    {
        var tag = VoiceConstants.Bcp47(locale);
        var lang = tag.Split('-', '_')[0];
        try
        {
            return SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Language.Equals(tag, StringComparison.OrdinalIgnoreCase))
                ?? SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Language.Split('-')[0].Equals(lang, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception) { return null; } // speech runtime missing (Server Core, N editions)
    }

    private static async Task<byte[]?> WavAsync(string text, string locale, CancellationToken ct)
    {
        if (VoiceFor(locale) is not { } voice) return null;
        using var synth = new SpeechSynthesizer { Voice = voice };
        using var stream = await synth.SynthesizeTextToStreamAsync(text).AsTask(ct);
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size).AsTask(ct);
        var bytes = new byte[stream.Size];
        reader.ReadBytes(bytes);
        return bytes;
    }
}

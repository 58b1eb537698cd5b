/*
 * Chooses per language between an on-device and a cloud engine for both speech-to-text and
 * text-to-speech. The on-device STT engine is used only when the language is not in the cloud STT
 * locale set and the platform reports support. The system TTS engine is used when it can speak the
 * language, otherwise the server mp3 player.
 */
using Garvora.Talk.Audio;
using Garvora.Voice;

namespace Garvora.Talk.Speech;

public sealed class DefaultEngineRouter : IEngineRouter
{
    /// <summary>
    /// The on-device recognizer and the cloud engine that sends endpointed audio clips; SttAsync
    /// returns one of these two.
    /// </summary>
    private readonly ISpeechEngine _platform, _serverClip;
    private readonly ITtsEngine _system, _serverMp3;
    public DefaultEngineRouter(ISpeechEngine platform, ISpeechEngine serverClip, ITtsEngine system, ITtsEngine serverMp3)
    { _platform = platform; _serverClip = serverClip; _system = system; _serverMp3 = serverMp3; }

    // lang 属于云线支持的 locale 时走服务端；否则问平台是否支持，不支持也走服务端
    public async Task<ISpeechEngine> SttAsync(string lang)
        => VoiceConstants.CloudSttLocales.Contains(lang) || !await _platform.SupportsAsync(lang).ConfigureAwait(false)
            ? _serverClip : _platform;
    // 系统引擎能读该语言就用它，否则读服务端送来的 mp3
    public async Task<ITtsEngine> TtsAsync(string lang)
        => await _system.CanSpeakAsync(lang).ConfigureAwait(false) ? _system : _serverMp3;
    // 路由结果直接取自 SttAsync 的决策，不另写一份优先级
    public async Task<SttRoute> SttRouteAsync(string lang)
        => (await SttAsync(lang).ConfigureAwait(false)).Kind == EngineKind.Local ? SttRoute.Local : SttRoute.Cloud;
}

/*
 * Detects one utterance in a stream of fixed-length PCM frames by energy alone. Each Push advances
 * a clock by one frame, measures the frame level in dBFS and returns a verdict. Frames within the
 * first 200 ms only average the noise floor; after that, three loud frames in a row start speech,
 * and trailing silence or total length ends it. Nothing resets the counters, so each instance
 * serves a single utterance.
 */
namespace Garvora.Talk.Speech;

/// <summary>能量端点切句：信号级判话毕。
/// 头部 200ms 校准环境底噪；句首要求连续 3 帧高于阈值（底噪 +10dB，至少 −45 dBFS）才触发。</summary>
public sealed class EnergyEndpointer
{
    public enum Verdict { Waiting, Speech, Ended, MaxLength, NoSpeech }

    private readonly int _endSilenceMs, _maxUtteranceMs, _startTimeoutMs, _frameMs;
    private const int CalibrationMs = 200;

    public EnergyEndpointer(int endSilenceMs, int maxUtteranceMs, int startTimeoutMs, int frameMs = 20)
    { _endSilenceMs = endSilenceMs; _maxUtteranceMs = maxUtteranceMs; _startTimeoutMs = startTimeoutMs; _frameMs = frameMs; }

    private int _t, _floorN, _above, _silentMs, _speechMs;
    private double _floorSum;
    public bool SpeechStarted { get; private set; }

    public Verdict Push(short[] samples)
    {
        _t += _frameMs;
        var db = Dbfs(samples);
        if (!SpeechStarted && _t <= CalibrationMs) { _floorSum += db; _floorN++; return Verdict.Waiting; }
        // The −60 default applies only when calibration saw no frame, for example when frameMs
        // exceeds 200.
        var floor = _floorN > 0 ? _floorSum / _floorN : -60;
        // With a floor of −58 dB the threshold is clamped to −45; with a floor of −30 it becomes
        // −20.
        var threshold = Math.Max(floor + 10, -45);
        var above = db > threshold;

        if (!SpeechStarted)
        {
            _above = above ? _above + 1 : 0;
            // Speech time starts at the three triggering frames, 60 ms at the default 20 ms frame.
            if (_above >= 3) { SpeechStarted = true; _speechMs = _above * _frameMs; return Verdict.Speech; }
            return _t >= _startTimeoutMs ? Verdict.NoSpeech : Verdict.Waiting;
        }
        _speechMs += _frameMs;
        _silentMs = above ? 0 : _silentMs + _frameMs;
        if (_silentMs >= _endSilenceMs) return Verdict.Ended;
        return _speechMs >= _maxUtteranceMs ? Verdict.MaxLength : Verdict.Speech;
    }

    internal static double Dbfs(short[] s)
    {
        if (s.Length == 0) return -100;
        double sum = 0; foreach (var x in s) sum += (double)x * x;
        var rms = Math.Sqrt(sum / s.Length);
        return rms < 1 ? -100 : 20 * Math.Log10(rms / 32768.0);
    }
}

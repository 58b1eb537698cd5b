namespace Garvora.Pos.Display;

/// <summary>
/// 손님 화면 미디어 요청의 상태코드 + 바이트 스트림 + 시작 오프셋.
/// </summary>
public sealed record CustomerScreenHttpBody(int Status, System.IO.Stream Body, long Offset);

/// <summary>
/// 손님 화면 미디어 GET이 <b>404·410(Gone)</b>을 돌려준 것을 뜻한다
/// — 스토어가 미디어 URL을 회전해 옛 URL의 파일이 사라진 상태.
/// </summary>
public sealed class CustomerScreenMediaGoneException(int status)
    : Exception($"Customer-screen media gone ({status}) — stale URL after rotation")
{
    /// <summary>원본 상태(404/410).</summary>
    public int Status { get; } = status;
}

namespace Garvora.Scan.Camera;

/// <summary>프리뷰 프레임(가이드 박스) 정규화 좌표(부록 C-3) — 0..1, 왼쪽 위 원점, 멀티뷰 공통 좌표계(뷰어도 같은 좌표를 씀).</summary>
public sealed record FrameBox(float Left, float Top, float Right, float Bottom)
{
    /// <summary>
    /// Centre of the box in the same normalised space, for example Left 0.2 and Right 0.6 give Cx
    /// 0.4. This is not clamped, so it stays inside 0..1 only when both edges do.
    /// </summary>
    public float Cx => (Left + Right) / 2;
    /// <summary>
    /// Same midpoint rule on the vertical axis, with y growing downward from the top-left origin,
    /// so Top 0.1 and Bottom 0.5 give Cy 0.3.
    /// </summary>
    public float Cy => (Top + Bottom) / 2;
}

/// <summary>프레임 단위 인식 한 건 — Pass1 `onCode` 단건 신호(부록 C-3, 불변식 §9). <c>Symbology</c>는 우선권·순환 코드 검출(§4/불변식 §16)의 재료.</summary>
public sealed record FrameCode(string Raw, Garvora.Scan.Classify.ScanSymbology? Symbology, FrameBox Box);

/// <summary>프레임 스무딩 이후의 오버레이 신호 — Pass2 `onOverlay` 상태머신 출력(안정 인식 시점의 state 값 스냅샷, 부록 C-3). <c>Box</c>는 멀티뷰의 타겟 누수 방지(`data-scan-anchor`) 재료. state는 <c>scan-state-machine.ts</c>의 <c>ScanState</c>와 문자열 값이 동일(네이티브/웹 동형).</summary>
public sealed record OverlayCode(string Raw, FrameBox Box, OverlayState State);

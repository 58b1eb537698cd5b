using System.Globalization;

namespace Garvora.Scan.Classify;

/// <summary>
/// 스캔 계약 (계획서 부록 D, 불변식 §3/§4) — 네이티브 앱이 없을 때 같은 <c>@garvora/scan</c> 이
/// 돌리는 단일 출처. 결정론·무상태: 같은 입력 → 같은 분류. WebF bridge
/// <c>packages/garvora-scan/src/index.ts</c> 와 의미·값이 1:1 다르면 깨진 것 (OQ-C).
/// </summary>
public sealed record ScanClassifyOptions
{
    /// <summary>장치 소스. null 이면 장치 무관(HID는 계약 밖이지만 명시하지 않게) = DeviceUnknown 으로 남김.</summary>
    public ScanSource? Source { get; init; }

    /// <summary>저울 접두어. null → <c>["20".."29"]</c> (부록 D-C). 빈 배열 = 저울 바코드 없음.</summary>
    public IReadOnlyList<string>? WeightPrefixes { get; init; }

    /// <summary>저울 페이로드 해석 모드. null → <c>"auto"</c> (부록 D-B).</summary>
    public WeightBarcodeMode? WeightMode { get; init; }

    /// <summary>셀 접두어 (기본 없음, proposal2 D안, 부록 D-D).</summary>
    public IReadOnlyList<string>? CellPrefixes { get; init; }

    /// <summary>GS 대체 문자열 (부록 D-A).</summary>
    public IReadOnlyList<string>? GsSubstitutes { get; init; }

    /// <summary>사용자 스캐너 전역 prefix (ZXing/Keystroke 계열의 트리거 키 등).</summary>
    public string? ScannerPrefix { get; init; }

    /// <summary>사용자 스캐너 전역 suffix (enter 등).</summary>
    public string? ScannerSuffix { get; init; }

    /// <summary>2312/배열 순서 입력에만 적용되는 layout-3-2 보정. null → true. 온라인 EDI/CI-124는 항상 정방향.</summary>
    public bool? LayoutFix { get; init; }

    /// <summary>
    /// Shared instance with every option null, so each field takes its documented fallback:
    /// prefixes 20 to 29, auto weight mode, no cell prefixes and layout fix on. Because the record
    /// has init-only properties, callers cannot change this shared value in place; a variant made
    /// with `with` is a new instance.
    /// </summary>
    public static readonly ScanClassifyOptions Default = new();
}

/// <summary>스캐너가 보낸 키보드 키 이벤트(HID 조립기 입력, 부록 C-2, 불변식 §8). <c>Key</c>는 W3C <c>KeyboardEvent.key</c> 형식(Enter·Tab·문자), <c>Code</c>는 <c>KeyboardEvent.code</c>(예 <c>Numpad3</c>) — 배열판 버튼↔숫자 패드 키 매핑의 안정 식별자. Android <c>KeyEvent</c>는 닫힌 enum이라 <c>SCAN_KEY_*</c> 코드가 원천.</summary>
public sealed record HidKey(string Key, string? Code = null, bool Ctrl = false, bool Shift = false, bool Alt = false);

/// <summary>키보드 키 이벤트 → 바코드 원문 조립기(HID) 옵션(부록 C-2 / Q2~Q5). 기본값은 네이티브 <c>@garvora/native-scan-plugin</c>의 키 맵과 동일한 하드코딩(무선 배열판 기종마다 키 코드가 달라 HID로는 설정 못 하고 조립기에서 흡수, 불변식 §8).</summary>
public sealed record HidAssembleOptions
{
    /// <summary>GS(0x1D) 역할을 하는 키(W3C <c>KeyboardEvent.key</c> 값). null/빈 배열 → <c>["Escape"]</c>(행 구분). 예: 배열판의 백스페이스.</summary>
    public IReadOnlyList<string>? HidGsKeys { get; init; }

    /// <summary>탭(<c>KeyboardEvent.key</c> <c>"Tab"</c>)을 GS로 보는지 — null → <c>false</c>(탭=필드 구분자). "입력 순서를 탭으로 설정" 무선 배열판 프로필을 위한 전용 토글(Q5: EDI 파서는 탭을 볼 줄 모름 — 소비자가 켜야 함).</summary>
    public bool? HidTabIsGs { get; init; }
}

/// <summary>스캔 계약 상수(순수 도메인, 계획서 부록 D).</summary>
public static class ScanContract
{
    /// <summary>원본 GS 문자(<c>\x1d</c>). 장치가 이를 못 보내는 경우 <see cref="DefaultGsSubstitutes"/> 로 대체.</summary>
    public const char Gs = '\x1d';

    /// <summary>
    /// 장치가 GS(<c>\x1d</c>)를 보내지 못할 때의 대체 문자열(부록 D-A): <c>␝</c> · <c>&lt;GS></c> · <c>{GS}</c> · <c>^]</c>.
    /// 분류기가 바꿔치기 전에 먼저 본다. 흔한 리더 설정: <c>&lt;GS></c>↔GS, <c>&lt;FNC1></c>↔FNC1.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultGsSubstitutes = ["␝", "<GS>", "{GS}", "^]"];

    /// <summary>저울 접두어 후보 20..29 전체(부록 D-C). <see cref="ScanClassifyOptions.WeightPrefixes"/> null 이면 이 집합이 기본.</summary>
    public static readonly IReadOnlyList<string> WeightPrefixesAll =
        Enumerable.Range(20, 10).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray();
}

using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// 대기 시 손님 화면을 채울 이미지·영상 URL 목록.
/// </summary>
/// <param name="Images">이미지 슬라이드 URL.</param>
/// <param name="Poster">대기 영상의 정지 이미지(없으면 <c>null</c>).</param>
/// <param name="Video">대기 영상 URL(없으면 <c>null</c> — 이미지만 돈다).</param>
/// <param name="Logo">하단 로고 이미지(없으면 <c>null</c>). 캐시 대상에도 들어간다.</param>
public sealed record CustomerScreenIdleSet(
    IReadOnlyList<string> Images,
    string? Poster,
    string? Video,
    string? Logo)
{
    /// <summary>이미지도 없고 영상도 없는 집합.</summary>
    public static readonly CustomerScreenIdleSet Empty = new([], null, null, null);

    /// <summary>
    /// 해소된 대기 화면에서 집합을 뽑는다 — images 모드의 슬라이드는 <see cref="CustomerScreenImage"/>의 <c>Url</c>만(앞의 6장까지),
    /// 영상은 <c>Url</c>+<c>PosterUrl</c>을 꺼낸다. 영상인지는 <b>확장자</b>
    /// (<see cref="CustomerScreenRules.IsVideoPath"/>)가 결정한다.
    /// </summary>
    /// <param name="logoUrl">로고 URL(비었으면 로고 없음).</param>
    /// <param name="hosts">허용 호스트(<see cref="CustomerScreenRules.CleanImageUrl"/>). 기본은 <c>null</c>.</param>
    public static CustomerScreenIdleSet Of(
        CustomerScreenIdle? idle,
        CustomerScreenVideo? video,
        string? logoUrl,
        IReadOnlySet<string>? hosts = null)
    {
        // Only the exact mode "images" yields slides. The cap of six applies before cleaning and
        // de-duplication, so rejected or repeated URLs among the first six still use up slots, and
        // the list can end up with fewer than six.
        var images = idle?.Mode == "images"
            ? idle.Images.Take(CustomerScreenCatalog.IdleImagesMax)
                .Select(i => CustomerScreenRules.CleanImageUrl(i.Url, hosts)).OfType<string>().Distinct().ToList()
            : [];

        string? videoUrl = null;
        string? videoPoster = null;
        if (video is not null)
        {
            var url = CustomerScreenRules.CleanImageUrl(video.Url, hosts);
            // A URL that passes cleaning but has no video extension is treated as no video.
            videoUrl = url is not null && CustomerScreenRules.IsVideoPath(url) ? url : null;
            // The poster is cleaned on its own, so it can be kept even when the video is dropped.
            videoPoster = video.PosterUrl is { } poster ? CustomerScreenRules.CleanImageUrl(poster, hosts) : null;
        }

        // A blank or whitespace-only logo URL means no logo, and it is never passed to cleaning.
        var logo = string.IsNullOrWhiteSpace(logoUrl) ? null : CustomerScreenRules.CleanImageUrl(logoUrl, hosts);

        return new(images, videoPoster, videoUrl, logo);
    }

    /// <summary>받아 두어야 할 파일들 — 이미지 슬라이드·정지 이미지·영상·로고. 빈 칸은 건너뛴다.</summary>
    public IEnumerable<string> Urls()
        => Images.Concat(new[] { Poster, Video, Logo }.OfType<string>());

    /// <summary>
    /// 대기 화면 구성 키 — 각 URL을 <see cref="CustomerScreenImageCache.KeyOf"/>로 바꾼 집합.
    /// </summary>
    public IReadOnlySet<string> Keys()
        => new HashSet<string>(Urls().Select(CustomerScreenImageCache.KeyOf), StringComparer.Ordinal);

    /// <summary>받아 둘 것이 하나도 없는 집합인지.</summary>
    public bool IsEmpty => Images.Count == 0 && Poster is null && Video is null && Logo is null;

    /// <summary>
    /// 집합 <b>값</b>으로 비교 — 이미지 순서까지 같아야 한다.
    /// record의 기본 비교는 슬라이드 <b>목록</b>을 참조 비교하므로 직접 정의한다.
    /// </summary>
    public bool Equals(CustomerScreenIdleSet? other)
        => other is not null
           && Images.SequenceEqual(other.Images)
           && Poster == other.Poster
           && Video == other.Video
           && Logo == other.Logo;

    // Equals를 손대 기본 GetHashCode 계약을 되찾는다.
    public override int GetHashCode() => HashCode.Combine(Images.Count, Poster, Video, Logo);
}

/// <summary>
/// 대기 화면 디스크 캐시를 <b>꺼내 본</b> 결과 — 받은 파일(이미지 슬라이드·정지 이미지·영상·로고)과 그것이 모두 있는지.
/// </summary>
/// <param name="Images">받은 이미지의 로컬 경로.</param>
/// <param name="Poster">받은 정지 이미지의 로컬 경로(없거나 안 받았으면 <c>null</c>).</param>
/// <param name="Video">받은 영상의 로컬 경로(없거나 안 받았으면 <c>null</c>).</param>
/// <param name="Logo">받은 로고 이미지의 로컬 경로(없거나 안 받았으면 <c>null</c>).</param>
/// <param name="Complete">필요한 파일을 <b>모두</b> 받았는지.</param>
public sealed record CustomerScreenIdleFiles(
    IReadOnlyList<string> Images,
    string? Poster,
    string? Video,
    string? Logo,
    bool Complete);

/// <summary>
/// API 원문에서 읽은 손님 화면 원천 — 본문의 <c>customerScreen</c>과 <c>workspaces.{id}.customerScreen</c>.
/// 어느 쪽을 쓰는지는 <see cref="Resolve"/>의 활성 작업 공간이 결정한다.
/// </summary>
public sealed class CustomerScreenSiteSource : IEquatable<CustomerScreenSiteSource>
{
    /// <summary>아무 원천도 없는 값.</summary>
    public static CustomerScreenSiteSource Empty { get; } = new(null, new SortedDictionary<string, string>(StringComparer.Ordinal));

    private readonly string? _root;
    /// <summary>
    /// Declarations are stored as JSON text, so equality compares them as plain strings and every
    /// resolve parses fresh nodes.
    /// </summary>
    private readonly SortedDictionary<string, string> _workspaces;

    private CustomerScreenSiteSource(string? root, SortedDictionary<string, string> workspaces)
    {
        _root = root;
        _workspaces = workspaces;
    }

    /// <summary>원천 중 하나라도 있는지.</summary>
    public bool IsSet => _root is not null || _workspaces.Count > 0;

    /// <summary>원문 한 벌에서 원천을 읽는다(<c>null</c>이거나 원천이 없으면 <see cref="Empty"/>).</summary>
    public static CustomerScreenSiteSource Read(JsonObject? root)
    {
        if (root is null) return Empty;
        var own = root["customerScreen"] as JsonObject;
        var ws = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Only workspaces whose customerScreen is a JSON object are kept. Other entries are
        // skipped without error.
        if (root["workspaces"] is JsonObject workspaces)
            foreach (var (id, node) in workspaces)
                if ((node as JsonObject)?["customerScreen"] is JsonObject purpose)
                    ws[id] = purpose.ToJsonString();
        // When neither the root nor any workspace has a declaration, the shared Empty is returned
        // and IsSet stays false.
        return own is null && ws.Count == 0 ? Empty : new(own?.ToJsonString(), ws);
    }

    /// <summary>
    /// 활성 작업 공간의 선언을 붙여 해소한다 — 공간이 정해지지 않았거나 그 공간의 선언이 없으면 본문 선언만 넘긴다.
    /// 원천이 없으면 <c>None</c>.
    /// </summary>
    /// <param name="activeWorkspaceId">활성 작업 공간 id.</param>
    /// <param name="support">지원 상한(<see cref="CustomerScreenRules.Resolve"/> 참고).</param>
    /// <param name="hosts">허용 호스트(<see cref="CustomerScreenRules.CleanImageUrl"/>).</param>
    public CustomerScreenResolved Resolve(string? activeWorkspaceId, CustomerScreenSupport support,
        IReadOnlySet<string>? hosts = null)
    {
        if (!IsSet) return CustomerScreenResolved.None;
        // This rebuilds a minimal body in the same shape that Read accepted, holding only the root
        // declaration and the active workspace's declaration.
        var root = new JsonObject();
        // A JsonNode can belong to only one parent, so a stored node could not be attached twice.
        // Parsing the text gives a new node on each call.
        if (_root is not null) root["customerScreen"] = JsonNode.Parse(_root);
        // A null or unknown workspace id leaves out the workspaces key, so only the root
        // declaration applies.
        if (activeWorkspaceId is not null && _workspaces.TryGetValue(activeWorkspaceId, out var purpose))
            root["workspaces"] = new JsonObject
            {
                [activeWorkspaceId] = new JsonObject { ["customerScreen"] = JsonNode.Parse(purpose) },
            };
        return CustomerScreenRules.Resolve(root, activeWorkspaceId, support, hosts);
    }

    /// <summary>원천 값 비교 — 본문과 작업 공간별 선언이 모두 같아야 한다.</summary>
    public bool Equals(CustomerScreenSiteSource? other)
        => other is not null && _root == other._root && _workspaces.Count == other._workspaces.Count
                             && _workspaces.All(kv => other._workspaces.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <inheritdoc cref="Equals(CustomerScreenSiteSource)"/>
    public override bool Equals(object? obj) => Equals(obj as CustomerScreenSiteSource);

    /// <summary><see cref="Equals(CustomerScreenSiteSource)"/>와 어긋나지 않는 해시.</summary>
    public override int GetHashCode() => HashCode.Combine(_root, _workspaces.Count);
}

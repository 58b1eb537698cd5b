using System.Globalization;
using Garvora.Core.Platform;

namespace Garvora.Tsd.Lookup;

/// <summary>
/// 수집 상태 로컬 보존(탭 닫힘·크래시에도 생존) — SoT는 서버이지만 수집 중인 건은 단말 것.
/// "범위별 한 파일 덮어쓰기" 규약(앱 규약 — append 금지, tmp→move).
/// </summary>
public sealed class CollectStore(string dir)
{
    public static CollectStore In(AppDataLayout layout) => new(Path.Combine(layout.Root, "tsd", "lookup"));

    /// <summary>
    /// The scope is hashed and its length appended so the file name stays short and free of path
    /// characters, e.g. scope "ab" gives "collect-c21-2.json".
    /// </summary>
    private string File(string scope)
        => Path.Combine(dir, "collect-" + JavaHash(scope).ToString("x", CultureInfo.InvariantCulture) + "-" + scope.Length + ".json");

    // C#의 string.GetHashCode는 실행마다 달라 파일명 키로 부적합 → Java 식 결정적 해시.
    internal static uint JavaHash(string s)
    {
        var h = 0;
        // The unchecked block lets the int wrap on overflow instead of throwing, so the hash stays
        // the same for long scopes.
        foreach (var c in s) unchecked { h = 31 * h + c; }
        return unchecked((uint)h);
    }

    public CollectState Load(string scope)
    {
        try
        {
            var f = File(scope);
            // A missing or unreadable file, or a failure while parsing, yields an empty state
            // instead of an error.
            return CollectState.Parse(System.IO.File.Exists(f) ? System.IO.File.ReadAllText(f) : null);
        }
        catch (Exception) { return new CollectState(); }
    }

    public void Save(string scope, CollectState state)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var f = File(scope);
            var tmp = f + ".tmp";
            // Writing to a temp file and then moving it over the target means a crash mid-write
            // leaves the previous file intact.
            System.IO.File.WriteAllText(tmp, state.ToJson().ToJsonString());
            System.IO.File.Move(tmp, f, overwrite: true);
        }
        catch (Exception) { /* 보존 실패는 치명 아님 */ }
    }
}

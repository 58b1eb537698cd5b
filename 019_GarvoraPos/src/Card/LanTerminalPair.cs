using Garvora.Device.Bridge;

namespace Garvora.Pos.Card;

/// <summary>一台已配對 LAN bridge 的配對資料（配對流程產生，存入 `pos.config` 的 `lanBridges`）。</summary>
/// <param name="Host">綁的網卡 IP（bind 全介面時為 `127.0.0.1`）。</param>
/// <param name="Port">bridge 監聽埠 — LAN bridge 以穩定埠持續服務。</param>
/// <param name="Token">配對 API key（bind `Read+Print+Scan+Terminal`）。</param>
/// <param name="Fingerprint">TLS leaf-cert SHA-256 指紋（hex），baseline 釘憑證用；null = 走系統驗證。</param>
/// <param name="Scopes">配對授權範圍；含 <see cref="TerminalScope"/> 才能刷卡。null = 不能刷卡。</param>
public sealed record LanTerminalPair(string Host, int Port, string Token, string? Fingerprint = null, IReadOnlySet<string>? Scopes = null)
{
    /// <summary>
    /// Charging needs this scope and also a non-null Fingerprint. A pairing that relies on system
    /// TLS validation cannot charge, even with the scope.
    /// </summary>
    public const string TerminalScope = "terminal";

    /// <summary>這把 token 能不能刷卡（terminal 是獨立能力）。</summary>
    public bool CanChargeCard => Fingerprint != null && Scopes?.Contains(TerminalScope) == true;

    /// <summary>跟印表機／掃碼器同一把 token、同一套 pinned TLS，路徑不同。</summary>
    public string BaseUrl => LanHttp.BaseUrl(Host, Port, Fingerprint);
}

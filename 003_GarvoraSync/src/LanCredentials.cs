using System.Security.Cryptography;

namespace Garvora.Sync;

/// <summary>
/// Credenciais do handshake LAN v2.
/// </summary>
public interface ILanV2Credentials
{
    /// <summary>32 bytes SHA-256 do escopo da réplica.</summary>
    byte[] Scope { get; }
    /// <summary>Credencial serializada (AN9).</summary>
    string Certificate { get; }
    /// <summary>Assina os bytes com a chave deste aparelho.</summary>
    byte[] Sign(byte[] data);
    /// <summary>Verifica a credencial apresentada pelo par.</summary>
    LanPeerCheck VerifyPeer(string certificate);

    /// <summary>Observa o carimbo do servidor (AN16) com nonce e RTT. Default no-op.</summary>
    void PeerTime(LanPeerCert peer, string frame, string nonce, long rttMs) { }
}

/// <summary>Resultado da verificação do par: aceito com a credencial ou negado com um código.</summary>
public abstract record LanPeerCheck
{
    /// <summary>
    /// The private constructor limits subtypes to Ok and Denied, which the handshake switches rely
    /// on.
    /// </summary>
    private LanPeerCheck() { }

    public sealed record Ok(LanPeerCert Cert) : LanPeerCheck;

    public sealed record Denied(string Code) : LanPeerCheck;
}

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Sync;

/// <summary>
/// The LAN link's primitives over .NET's own cryptography: SHA-256, HMAC-SHA-256, HKDF and the v1
/// shared-key transcript, proofs and directional session keys.
/// </summary>
public static class LanCrypto
{
    private static readonly byte[] Z = [0x00];

    public static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>A fresh 32-byte handshake nonce.</summary>
    public static byte[] RandomNonce(ILanRandom rnd) => rnd.Bytes(32);

    /// <summary>SHA-256 over the parts in order, with no separators.</summary>
    public static byte[] Sha256(params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var p in parts) h.AppendData(p);
        return h.GetHashAndReset();
    }

    /// <summary>HMAC-SHA-256 under <paramref name="key"/> over the parts in order.</summary>
    public static byte[] Hmac(byte[] key, params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
        foreach (var p in parts) h.AppendData(p);
        return h.GetHashAndReset();
    }

    /// <summary>HKDF-SHA-256 (RFC 5869): <paramref name="length"/> bytes from the input key, salt and info.</summary>
    public static byte[] Hkdf(byte[] ikm, byte[] salt, byte[] info, int length)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, length, salt, info);

    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(data);

    public static bool ConstantTimeEquals(byte[] a, byte[] b) => CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>The v1 transcript: the chosen key id and both nonces.</summary>
    public static byte[] Transcript(string keyId, byte[] nc, byte[] ns)
        => Sha256(Utf8("garvora-lan/v1 transcript"), Z, Utf8(keyId), Z, nc, ns);

    public static byte[] ServerProof(byte[] key, byte[] th) => Hmac(key, Utf8("garvora-lan/v1 server"), th);

    public static byte[] ClientProof(byte[] key, byte[] th) => Hmac(key, Utf8("garvora-lan/v1 client"), th);

    /// <summary>One key a direction, both from the shared key and the transcript.</summary>
    public static (byte[] C2S, byte[] S2C) SessionKeys(byte[] key, byte[] th)
        => (Hkdf(key, th, LanHandshake.AadC2S, 32), Hkdf(key, th, LanHandshake.AadS2C, 32));
}

/// <summary>
/// One direction of a session: AES-256-GCM with a frame counter as nonce. A frame is the 8-byte
/// counter, the ciphertext and the 16-byte tag; a frame whose counter does not advance, or that
/// does not open under this key and associated data, is refused.
/// </summary>
public sealed class LanFrameCipher
{
    private const int CounterSize = 8;
    private const int TagSize = 16;
    private readonly AesGcm _aes;
    private readonly byte[] _aad;
    private readonly object _lock = new();
    private ulong _sendNext;
    private ulong _receiveNext;

    public LanFrameCipher(byte[] key, byte[] aad)
    {
        _aes = new AesGcm(key, TagSize);
        _aad = aad;
    }

    /// <summary>The sealed frame, or null once the counter is spent.</summary>
    public byte[]? Seal(byte[] plain)
    {
        ulong n;
        lock (_lock)
        {
            if (_sendNext == ulong.MaxValue) return null;
            n = _sendNext++;
        }
        var frame = new byte[CounterSize + plain.Length + TagSize];
        BinaryPrimitives.WriteUInt64BigEndian(frame, n);
        _aes.Encrypt(Nonce(n), plain, frame.AsSpan(CounterSize, plain.Length), frame.AsSpan(CounterSize + plain.Length), _aad);
        return frame;
    }

    /// <summary>The plaintext, or null for a frame that is short, replayed or fails to open.</summary>
    public byte[]? Open(byte[] frame)
    {
        if (frame.Length < CounterSize + TagSize) return null;
        ulong n = BinaryPrimitives.ReadUInt64BigEndian(frame);
        var plain = new byte[frame.Length - CounterSize - TagSize];
        lock (_lock)
        {
            if (n < _receiveNext) return null;
            try
            {
                _aes.Decrypt(Nonce(n), frame.AsSpan(CounterSize, plain.Length), frame.AsSpan(CounterSize + plain.Length), plain, _aad);
            }
            catch (CryptographicException) { return null; }
            _receiveNext = n + 1;
        }
        return plain;
    }

    private static byte[] Nonce(ulong n)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), n);
        return nonce;
    }
}

/// <summary>The operating system's random source.</summary>
public sealed class SystemLanRandom : ILanRandom
{
    public static readonly SystemLanRandom Instance = new();

    public byte[] Bytes(int n) => RandomNumberGenerator.GetBytes(n);
}

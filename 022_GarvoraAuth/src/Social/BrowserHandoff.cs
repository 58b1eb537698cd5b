using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvora.Auth.Social;

/// <summary>
/// Приём входа, выполненного в системном браузере: сайт шифрует id_token на открытый ключ окна
/// приложения и отдаёт его окну. Здесь — ключи попытки, <c>state</c> и расшифровка ответа.
///
/// Формат ответа (base64url): <c>ephemeralPoint(65) ‖ nonce(12) ‖ ciphertext ‖ tag(16)</c>.
/// Ключ AES-GCM = SHA256(<c>Info</c> ‖ 0x00 ‖ ECDH-raw ‖ ephemeralPoint ‖ SPKI окна) — привязка к обоим
/// открытым ключам; aad = <c>state</c>.
/// Чистый модуль — без состояния и UI.
/// </summary>
public static class BrowserHandoff
{
    /// <summary>
    /// Changing this string changes every derived key, so both sides must use the same value or no
    /// reply will open.
    /// </summary>
    private const string Info = "garvora-google-handoff/v1";
    private static readonly JsonSerializerOptions PayloadJson =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>Ключи окна: SPKI — для сайта, PKCS#8 — этому же процессу.</summary>
    public sealed record KeyPair(string PrivatePkcs8, string PublicSpki);

    /// <summary>Свежий P-256-ключ на каждую попытку.</summary>
    public static KeyPair NewKeyPair()
    {
        // The pair is exported as text and re-imported in Open, so the same process must keep it
        // until the reply arrives.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new KeyPair(
            B64(ecdh.ExportPkcs8PrivateKey()),
            B64(ecdh.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Случайный <c>state</c> (base64url, 24 символа): путь ответа и AAD.</summary>
    public static string NewState() => B64(RandomNumberGenerator.GetBytes(18));

    /// <summary>Расшифровка ответа на окно. Порча/чужой ключ/просрочка → исключение.</summary>
    /// <exception cref="CryptographicException">Любая причина, по которой ответ непригоден.</exception>
    public static Token Open(KeyPair keys, string state, string sealedBlob, DateTimeOffset now)
    {
        var raw = FromB64(sealedBlob);
        // A reply needs the point, nonce and tag plus at least one ciphertext byte; the minimum
        // usable length is 65 + 12 + 16 + 1 = 94 bytes.
        if (raw.Length <= PointLength + NonceLength + TagLength)
            throw new CryptographicException("reply is too short");
        // The first 65 bytes are an uncompressed P-256 point: a format byte, then 32 bytes of X
        // and 32 bytes of Y.
        var encPub = raw[..PointLength];
        var ourPub = FromB64(keys.PublicSpki);

        using var own = ECDiffieHellman.Create();
        own.ImportPkcs8PrivateKey(FromB64(keys.PrivatePkcs8), out _);
        using var other = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = encPub[1..33], Y = encPub[33..] },
        });
        // A point that is not on the curve fails here or at import and surfaces as a
        // CryptographicException.
        var shared = own.DeriveRawSecretAgreement(other.PublicKey);

        // Hash input order is Info, a zero byte, the shared secret, the ephemeral point, then our
        // SPKI; reordering breaks every reply.
        var salt = new List<byte>();
        salt.AddRange(Encoding.ASCII.GetBytes(Info));
        salt.Add(0);
        salt.AddRange(shared);
        salt.AddRange(encPub);
        salt.AddRange(ourPub);
        var key = SHA256.HashData(salt.ToArray());

        var nonce = raw[PointLength..(PointLength + NonceLength)];
        // The tail holds ciphertext followed by the 16-byte tag, so the slices below take the tag
        // from the end.
        var tagAndCiphertext = raw[(PointLength + NonceLength)..];
        var plain = new byte[tagAndCiphertext.Length - TagLength];
        // The state is the associated data, so a reply opened with a different state fails the tag
        // check.
        using (var gcm = new AesGcm(key, TagLength))
            gcm.Decrypt(nonce, tagAndCiphertext[..^TagLength],
                tagAndCiphertext[^TagLength..], plain, Encoding.ASCII.GetBytes(state));

        // A JSON null becomes an empty payload, which then fails the token check below.
        var payload = JsonSerializer.Deserialize<Payload>(plain, PayloadJson) ?? new Payload();
        // X is in Unix seconds; a reply is still accepted at exactly X and rejected one second
        // later.
        if (now.ToUnixTimeSeconds() > payload.X)
            throw new CryptographicException("the reply has expired");
        if (string.IsNullOrWhiteSpace(payload.T))
            throw new CryptographicException("no token in the reply");
        // A blank name becomes null, while a missing email or provider becomes an empty string.
        return new Token(payload.T, payload.E ?? "", payload.P ?? "",
            string.IsNullOrWhiteSpace(payload.N) ? null : payload.N);
    }

    /// <summary>base64url без <c>=</c>.</summary>
    public static string B64(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // Padding back to a multiple of 4; a 22-character value gets 2 '=' added. Non-base64 input
        // throws FormatException, not CryptographicException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private sealed class Payload
    {
        public string T { get; set; } = "";
        public string? E { get; set; }
        public long X { get; set; }
        public string? P { get; set; }
        public string? N { get; set; }
    }

    /// <summary>ECDH-точка (65) ‖ nonce(12) ‖ 16-байтный тег</summary>
    private const int PointLength = 65, NonceLength = 12, TagLength = 16;

    /// <summary>Расшифрованный ответ: id_token, email, провайдер и имя.</summary>
    public sealed record Token(
        string IdToken, string Email, string Provider, string? Name);
}

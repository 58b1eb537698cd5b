/*
 * Converts ECDSA signatures between DER and the 64-byte fixed r||s layout. DerToJose accepts only
 * a strict form: a short-form SEQUENCE length, exactly two minimal non-negative INTEGERs each in
 * 1..N-1, and no trailing bytes. JoseToDer checks the same range and emits signed big-endian
 * INTEGERs.
 */
using System.Numerics;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// IEEE-1363 (JOSE) ⇄ DER conversion of ECDSA signatures. Failures map to
/// <c>bad_signature_encoding</c>, so a malformed encoding is distinguishable from a
/// well-formed but invalid signature.
/// </summary>
public static class DerJose
{
    public static byte[] DerToJose(ReadOnlySpan<byte> der)
    {
        // Eight bytes is the smallest possible form, a two-byte header plus two three-byte
        // INTEGERs. Only single-byte lengths are allowed, and the length must cover the rest
        // exactly.
        if (der.Length < 8 || der[0] != 0x30 || der[1] != der.Length - 2 || der[1] >= 0x80)
        {
            throw Bad();
        }

        int i = 2;
        byte[] outB = new byte[64];
        for (int k = 0; k < 2; k++)
        {
            int left = der.Length - i;
            if (left < 2 || der[i] != 0x02)
            {
                throw Bad();
            }

            int len = der[i + 1];
            // 33 bytes allows a 32-byte value plus the 0x00 sign byte.
            if (len == 0 || len > 33 || left < 2 + len)
            {
                throw Bad();
            }

            ReadOnlySpan<byte> span = der.Slice(i + 2, len);
            if ((span[0] & 0x80) != 0)
            {
                throw Bad();
            }
            // Rejects a leading 0x00 unless the next byte has its high bit set. For example, 00 7F
            // is non-minimal, while 00 80 is required.
            if (len > 1 && span[0] == 0x00 && (span[1] & 0x80) == 0)
            {
                throw Bad();
            }

            BigInteger v = new(span, isUnsigned: true, isBigEndian: true);
            if (v.Sign == 0 || v >= EcKeys.N)
            {
                throw Bad();
            }
            byte[] raw = v.ToByteArray(isUnsigned: true, isBigEndian: true);
            // Right-aligns the value in its 32-byte half, so a 31-byte r lands at offset 1.
            raw.CopyTo(outB, k * 32 + 32 - raw.Length);
            i += 2 + len;
        }
        if (i != der.Length)
        {
            throw Bad();
        }
        return outB;
    }

    public static byte[] JoseToDer(ReadOnlySpan<byte> jose)
    {
        if (jose.Length != 64)
        {
            throw Bad();
        }
        List<byte> body = [];
        for (int j = 0; j < 2; j++)
        {
            BigInteger v = new(jose.Slice(j * 32, 32), isUnsigned: true, isBigEndian: true);
            if (v.Sign == 0 || v >= EcKeys.N)
            {
                throw Bad();
            }
            // The signed encoding adds a leading 0x00 when the top bit is set, giving 33 bytes.
            // The body is at most 70 bytes, so a single length byte is enough.
            byte[] raw = v.ToByteArray(isUnsigned: false, isBigEndian: true);
            body.Add(0x02);
            body.Add((byte)raw.Length);
            body.AddRange(raw);
        }
        return [0x30, (byte)body.Count, .. body];
    }

    private static AutonomyException Bad()
    {
        return AutonomyException.Of("bad_signature_encoding");
    }
}

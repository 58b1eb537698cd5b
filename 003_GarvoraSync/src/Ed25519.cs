// ── Ed25519 verification ──────────────────────────────────────────
// Pure-.NET Ed25519 verifier (RFC 8032): no native crypto, verification
// runs on BigInteger arithmetic over edwards25519.

using System;
using System.Linq;
using System.Numerics;

namespace Garvora.Sync
{
    /// <summary>
    /// Verifies Ed25519 signatures and derives public keys using BigInteger arithmetic modulo
    /// 2^255-19. Verify and MulBase both decode 32-byte encodings into extended coordinates,
    /// combine points with one addition formula and multiply by scalars with double-and-add. The
    /// base point is decoded lazily on first use, and every intermediate value is reduced into [0,
    /// P) by Mod.
    /// </summary>
    internal static class Ed25519
    {
        // Field prime p = 2^255 - 19, group order l.
        private static readonly BigInteger P = (BigInteger.One << 255) - 19;
        internal static readonly BigInteger L = (BigInteger.One << 252)
            + BigInteger.Parse("27742317777372353535851937790883648493", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// The curve constant d = -121665/121666 mod P, which Decode and Add both use.
        /// </summary>
        private static readonly BigInteger D = Mod(new BigInteger(-121665) * Inv(121666));
        /// <summary>
        /// 2^((P-1)/4) is a square root of -1 mod P, used when Decode's first root candidate is off
        /// by that factor.
        /// </summary>
        private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) >> 2, P);
        private static readonly BigInteger Mask255 = (BigInteger.One << 255) - 1;

        private static BigInteger Mod(BigInteger a)
        {
            var r = BigInteger.Remainder(a, P);
            // Remainder keeps the dividend's sign, so -3 becomes -3 and is shifted up to P-3.
            return r.Sign < 0 ? r + P : r;
        }

        /// <summary>
        /// Fermat inverse a^(P-2) mod P; zero maps to zero rather than throwing.
        /// </summary>
        private static BigInteger Inv(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

        private static bool Bit(BigInteger v, int i) => !((v >> i) & BigInteger.One).IsZero;

        // Little-endian byte[] <-> BigInteger.
        internal static BigInteger FromLe(ReadOnlySpan<byte> b) => new BigInteger(b, isUnsigned: true);

        internal static byte[] ToLe32(BigInteger v)
        {
            var buf = new byte[32];
            v.TryWriteBytes(buf, out _, isUnsigned: true);
            return buf;
        }

        // Extended coordinates (X : Y : Z : T), T = X*Y/Z.
        private readonly record struct Pt(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

        // Base point B (x has positive sign, per RFC 8032 §5.1).
        private static readonly Lazy<Pt> Base = new(() => Decode(ToLe32(Mod(4 * Inv(5)))).Value);

        private static readonly Pt Identity = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);

        private static Pt? Decode(ReadOnlySpan<byte> b)
        {
            if (b.Length != 32) return null;
            var v = FromLe(b);
            var xSign = Bit(v, 255);
            // The low 255 bits hold y and bit 255 holds the parity of x; a y at or above P is a
            // non-canonical encoding and is rejected.
            var y = v & Mask255;
            if (y >= P) return null;

            var y2 = Mod(y * y);
            var u = Mod(y2 - 1);
            // Solves -x^2 + y^2 = 1 + d·x^2·y^2 for x^2.
            var xx = Mod(u * Inv(D * y2 + 1));
            if (xx.IsZero)
            {
                // x = 0 has no odd form, so a set sign bit cannot be valid here.
                if (xSign) return null;
                return new Pt(BigInteger.Zero, y, BigInteger.One, BigInteger.Zero);
            }

            // Because P ≡ 5 mod 8, this power is a square root of either xx or -xx.
            var x = BigInteger.ModPow(xx, (P + 3) >> 3, P);
            if (!Mod(x * x - xx).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - xx).IsZero) return null; // xx was a non-residue
            if (Bit(x, 0) != xSign) x = P - x;
            return new Pt(x, y, BigInteger.One, Mod(x * y));
        }

        private static Pt Add(Pt p, Pt q)
        {
            // Extended-coordinate addition for a = -1; it also holds when p equals q, which lets
            // Mul double with it.
            var A = Mod((p.Y - p.X) * (q.Y - q.X));
            var B = Mod((p.Y + p.X) * (q.Y + q.X));
            var C = Mod(2 * p.T * q.T * D);
            var E = Mod(2 * p.Z * q.Z);
            var F = Mod(B - A);
            var G = Mod(E - C);
            var H = Mod(E + C);
            var I = Mod(B + A);
            return new Pt(Mod(F * G), Mod(H * I), Mod(G * H), Mod(F * I));
        }

        private static Pt Mul(BigInteger s, Pt p)
        {
            var acc = Identity;
            var msg = p;
            var bits = s.GetBitLength();
            // msg holds 2^i·p at step i and is added into acc when bit i of s is set; s = 0
            // returns Identity.
            for (var i = 0; i < bits; i++)
            {
                if (Bit(s, i)) acc = Add(acc, msg);
                msg = Add(msg, msg);
            }
            return acc;
        }

        /// <summary>
        /// Cross-multiplying by Z compares affine x and y without inverting.
        /// </summary>
        private static bool Equal(Pt p, Pt q) =>
            Mod(p.X * q.Z - q.X * p.Z).IsZero && Mod(p.Y * q.Z - q.Y * p.Z).IsZero;

        // Spec-conforming RFC 8032 §5.1.7 verification (cofactorless).
        public static bool Verify(ReadOnlySpan<byte> pub, ReadOnlySpan<byte> msg, ReadOnlySpan<byte> sig)
        {
            if (pub.Length != 32 || sig.Length != 64) return false;
            var S = FromLe(sig[32..]);
            // Only canonical scalars below the group order are accepted.
            if (S >= L) return false;
            var A = Decode(pub);
            var R = Decode(sig[..32]);
            if (A is null || R is null) return false;

            // k = SHA-512(R || A || msg) mod L, hashed over the received bytes.
            var k = BigInteger.Remainder(
                FromLe(System.Security.Cryptography.SHA512.HashData(
                    sig[..32].ToArray().Concat(pub.ToArray()).Concat(msg.ToArray()).ToArray())), L);

            // SB == R + k*A, compared via projective equality.
            return Equal(Mul(S, Base.Value), Add(R.Value, Mul(k, A.Value)));
        }

        /// <summary>Encodes [s]B as a 32-byte little-endian public key (standard Ed25519).</summary>
        internal static byte[] MulBase(BigInteger s)
        {
            var p = Mul(s, Base.Value);
            // The encoding stores affine y and puts x's parity in bit 7 of the last byte, the
            // layout Decode reads.
            var zI = Inv(p.Z);
            BigInteger X = Mod(p.X * zI), Y = Mod(p.Y * zI);
            var buf = ToLe32(Y);
            if (Bit(X, 0)) buf[31] |= 0x80;
            return buf;
        }
    }
}

/*
 * Checks an ECDSA signature over the SHA-256 of a message against a public point given as two
 * coordinates, using big-integer curve arithmetic. Verify validates the inputs and the point,
 * derives two scalars from the hash and signature, and sums two scalar multiplications (Mul, built
 * from Dbl and Add in Jacobian form). Only the final sum is converted back to affine x and
 * compared with r.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace DortaNex;

/// <summary>ECDSA P-256 (secp256r1) verify, implemented with System.Numerics big-integer arithmetic
/// and SHA-256. Verification only (we never sign here).</summary>
internal static class EcVerify
{
    private static readonly BigInteger P = BigInteger.Parse("0ffffffff00000001000000000000000000000000ffffffffffffffffffffffff", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger N = BigInteger.Parse("0ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger A = P - 3;
    private static readonly BigInteger B = BigInteger.Parse("05ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger Gx = BigInteger.Parse("06b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger Gy = BigInteger.Parse("04fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5", System.Globalization.NumberStyles.HexNumber);

    /// <summary>
    /// C# % keeps the dividend's sign, so -5 % 7 is -5; adding m gives 2, keeping every result in
    /// [0, m).
    /// </summary>
    private static BigInteger Mod(BigInteger x, BigInteger m) { var a = x % m; return a.Sign < 0 ? a + m : a; }
    private static BigInteger Inv(BigInteger x, BigInteger m) => BigInteger.ModPow(Mod(x, m), m - 2, m); // m prime (P, N)

    /// <summary>
    /// Stands for the affine point (X/Z², Y/Z³); (0, 1, 0) is the identity throughout.
    /// </summary>
    private record struct J(BigInteger X, BigInteger Y, BigInteger Z); // Jacobian, Z==0 = identity

    private static BigInteger U(byte[] b) => new BigInteger(b, isUnsigned: true, isBigEndian: true);

    private static J Dbl(J p)
    {
        // Doubling a point whose Y is zero gives the identity.
        if (p.Z.IsZero || p.Y.IsZero) return new J(0, 1, 0); // identity
        var y2 = Mod(p.Y * p.Y, P);
        var s = Mod(4 * p.X * y2, P);
        var z2 = Mod(p.Z * p.Z, P);
        // With A equal to -3 mod P, 3X² + AZ⁴ factors as 3(X - Z²)(X + Z²).
        var m = Mod(3 * (p.X - z2) * (p.X + z2), P); // A = P-3: dbl-2001-b trick
        var x3 = Mod(m * m - 2 * s, P);
        var y3 = Mod(m * (s - x3) - 8 * y2 * y2, P);
        var z3 = Mod(2 * p.Y * p.Z, P);
        return new J(x3, y3, z3);
    }

    private static J Add(J p, J q)
    {
        if (p.Z.IsZero) return q;
        if (q.Z.IsZero) return p;
        var z1z1 = Mod(p.Z * p.Z, P);
        var z2z2 = Mod(q.Z * q.Z, P);
        var u1 = Mod(p.X * z2z2, P);
        var u2 = Mod(q.X * z1z1, P);
        var s1 = Mod(p.Y * z2z2 * q.Z, P);
        var s2 = Mod(q.Y * z1z1 * p.Z, P);
        // Equal u values mean equal affine x: differing s means the points are negatives and sum
        // to the identity, while equal s means the same point, where h would be zero, so it
        // doubles instead.
        if (u1 == u2)
        {
            if (s1 != s2) return new J(0, 1, 0);
            return Dbl(p);
        }
        var h = Mod(u2 - u1, P);
        var r = Mod(s2 - s1, P);
        var h2 = Mod(h * h, P);
        var h3 = Mod(h * h2, P);
        var x3 = Mod(r * r - h3 - 2 * u1 * h2, P);
        var y3 = Mod(r * (u1 * h2 - x3) - s1 * h3, P);
        var z3 = Mod(h * p.Z * q.Z, P);
        return new J(x3, y3, z3);
    }

    /// <summary>
    /// Left-to-right double-and-add: for k = 5 (binary 101) r goes P, 2P, 4P, 5P; k = 0 skips the
    /// loop and returns the identity.
    /// </summary>
    private static J Mul(J p, BigInteger k)
    {
        var r = new J(0, 1, 0);
        for (int i = (int)k.GetBitLength() - 1; i >= 0; i--)
        {
            r = Dbl(r);
            if (!((k >> i).IsEven)) r = Add(r, p);
        }
        return r;
    }

    /// <summary>Raw P-256 verify. qx/qy are 32-byte uncompressed-point coordinates (big-endian),
    /// msg is the data that was signed (we hash it SHA-256 here), sig64 is the raw 64-byte r||s.</summary>
    public static bool Verify(byte[] qx, byte[] qy, byte[] msg, byte[] sig64)
    {
        if (sig64 == null || sig64.Length != 64 || qx.Length != 32 || qy.Length != 32) return false;
        var xq = U(qx); var yq = U(qy);
        if (xq >= P || yq >= P) return false;
        // Rejects points failing y² = x³ + Ax + B mod P.
        if (Mod(yq * yq - (xq * xq * xq + A * xq + B), P) != 0) return false; // not on curve
        var r = U(sig64[..32]);
        var s = U(sig64[32..]);
        // Both r and s must lie in [1, N-1].
        if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
        var e = U(SHA256.HashData(msg));
        var w = Inv(s, N);
        var u1 = Mod(e * w, N);
        var u2 = Mod(r * w, N);
        // Computes u1·G + u2·Q; the identity means a failed check.
        var pt = Add(Mul(new J(Gx, Gy, 1), u1), Mul(new J(xq, yq, 1), u2));
        if (pt.Z.IsZero) return false;
        var zInv = Inv(pt.Z, P);
        // Affine x is X/Z², then reduced mod N so it can be compared with r.
        var xAff = Mod(Mod(pt.X * zInv * zInv, P), N);
        return xAff == r;
    }
}

/*
 * Members that newer .NET versions have and .NET Framework 4.8 lacks, written as C# 14 extension
 * members so the calling code reads the same on both. Polyfill covers the rest.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace PVZScannerBridge;

internal static class Compat
{
    extension(ArgumentNullException)
    {
        internal static void ThrowIfNull([NotNull] object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(float)
    {
        internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(Environment)
    {
        /// <summary>
        /// Milliseconds from a monotonic clock that does not wrap.
        /// </summary>
        internal static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
    }

    extension(Path)
    {
        /// <summary>
        /// Rooted at a drive ("C:\") or a UNC share ("\\server") on Windows, at "/" elsewhere.
        /// </summary>
        internal static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/'
              || path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/';
    }

    extension(RSA rsa)
    {
        /// <summary>
        /// Imports the public key of a "BEGIN PUBLIC KEY" PEM (SubjectPublicKeyInfo with an RSA key).
        /// </summary>
        internal void ImportFromPem(string pem)
        {
            const string begin = "-----BEGIN PUBLIC KEY-----", end = "-----END PUBLIC KEY-----";
            var start = pem.IndexOf(begin, StringComparison.Ordinal);
            var stop = pem.IndexOf(end, StringComparison.Ordinal);
            if (start < 0 || stop < start) throw new ArgumentException("No PEM public key was found.", nameof(pem));
            var der = Convert.FromBase64String(pem.Substring(start + begin.Length, stop - start - begin.Length));
            var info = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            info.ReadSequence();
            var key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
            static byte[] Unsigned(ReadOnlyMemory<byte> value) => value.Span[0] == 0 ? value.Span[1..].ToArray() : value.ToArray();
            rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
        }
    }
}

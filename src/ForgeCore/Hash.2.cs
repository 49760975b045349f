/*
 * Computes SHA-256 digests of bytes, UTF-8 text or a stream, returning lowercase hexadecimal so
 * all three overloads yield comparable strings.
 */
using System.Security.Cryptography;
using System.Text;

namespace ForgeCore;

public static class Hash
{
    public static string Sha256Hex(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));

    public static string Sha256Hex(Stream stream)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}

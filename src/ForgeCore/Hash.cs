/*
 * Produces lowercase hexadecimal SHA-256 digests of 64 characters. The stream overload hashes from
 * the current position to the end.
 */
using System.Security.Cryptography;
using System.Text;
namespace ForgeCore;

public static class Hash
{
    public static string Sha256Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));
    public static string Sha256Hex(Stream stream)
    {
        using SHA256 sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ForgeCore;

// Cache identity. The part that is easiest to get subtly wrong is teams writing
// floats by hand, where one side prints "1.5" and the other "1.50" and the
// cache silently never hits again.
public sealed class Fingerprint
{
    /// <summary>
    /// Files at or below this length also have their content hashed; larger ones count only by path
    /// and length, so an edit that keeps the length is not seen.
    /// </summary>
    public const long SmallFileBytes = 1024 * 1024;

    /// <summary>
    /// One running SHA-256 over every Add in call order, so the same values added in a different
    /// order give a different fingerprint.
    /// </summary>
    private readonly IncrementalHash _hash =
        IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public int Count { get; private set; }

    public Fingerprint Add(string label, string value) => Write('s', label, value);

    public Fingerprint Add(string label, long value) =>
        Write('i', label, value.ToString(CultureInfo.InvariantCulture));

    public Fingerprint Add(string label, ulong value) =>
        Write('u', label, value.ToString(CultureInfo.InvariantCulture));

    public Fingerprint Add(string label, bool value) => Write('b', label, value ? "1" : "0");

    public Fingerprint Add(string label, double value, int decimals)
    {
        // Rounding and "F" formatting do not apply to NaN or infinity, so these keep their
        // invariant text.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return Write('d', label, value.ToString(CultureInfo.InvariantCulture));
        }

        // Round-then-zero: "-0.0001" and "0.0001" at 3 decimals are the same
        // number and must not be two different cache entries.
        double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // -0.0 == 0 is true, so this turns negative zero into positive zero before formatting.
        if (rounded == 0)
        {
            rounded = 0;
        }

        // Fixed decimals keep the width stable: 1.5 at 2 decimals always prints "1.50".
        string invariant = rounded.ToString("F" + decimals, CultureInfo.InvariantCulture);
        return Write('d', label, invariant);
    }

    // For nesting another fingerprint without committing to its arity.
    public Fingerprint Add(string label, Fingerprint inner) =>
        Write('f', label, inner.Hex());

    // Every file's path and length, plus the content of files up to SmallFileBytes.
    public static string OfFolder(string folder)
    {
        // Paths are made relative and use forward slashes, so the same tree gives the same
        // fingerprint wherever it sits and on any OS.
        string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/'))
            .ToArray();
        // Ordinal sort removes the dependence on file-system listing order and on culture.
        Array.Sort(files, StringComparer.Ordinal);

        var printed = new Fingerprint();
        foreach (string file in files)
        {
            string full = Path.Combine(folder, file);
            long length = new FileInfo(full).Length;
            printed.Add(file, length);
            if (length <= SmallFileBytes)
            {
                printed.Add(file + "#content",
                    Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full))));
            }
        }

        return printed.Hex();
    }

    /// <summary>
    /// Each entry is a type tag, then the length-prefixed label and value, so ("ab","c") and
    /// ("a","bc") never hash the same and a string "1" differs from the long 1.
    /// </summary>
    private Fingerprint Write(char tag, string label, string? value)
    {
        _hash.AppendData(new[] { (byte)tag });
        Append(label);
        if (value is null)
        {
            // A null value writes length -1, which no real string length can be, so null stays
            // apart from "".
            _hash.AppendData(BitConverter.GetBytes(-1));
        }
        else
        {
            Append(value);
        }

        Count++;
        return this;
    }

    private void Append(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        _hash.AppendData(BitConverter.GetBytes(bytes.Length));
        _hash.AppendData(bytes);
    }

    /// <summary>
    /// GetCurrentHash leaves the hash open, so Hex can be read and more values added afterwards.
    /// </summary>
    public string Hex()
    {
        byte[] full = _hash.GetCurrentHash();
        var sb = new StringBuilder(32);
        // Only the first 16 of the 32 bytes are used, giving 32 hex characters.
        for (int i = 0; i < 16; i++)
        {
            sb.Append(full[i].ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ForgeCore;

/// <summary>
/// A configuration fingerprint: the field-tagged SHA-256 of every value that makes a thing what it is, so a host and its
/// clients can prove before play that they run the same thing. Tags, labels and values are length-prefixed before they
/// reach the hash -- three concatenated text fields cannot be re-split from their digest, which is the point of having
/// fields. Adding a field changes every id.
/// </summary>
internal sealed class Fingerprint
{
    /// <summary>A file this small is hashed whole on top of its name and size.</summary>
    public const long SmallFileBytes = 1024 * 1024;

    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    /// <summary>The values a digest was built from.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// Every relative path with its size, then the content of a file small enough to be one, in ordinal path order.
    /// Nothing along the way depends on the folder's own name.
    /// </summary>
    public static string OfFolder(string folder)
    {
        // Forward slashes and ordinal order make the id independent of the platform's separator,
        // culture and enumeration order.
        var paths = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/')).ToArray();
        Array.Sort(paths, StringComparer.Ordinal);
        var print = new Fingerprint();
        foreach (var relative in paths)
        {
            var file = Path.Combine(folder, relative);
            var size = new FileInfo(file).Length;
            print.Add(relative, size);
            // Above 1 MiB only name and size count, so an edit that keeps the size keeps the id.
            if (size <= SmallFileBytes)
            {
                // The "#content" label keeps the content value distinct from the size value of the
                // same path.
                print.Add(relative + "#content", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))));
            }
        }
        return print.Hex();
    }

    public Fingerprint Add(string label, string value) => Write('s', label, value);
    public Fingerprint Add(string label, long value) => Write('i', label, value.ToString(CultureInfo.InvariantCulture));
    public Fingerprint Add(string label, ulong value) => Write('u', label, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>A switch, written as "1" or "0".</summary>
    public Fingerprint Add(string label, bool value) => Write('b', label, value ? "1" : "0");

    /// <summary>
    /// A number, rounded to <paramref name="decimals"/> places and written that way, so two copies that computed the
    /// same thing differently meet at one spelling.
    /// </summary>
    public Fingerprint Add(string label, double value, int decimals)
    {
        // NaN and infinities are written in their invariant spelling, unrounded.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return Write('d', label, value.ToString(CultureInfo.InvariantCulture));
        }
        // Midpoints go away from zero: 2.5 with 0 decimals gives "3", not the default "2".
        var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // Rounding -0.004 to 2 places gives negative zero, which would print "-0.00". Setting it
        // to 0 makes it "0.00", like +0.004.
        if (rounded == 0)
        {
            rounded = 0;
        }
        return Write('d', label, rounded.ToString("F" + decimals, CultureInfo.InvariantCulture));
    }

    /// <summary>Another fingerprint, folded in as one value.</summary>
    public Fingerprint Add(string label, Fingerprint inner) => Write('f', label, inner.Hex());

    private Fingerprint Write(char tag, string label, string? value)
    {
        // The tag byte first keeps Add("x", "5") and Add("x", 5L) apart.
        _hash.AppendData([(byte)tag]);
        Append(label);
        if (value == null)
        {
            // A length of -1 marks null, so null and an empty string (length 0) hash differently.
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
        var bytes = Encoding.UTF8.GetBytes(text);
        // Each field is its 4-byte length and then its UTF-8 bytes. "ab" adds 2 and then two
        // bytes, so ("ab","c") and ("a","bc") differ.
        _hash.AppendData(BitConverter.GetBytes(bytes.Length));
        _hash.AppendData(bytes);
    }

    /// <summary>The digest, sixteen bytes as hex -- wide enough that a collision is not worth producing, short enough to log.</summary>
    public string Hex()
    {
        // GetCurrentHash does not reset the state, so Hex can be read and further values added
        // afterwards.
        var full = _hash.GetCurrentHash();
        var text = new StringBuilder(32);
        // Only the first 16 of the 32 SHA-256 bytes are kept, giving 32 hex characters.
        for (var i = 0; i < 16; i++)
        {
            text.Append(full[i].ToString("x2", CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }
}

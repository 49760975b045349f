/*
 * Finds compiled method bodies in the GameAssembly native module that more than one method
 * definition points to, and decides whether a hook on such a body is refused. On first use it
 * walks every il2cpp assembly, image, class and method, reads each method's first pointer-sized
 * field as its body, and groups methods by body into an index kept in a static field. Refusal
 * looks up the body, turns it into an offset from the module base, names every method on it, and
 * compares the result with entries from a JSON resource embedded in loaded Forge assemblies,
 * cached per assembly.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ForgeCore;

/// <summary>Compiled method entries shared by two or more method-definition handles.</summary>
public static class SharedNativeBodies
{
    /// <summary>Refusal reason for a shared body that no registry entry accepts.</summary>
    public const string Reason = "shared-native-method-body";
    internal const string RefusedCode = "native-hook-shared-body-refused";
    private const string Resource = "shared-native-bodies.json";
    /// <summary>
    /// Body address to the methods on it, holding only bodies with two or more distinct methods;
    /// null until the first Refusal or Sharers call builds it.
    /// </summary>
    private static Dictionary<nint, List<nint>>? _shared;
    /// <summary>
    /// Parsed entries per assembly, so each assembly's resource is read once.
    /// </summary>
    private static readonly Dictionary<System.Reflection.Assembly, Entry[]> Registries = [];
    /// <summary>
    /// Target and each sharer are "Class.Method" names; Rva is the body's offset from the module
    /// base.
    /// </summary>
    internal sealed record Entry(string Target, long Rva, string[] Sharers);
    internal static Action<string>? Notice;
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string module);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_domain_get();
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_domain_get_assemblies(nint domain, out nuint count);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_assembly_get_image(nint assembly);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint il2cpp_image_get_class_count(nint image);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_image_get_class(nint image, uint index);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_class_get_methods(nint klass, ref nint iterator);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_method_get_name(nint method);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_method_get_class(nint method);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint il2cpp_class_get_name(nint klass);
    /// <summary>Returns the refusal reason for a shared body, or null when it is not shared or is registered.</summary>
    /// <param name="target">Method definition being installed.</param>
    /// <param name="body">Compiled method entry that may be shared.</param>
    public static string? Refusal(System.Reflection.MethodBase target, nint body)
    {
        // A zero body, or one absent from the index, is not shared, so nothing is refused.
        if (body == nint.Zero ||
            !(_shared ??= Index()).TryGetValue(body, out var sharers)) return null;
        var handle = GetModuleHandle("GameAssembly.dll");
        // The offset is body minus module base: a body at base + 0x45000 gives 0x45000.
        return Decide($"{target.DeclaringType?.Name}.{target.Name}",
            body.ToInt64() - handle.ToInt64(), sharers.ConvertAll(MethodName), Registered());
    }
    /// <summary>"Class.Method" of every method on a shared body; none for a body that is not shared.</summary>
    internal static IEnumerable<string> Sharers(nint body) =>
        (_shared ??= Index()).TryGetValue(body, out var sharers) ? sharers.ConvertAll(MethodName) : [];
    /// <summary>
    /// The name list already contains target itself, which is why the entry's Sharers get target
    /// appended before comparing.
    /// </summary>
    internal static string? Decide(string target, long rva,
        IReadOnlyCollection<string> onBody,
        IEnumerable<Entry> registered)
    {
        // Ordinal sorting makes the match independent of discovery order.
        var retained = onBody.OrderBy(name => name, StringComparer.Ordinal).ToList();
        // Accepts only an exact match: with names A.Run and B.Run on the body, target A.Run and
        // Sharers [B.Run] both sort to [A.Run, B.Run] and return null, while any extra, missing or
        // repeated name falls through to Reason.
        foreach (var entry in registered)
            if (entry.Target == target && entry.Rva == rva &&
                entry.Sharers.Append(target).OrderBy(name => name, StringComparer.Ordinal)
                    .SequenceEqual(retained, StringComparer.Ordinal)) return null;
        return Reason;
    }
    /// <summary>Entries registered by every loaded Forge assembly.</summary>
    private static IEnumerable<Entry> Registered()
    {
        // The loaded assemblies are listed again on every call, so a Forge assembly loaded later
        // is still consulted.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic assemblies and names not starting with "Forge" (ordinal, case-sensitive) are
            // skipped.
            if (assembly.IsDynamic || assembly.GetName().Name?.StartsWith(
                    "Forge", StringComparison.Ordinal) != true) continue;
            if (!Registries.TryGetValue(assembly, out var entries))
                Registries[assembly] = entries = Read(assembly);
            foreach (var entry in entries) yield return entry;
        }
    }
    internal static Entry[] Read(System.Reflection.Assembly assembly)
    {
        using var stream = assembly.GetManifestResourceStream(Resource);
        // An assembly without the resource contributes no entries.
        return stream == null ? [] : Parse(stream);
    }
    internal static Entry[] Parse(Stream stream)
    {
        using var document = JsonDocument.Parse(stream);
        // Expects an array of objects; rva is a hex string whose first two characters are dropped,
        // so "0x45000" becomes 282624, and a missing property throws.
        return [.. document.RootElement.EnumerateArray().Select(
            e => new Entry(e.GetProperty("target").GetString()!,
                Convert.ToInt64(e.GetProperty("rva").GetString()![2..], 16),
                [.. e.GetProperty("sharers").EnumerateArray()
                    .Select(s => s.GetString()!)]))];
    }
    /// <summary>
    /// The first method seen for a body becomes its owner, and a list is made only when a different
    /// method appears, so single-method bodies never enter the result.
    /// </summary>
    internal static Dictionary<nint, List<nint>> Shared(IEnumerable<(nint Body, nint Method)> infos)
    {
        var owner = new Dictionary<nint, nint>();
        var result = new Dictionary<nint, List<nint>>();
        foreach (var (body, method) in infos)
        {
            // Methods with no compiled body are ignored.
            if (body == nint.Zero) continue;
            if (!owner.TryGetValue(body, out var first)) owner.Add(body, method);
            else if (first != method)
            {
                if (!result.TryGetValue(body, out var sharers))
                    result.Add(body, sharers = [first]);
                // A method seen again is not added twice: (X,m1),(X,m2),(X,m1),(X,m3) yields X:
                // [m1, m2, m3].
                if (!sharers.Contains(method)) sharers.Add(method);
            }
        }
        return result;
    }
    private static Dictionary<nint, List<nint>> Index()
    {
        // Times the full scan and reports the number of shared bodies and the elapsed
        // milliseconds, formatted with one decimal in the invariant culture.
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        var shared = Shared(Methods());
        Notice?.Invoke("core-native-body-index shared=" +
            shared.Count.ToString() + " ms=" +
            ((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 /
                System.Diagnostics.Stopwatch.Frequency).ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture));
        return shared;
    }

    /// <summary>
    /// Lazily yields (body, method) pairs, so the scan runs as Shared consumes it.
    /// </summary>
    private static IEnumerable<(nint, nint)> Methods()
    {
        var domain = il2cpp_domain_get();
        var assemblies = il2cpp_domain_get_assemblies(domain, out var count);
        for (ulong i = 0; i < (ulong)count; i++)
        {
            // The assembly list is a native array of pointers, read at index times pointer size.
            var assembly = Marshal.ReadIntPtr(nint.Add(assemblies, (int)(i * (ulong)nint.Size)));
            var image = il2cpp_assembly_get_image(assembly);
            for (uint j = 0; j < (uint)il2cpp_image_get_class_count(image); j++)
            {
                var klass = il2cpp_image_get_class(image, j);
                // The cursor starts at zero for each class; il2cpp_class_get_methods advances it
                // and returns zero after the last method.
                var cursor = nint.Zero;
                for (nint method; (method = il2cpp_class_get_methods(klass, ref cursor)) !=
                    nint.Zero;) yield return (Marshal.ReadIntPtr(method), method);
            }
        }
    }

    /// <summary>
    /// Builds "Class.Method" in the same form as Entry names, so Decide can compare them.
    /// </summary>
    private static string MethodName(nint info) =>
        Marshal.PtrToStringAnsi(il2cpp_class_get_name(il2cpp_method_get_class(info))) + "." +
        Marshal.PtrToStringAnsi(il2cpp_method_get_name(info))!;
}

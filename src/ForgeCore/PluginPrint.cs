namespace ForgeCore;

/// Mod identity: GUID, version and the digest of the loaded DLL.
public readonly record struct PluginPrint(string Guid, string Version, string DllHash);
/// A content package and its hash.
public readonly record struct ContentPrint(string Package, string Hash);

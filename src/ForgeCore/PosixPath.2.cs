namespace ForgeCore;

/// <summary>
/// The forward-slash convention every Forge artifact uses on disk
/// (specs/conventions.md). Shared so a recorder and a validator computing the
/// same relative path agree on it, including on Windows.
/// </summary>
public static class PosixPath
{
    /// <summary>
    /// Only backslashes change; a drive letter or a leading slash stays as it is.
    /// </summary>
    public static string ToPosix(string value) => value.Replace('\\', '/');
}

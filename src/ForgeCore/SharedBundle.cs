using UnityEngine;

namespace ForgeCore;

/// <summary>An asset bundle that more than one loading bundle may need. It is loaded once per path and unloaded when its last user releases it.</summary>
internal sealed class SharedBundle
{
    private static readonly Dictionary<string, SharedBundle> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private AssetBundleCreateRequest? _request;
    private int _users;

    private SharedBundle(string path)
    {
        Path = path;
        // The first Take starts the I/O.
        _request = AssetBundle.LoadFromFileAsync(path);
    }

    internal string Path { get; }

    internal AssetBundle? Bundle { get; private set; }

    internal static SharedBundle Take(string path)
    {
        if (!Loaded.TryGetValue(path, out var shared)) Loaded.Add(path, shared = new(path));
        // Every Take needs exactly one Release.
        shared._users++;
        return shared;
    }

    internal bool IsDone
    {
        get
        {
            if (_request is null) return true;
            if (!_request.isDone) return false;
            // Null when the load failed. Users still count until released.
            Bundle = _request.assetBundle;
            _request = null;
            return true;
        }
    }

    internal void Release()
    {
        if (--_users > 0) return;
        // Removed so a later Take for this path starts a fresh load.
        Loaded.Remove(Path);
        // A load still in flight is finished now so its bundle is unloaded before the path can be loaded again.
        if (_request is not null) Bundle = _request.assetBundle;
        _request = null;
        Bundle?.Unload(true);
        Bundle = null;
    }
}

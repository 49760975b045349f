using UnityEngine;

namespace ForgeCore;

/// <summary>An asset bundle in the middle of loading, itself and the bundles it needs.</summary>
public sealed class BundleLoad
{
    private readonly string _modId;
    private readonly string _path;
    private AssetBundleCreateRequest? _request;
    private AssetBundle? _bundle;
    private SharedBundle[] _dependencies;

    internal BundleLoad(string modId, string path, AssetBundleCreateRequest? request, SharedBundle[] dependencies)
    {
        _modId = modId;
        _path = path;
        _request = request;
        _dependencies = dependencies;
    }

    /// <summary>A load that failed before it started; the failure is logged.</summary>
    private BundleLoad(string modId, string code, string message)
    {
        Assets.Fail<AssetBundle>(modId, code, message);
        _modId = modId;
        _path = "";
        _dependencies = Array.Empty<SharedBundle>();
    }

    internal static BundleLoad Failed(string modId, string code, string message) => new(modId, code, message);

    /// <summary>True once this bundle and every bundle it needs have finished loading, or failed.</summary>
    public bool IsDone
    {
        get
        {
            // Null both for a load that failed before starting and for one already finished.
            if (_request is null) return true;
            if (!_request.isDone) return false;
            // Dependencies are awaited too, so Bundle is never handed out before they are in.
            foreach (var dependency in _dependencies)
                if (!dependency.IsDone) return false;
            _bundle = _request.assetBundle;
            // Cleared so the result is taken once; later calls return at the null check.
            _request = null;
            if (_bundle == null)
            {
                Assets.Fail<AssetBundle>(_modId, "core-asset-bundle-not-loaded", $"Asset bundle {_path} could not be loaded (damaged, or built for another Unity version).");
                // Releases the dependencies even though only this bundle failed.
                Unload();
                return true;
            }
            foreach (var dependency in _dependencies)
                if (dependency.Bundle == null)
                {
                    Assets.Fail<AssetBundle>(_modId, "core-asset-bundle-dependency-not-loaded", $"Asset bundle {_path} needs {dependency.Path}, which could not be loaded.");
                    Unload();
                    // Unload drops this bundle and every dependency, so only the first missing one
                    // is logged.
                    break;
                }
            return true;
        }
    }

    /// <summary>The finished bundle; null until <see cref="IsDone"/> is true.</summary>
    public AssetBundle? Bundle => IsDone ? _bundle : null;

    /// <summary>Read one thing from this bundle; when the bundle does not hold it, from one of the bundles it needs.</summary>
    public AssetBundleRequest LoadAssetAsync(string name, Il2CppSystem.Type type)
    {
        var bundle = Bundle ?? throw new InvalidOperationException($"Asset bundle {_path} is not loaded.");
        // This bundle's own content wins, then the first dependency holding the name. Dependency
        // bundles are non-null here because IsDone unloads and empties the list on any null one.
        if (!bundle.Contains(name))
            foreach (var dependency in _dependencies)
                if (dependency.Bundle!.Contains(name))
                    return dependency.Bundle!.LoadAssetAsync(name, type);
        return bundle.LoadAssetAsync(name, type);
    }

    /// <summary>Give the memory back. The things read out of the bundle are not removed by this.</summary>
    public void Unload()
    {
        _bundle?.Unload(true);
        _bundle = null;
        foreach (var dependency in _dependencies) dependency.Release();
        // Emptied so a second Unload does not release the same users again.
        _dependencies = Array.Empty<SharedBundle>();
    }
}

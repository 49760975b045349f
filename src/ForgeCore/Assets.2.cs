/*
 * Loads Unity asset bundles from files or byte arrays and pulls typed assets out of them. Each
 * loaded bundle is cached by a SHA-256 hash of its content, so reloading the same bytes returns
 * the same bundle. Loaded bundles and assets are flagged so that unloading unused assets passes
 * them by. Failures do not throw to the caller: they go through Fail, which logs under a failure
 * code and returns null, or through BundleLoad.Failed on the background path.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// Asset bundles and the assets in them, each bundle loaded once per content
/// hash and kept from being unloaded.
/// </summary>
public static class Assets
{
    /// <summary>
    /// Keyed by content hash, not by path: two files with identical bytes share one entry, and a
    /// file rewritten in place with new bytes gets a new entry.
    /// </summary>
    private static readonly Dictionary<string, AssetBundle> Bundles = new(StringComparer.Ordinal);

    /// <summary>Loads a bundle from a file, or returns the one already loaded with its content.</summary>
    public static AssetBundle? Load(string modId, string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            return Fail<AssetBundle>(modId, "core-asset-bundle-missing", $"Asset bundle {fullPath} is missing.");
        }

        try
        {
            string hash;
            // The stream is hashed and closed before Unity opens the same file below.
            using (var stream = File.OpenRead(fullPath))
            {
                hash = Hash.Sha256Hex(stream);
            }

            if (Bundles.TryGetValue(hash, out var loaded) && loaded != null && !loaded.WasCollected)
            {
                return loaded;
            }

            // A null result means Unity refused the file without throwing, so it gets its own
            // failure code, separate from the exception path.
            var bundle = AssetBundle.LoadFromFile(fullPath);
            if (bundle == null)
            {
                return Fail<AssetBundle>(modId, "core-asset-bundle-not-loaded",
                    $"Asset bundle {fullPath} could not be loaded (damaged, or built for another Unity version).");
            }

            // The bundle is flagged before it is cached, so every bundle cached here carries the
            // flag.
            Keep(bundle);
            Bundles[hash] = bundle;
            return bundle;
        }
        catch (Exception ex)
        {
            return Fail<AssetBundle>(modId, "core-asset-bundle-load-failed",
                $"Asset bundle {fullPath} could not be loaded: {ex}");
        }
    }

    /// <summary>Loads a bundle from bytes, or returns the one already loaded with them.</summary>
    public static AssetBundle? LoadBytes(string modId, string key, byte[] bytes)
    {
        // An empty array is refused before hashing, so it never gets a cache entry.
        if (bytes == null || bytes.Length == 0)
        {
            return Fail<AssetBundle>(modId, "core-asset-bundle-no-bytes", $"Asset bundle {key} has no bytes.");
        }

        var hash = Hash.Sha256Hex(bytes);
        if (Bundles.TryGetValue(hash, out var loaded) && loaded != null && !loaded.WasCollected)
        {
            return loaded;
        }

        try
        {
            var bundle = AssetBundle.LoadFromMemory(bytes);
            if (bundle == null)
            {
                return Fail<AssetBundle>(modId, "core-asset-bundle-bytes-not-loaded",
                    $"Asset bundle {key} could not be loaded from its bytes.");
            }

            Keep(bundle);
            Bundles[hash] = bundle;
            return bundle;
        }
        catch (Exception ex)
        {
            return Fail<AssetBundle>(modId, "core-asset-bundle-load-failed",
                $"Asset bundle {key} could not be loaded: {ex}");
        }
    }

    /// <summary>
    /// Starts reading a bundle from a file in the background, refused when its
    /// content no longer has <paramref name="expectedSha256"/>.
    /// </summary>
    public static BundleLoad LoadAsync(string modId, string path, string? expectedSha256 = null)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                return BundleLoad.Failed(modId, "core-asset-bundle-missing", $"Asset bundle {fullPath} is missing.");
            }

            string hash;
            using (var stream = File.OpenRead(fullPath))
            {
                hash = Hash.Sha256Hex(stream);
            }

            // A null expected hash skips the check; otherwise case is ignored, so uppercase and
            // lowercase hex both match.
            if (expectedSha256 != null && !string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return BundleLoad.Failed(modId, "core-asset-bundle-changed",
                    $"Asset bundle {fullPath} changed after it was registered.");
            }

            // The background request is handed to BundleLoad; this path neither checks nor fills
            // the Bundles cache.
            return new BundleLoad(modId, fullPath, AssetBundle.LoadFromFileAsync(fullPath));
        }
        catch (Exception ex)
        {
            // Uses the raw path, because fullPath is out of scope here and GetFullPath itself may
            // be what threw.
            return BundleLoad.Failed(modId, "core-asset-bundle-load-failed",
                $"Asset bundle {path} could not be loaded: {ex}");
        }
    }

    /// <summary>One asset from a bundle by name, kept from being unloaded.</summary>
    public static T? Get<T>(string modId, AssetBundle bundle, string name) where T : UnityEngine.Object
    {
        if (bundle == null)
        {
            throw new ArgumentNullException(nameof(bundle));
        }

        try
        {
            // Passing the Il2Cpp type asks Unity for an asset of that type; TryCast gives null
            // when the object is not a T, so a missing name and a wrong type both end in the
            // not-in-bundle failure.
            var asset = bundle.LoadAsset(name, Il2CppType.Of<T>());
            var typed = asset == null ? null : asset.TryCast<T>();
            if (typed != null)
            {
                Keep(typed);
                return typed;
            }

            return Fail<T>(modId, "core-asset-not-in-bundle",
                $"Asset {name} ({typeof(T).Name}) is not in bundle {bundle.name}.");
        }
        catch (Exception ex)
        {
            return Fail<T>(modId, "core-asset-read-failed",
                $"Asset {name} could not be read from bundle {bundle.name}: {ex}");
        }
    }

    /// <summary>Marks an asset so that unloading unused assets leaves it.</summary>
    public static T Keep<T>(T asset) where T : UnityEngine.Object
    {
        if (asset == null)
        {
            throw new ArgumentNullException(nameof(asset));
        }

        // The flag is OR-ed in, so any hide flags the asset already has stay set.
        asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return asset;
    }

    /// <summary>Logs a failure once under its code and returns nothing.</summary>
    internal static T? Fail<T>(string modId, string code, string message) where T : class
    {
        Log.For(modId).ErrorOnce(code, message);
        // T is a class, so default is null, and the typed methods above can return it directly as
        // their failure result.
        return default;
    }
}

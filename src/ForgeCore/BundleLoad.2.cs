using UnityEngine;

namespace ForgeCore;

/// <summary>An asset bundle loaded outside the base game's own asset management — one that sits alongside the game's files rather than inside them. Poll each frame with <see
/// cref="IsDone"/> and take the bundle on <see cref="Bundle"/>; if the file could not be loaded, the failure says what happened instead of the bundle appearing later.</summary>
public sealed class BundleLoad
{
    private readonly string _modId;
    private readonly string _path;
    private AssetBundleCreateRequest? _request; // until the file has finished loading
    private AssetBundle? _bundle;

    internal BundleLoad(string modId, string path, AssetBundleCreateRequest request)
    {
        _modId = modId;
        _path = path;
        _request = request;
    }

    // A load that could not even be started: already answered, ready to poll.
    private BundleLoad(string modId, string code, string message)
    {
        // Reports the failure up front so the first poll of IsDone finds it already answered;
        // _request stays null, so IsDone is true at once and Bundle is null.
        Assets.Fail<AssetBundle>(modId, code, message);
        _modId        = modId;
        _path         = "";
    }

    internal static BundleLoad Failed(string modId, string code, string message) => new BundleLoad(modId, code, message);

    /// <summary>True once the file has been read off disk and made into a bundle — or once that went wrong, which is then reported as a failure.</summary>
    public bool IsDone
    {
        get
        {
            // A null request means either a load already finished here or one that was never
            // started; both are answered, so later polls cost nothing.
            if (_request == null)
            {
                return true;
            }

            if (!_request.isDone)
            {
                return false;
            }

            // Read the result exactly once and drop the request, so the failure below is reported
            // on the first completed poll only and never again.
            _bundle  = _request.assetBundle;
            _request = null; // a finished bundle does not need anything more done to it

            // A finished request with no bundle is the only way a started load fails; it turns
            // into a reported failure rather than a bundle that never arrives.
            if (_bundle == null)
            {
                Assets.Fail<AssetBundle>(_modId, "core-asset-bundle-not-loaded", $"Asset bundle {_path} could not be loaded (damaged, or built for another Unity version).");
            }

            return true;
        }
    }

    /// <summary>The finished bundle, or null while it is still loading or if it would not load at all — check <see cref="IsDone"/> first.</summary>
    public AssetBundle? Bundle => IsDone ? _bundle : null;
}

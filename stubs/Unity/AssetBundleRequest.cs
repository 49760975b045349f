// Stand-in for Unity's AssetBundleRequest, written from ForgeCore's callers.
namespace UnityEngine;

public class AssetBundleRequest : AsyncOperation
{
    public AssetBundleRequest(nint pointer) : base(pointer)
    {
    }

    public AssetBundleRequest() : base(0)
    {
    }

    public Object asset { get; internal set; }
}

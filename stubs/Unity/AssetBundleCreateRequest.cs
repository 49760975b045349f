// Stand-in for Unity's AssetBundleCreateRequest, written from ForgeCore's callers.
namespace UnityEngine;

public class AssetBundleCreateRequest : AsyncOperation
{
    public AssetBundleCreateRequest(nint pointer) : base(pointer)
    {
    }

    public AssetBundleCreateRequest() : base(0)
    {
    }

    public AssetBundle assetBundle { get; internal set; }
}

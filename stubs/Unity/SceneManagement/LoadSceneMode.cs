// Stand-in for UnityEngine.SceneManagement.LoadSceneMode, written from ForgeCore's callers.
namespace UnityEngine.SceneManagement;

public enum LoadSceneMode
{
    Single = 0,
    Additive = 1,
}

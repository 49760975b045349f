// Stand-in for BepInEx's IL2CPP BasePlugin, written from ForgeCore's callers: a plug-in gets a log source named
// after it and its config file (<config>/<GUID>.cfg) when it is made; AddComponent puts a component on the
// plug-ins' manager object, which survives scene loads.
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    private static UnityEngine.GameObject _manager;

    protected BasePlugin()
    {
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Log = Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();

    public virtual bool Unload() => false;

    public T AddComponent<T>() where T : UnityEngine.Component
    {
        ClassInjector.RegisterTypeInIl2Cpp<T>();
        if (_manager == null)
        {
            _manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_manager);
        }
        return _manager.AddComponent<T>();
    }
}

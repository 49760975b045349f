// Stand-in for MonoMod's IL hooks (MonoMod.RuntimeDetour's ILHook and ILHookConfig, MonoMod.Cil's ILContext,
// MonoMod.Utils' DynamicMethodDefinition), written from ForgeCore's callers. They record what was asked and rewrite
// no IL: an ILHook applied runs its manipulation once over the method's context and counts as applied until disposed.
using System.Reflection;
using Mono.Cecil;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
    }
}

namespace MonoMod.RuntimeDetour
{
    using MonoMod.Cil;

    public struct ILHookConfig
    {
        /// <summary>When true the hook waits for Apply; otherwise it is applied when made.</summary>
        public bool ManualApply { get; set; }
    }

    public class ILHook : IDisposable
    {
        public ILHook(MethodBase from, ILContext.Manipulator manipulator, ILHookConfig config)
        {
            Method = from;
            Manipulator = manipulator;
            if (!config.ManualApply)
                Apply();
        }

        public MethodBase Method { get; }

        public ILContext.Manipulator Manipulator { get; }

        public bool IsValid => Method != null && !_disposed;

        public bool IsApplied { get; private set; }

        private bool _disposed;

        public void Apply()
        {
            if (IsApplied)
                return;
            Manipulator(new ILContext());
            IsApplied = true;
        }

        public void Dispose()
        {
            IsApplied = false;
            _disposed = true;
        }
    }
}

namespace MonoMod.Utils
{
    /// <summary>A method's body as Mono.Cecil reads it from the method's module.</summary>
    public class DynamicMethodDefinition
    {
        public DynamicMethodDefinition(MethodBase method)
        {
            var module = ModuleDefinition.ReadModule(method.Module.FullyQualifiedName);
            Definition = (MethodDefinition)module.LookupToken(method.MetadataToken);
        }

        public MethodDefinition Definition { get; }
    }
}

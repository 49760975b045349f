// Stand-in for Unity's AudioSettings, written from ForgeCore's callers. There is no sound device here, so the
// configuration never changes on its own.
using Il2CppInterop.Runtime;

namespace UnityEngine;

public static class AudioSettings
{
    /// <summary>Raised when the output device or its settings change.</summary>
    public static AudioConfigurationChangeHandler OnAudioConfigurationChanged { get; set; }

    /// <summary>Unity's device-change delegate: the argument says whether the device itself changed.</summary>
    public sealed class AudioConfigurationChangeHandler : Il2CppSystem.MulticastDelegate
    {
        public AudioConfigurationChangeHandler(nint pointer) : base(pointer)
        {
        }

        public void Invoke(bool deviceWasChanged) => DynamicInvoke(deviceWasChanged);

        public static implicit operator AudioConfigurationChangeHandler(Action<bool> managed) =>
            managed == null ? null : DelegateSupport.ConvertDelegate<AudioConfigurationChangeHandler>(managed);

        public static AudioConfigurationChangeHandler operator +(AudioConfigurationChangeHandler a,
            AudioConfigurationChangeHandler b) => (AudioConfigurationChangeHandler)Combine(a, b);

        public static AudioConfigurationChangeHandler operator -(AudioConfigurationChangeHandler a,
            AudioConfigurationChangeHandler b) => (AudioConfigurationChangeHandler)Remove(a, b);
    }
}

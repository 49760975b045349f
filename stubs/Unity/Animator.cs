// Stand-in for Unity's Animator, written from ForgeCore's callers: it holds its settings and parameters, plays the
// state it is told to, and answers bone lookups from a table that a test fills. Nothing is animated.
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Animator : Behaviour
{
    private Dictionary<int, object> _parameters = new();
    private Dictionary<int, int> _states = new();

    public Animator(nint pointer) : base(pointer)
    {
    }

    public Animator() : base(0)
    {
    }

    /// <summary>The humanoid bones by name, for GetBoneTransform (a test fills it).</summary>
    public Dictionary<HumanBodyBones, Transform> Bones = new();

    public float speed { get; set; } = 1f;

    public bool applyRootMotion { get; set; }

    public AnimatorCullingMode cullingMode { get; set; }

    public bool keepAnimatorControllerStateOnDisable { get; set; }

    public Avatar avatar { get; set; }

    public RuntimeAnimatorController runtimeAnimatorController { get; set; }

    /// <summary>True with a human avatar.</summary>
    public bool isHuman => avatar != null && avatar.isHuman;

    /// <summary>The bone's transform, or null when the animator is not human or the table lacks it.</summary>
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
        isHuman && Bones.TryGetValue(humanBoneId, out var bone) ? bone : null;

    public void SetFloat(int id, float value) => _parameters[id] = value;

    public void SetBool(int id, bool value) => _parameters[id] = value;

    /// <summary>Starts the state on the layer at once.</summary>
    public void Play(int stateNameHash, int layer, float normalizedTime) => _states[layer] = stateNameHash;

    /// <summary>Moves the base layer to the state (at once: no time passes here). The game's cross-fade, which
    /// ForgeCore patches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => _states[0] = stateHashName;

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
        new() { shortNameHash = _states.TryGetValue(layerIndex, out var state) ? state : 0 };

    /// <summary>A copy with its own parameters, states and bone table (naming the same bones).</summary>
    internal override Object Copy()
    {
        var copy = (Animator)base.Copy();
        copy._parameters = new Dictionary<int, object>(_parameters);
        copy._states = new Dictionary<int, int>(_states);
        copy.Bones = new Dictionary<HumanBodyBones, Transform>(Bones);
        return copy;
    }

    /// <summary>Steps the animation; nothing animates here.</summary>
    public void Update(float deltaTime)
    {
    }
}

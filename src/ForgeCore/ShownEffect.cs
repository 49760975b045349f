namespace ForgeCore;

using Agents;
using global::Enemies;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;

/// <summary>An effect shown by a mod, as the recording observers are told of it.</summary>
public readonly struct ShownEffect
{
    /// <inheritdoc cref="ShownEffect"/>
    public ShownEffect(ShownKind kind, int name, int key, Vector3 at, Vector3 to, float size, Color colour,
        bool head = true, float seconds = 0f, float fade = 0f, object? look = null)
    {
        // Observers get the effect as the mod passes it; nothing is checked or clamped.
        Kind = kind;
        Name = name;
        Key = key;
        At = at;
        To = to;
        Size = size;
        Colour = colour;
        Head = head;
        // A Seconds of 0 and Fade of 0 are the defaults when the mod gives no duration.
        Seconds = seconds;
        Fade = fade;
        Look = look;
    }

    /// <summary>What is shown.</summary>
    public ShownKind Kind { get; }

    /// <summary>Which one of its kind is shown.</summary>
    public int Name { get; }

    /// <summary>The key the mod shows it with.</summary>
    public int Key { get; }

    /// <summary>Where it starts.</summary>
    public Vector3 At { get; }

    /// <summary>Where it ends.</summary>
    public Vector3 To { get; }

    /// <summary>Its size.</summary>
    public float Size { get; }

    /// <summary>Its colour.</summary>
    public Color Colour { get; }

    /// <summary>Whether it is lifted to the head of its target.</summary>
    public bool Head { get; }

    /// <summary>How long it lasts.</summary>
    public float Seconds { get; }

    /// <summary>How long, at the end of <see cref="Seconds"/>, it fades away.</summary>
    public float Fade { get; }

    /// <summary>An object that goes with the effect.</summary>
    public object? Look { get; }
}

/// <summary>
///   A sound played by a mod, as the recording observers are told of it.
/// </summary>
public readonly struct ShownSound
{
    /// <inheritdoc cref="ShownSound"/>
    public ShownSound(int name, ShownPlace place, Vector3 at, int variant, float pitch, float gain, bool self, long loop)
    {
        Name = name;
        Place = place;
        At = at;
        Variant = variant;
        Pitch = pitch;
        Gain = gain;
        Self = self;
        // The same Loop value must be passed to Recording.SoundEnded to end this sound for
        // observers.
        Loop = loop;
    }

    /// <summary>The sound's id.</summary>
    public int Name { get; }

    /// <summary>Where the sound comes from.</summary>
    public ShownPlace Place { get; }

    /// <summary>Where it was heard.</summary>
    public Vector3 At { get; }

    /// <summary>Which of the sound's takes was played.</summary>
    public int Variant { get; }

    /// <summary>The playback rate.</summary>
    public float Pitch { get; }

    /// <summary>The volume.</summary>
    public float Gain { get; }

    /// <summary>Whether it is played as the player's own.</summary>
    public bool Self { get; }

    /// <summary>The handle <see cref="Recording.SoundEnded"/> ends a looping sound by.</summary>
    public long Loop { get; }
}

/// <summary>
///   A model shown by a mod, as the recording observers are told of it.
/// </summary>
public readonly struct ShownModel
{
    /// <inheritdoc cref="ShownModel"/>
    public ShownModel(ShownModelKind kind, int name, GameObject instance, Transform on, object token)
    {
        Kind = kind;
        Name = name;
        Instance = instance;
        On = on;
        // Token is passed through unread, for the sender and observers to match up.
        Token = token;
    }

    /// <summary>How the model is shown.</summary>
    public ShownModelKind Kind { get; }

    /// <summary>Which model is shown.</summary>
    public int Name { get; }

    /// <summary>The model's instance.</summary>
    public GameObject Instance { get; }

    /// <summary>What it is shown on.</summary>
    public Transform On { get; }

    /// <summary>An object the sender passes along with the model.</summary>
    public object Token { get; }
}

/// <summary>
///   A pose started or ended by a mod, as the recording observers are told of it.
/// </summary>
public readonly struct ShownPose
{
    /// <inheritdoc cref="ShownPose"/>
    public ShownPose(ShownPoseKind kind, ShownAnchor anchor, int track, int name, float elapsed,
        bool loop, float weight, float fadeIn, float fadeOut, float[] joints)
    {
        Kind = kind;
        Anchor = anchor;
        Track = track;
        Name = name;
        Elapsed = elapsed;
        Loop = loop;
        Weight = weight;
        FadeIn = fadeIn;
        FadeOut = fadeOut;
        // The array is kept, not copied, so later changes to it are seen by observers.
        Joints = joints;
    }

    /// <summary>What is done.</summary>
    public ShownPoseKind Kind { get; }

    /// <summary>Whose animator - <see cref="Recording.Anchor(Transform)"/>.</summary>
    public ShownAnchor Anchor { get; }

    /// <summary>Which track of it.</summary>
    public int Track { get; }

    /// <summary>Which animation.</summary>
    public int Name { get; }

    /// <summary>How far the animation has played.</summary>
    public float Elapsed { get; }

    /// <summary>Whether it repeats.</summary>
    public bool Loop { get; }

    /// <summary>Its blend weight.</summary>
    public float Weight { get; }

    /// <summary>How long it takes to fade in.</summary>
    public float FadeIn { get; }

    /// <summary>How long it takes to fade out.</summary>
    public float FadeOut { get; }

    /// <summary>The joint values of the pose.</summary>
    public float[]? Joints { get; }
}

/// <summary>
///   What a model or pose is shown on: a player, an enemy, and optionally a node of it.
/// </summary>
public readonly struct ShownAnchor
{
    /// <inheritdoc cref="ShownAnchor"/>
    public ShownAnchor(AnchorKind kind, PlayerAgent? player, EnemyAgent? enemy, Transform? node)
    {
        // Kind says which of Player and Enemy is set; a default anchor names neither.
        Kind = kind;
        Player = player;
        Enemy = enemy;
        Node = node;
    }

    /// <summary>What carries the model.</summary>
    public AnchorKind Kind { get; }

    /// <summary>The player it is on.</summary>
    public PlayerAgent? Player { get; }

    /// <summary>The enemy it is on.</summary>
    public EnemyAgent? Enemy { get; }

    /// <summary>The node it is on, where the whole agent is not meant.</summary>
    public Transform? Node { get; }
}

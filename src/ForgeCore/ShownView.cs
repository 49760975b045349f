using UnityEngine;
using Enemies;

namespace ForgeCore;

/// <summary>Which kind of thing a show's eye picked out.</summary>
public enum ShownKind
{
    /// <summary>Nothing in its way.</summary>
    None,
    /// <summary>An enemy.</summary>
    Enemy,
    /// <summary>A player.</summary>
    Player,
    /// <summary>A host's own model of the player.</summary>
    HostModel
}

/// <summary>Something a show's eye is looking at, without telling one body from another.</summary>
public readonly struct ShownEffect
{
    /// <summary>Builds an effect over a record read out of the native eye state.</summary>
    /// <param name="seconds">For a timed effect: how long it runs from when it is first seen.</param>
    /// <param name="fade">How long before that ending it starts to shrink, at full size.</param>
    /// <param name="look">For a look effect: how far the eye has carried along it.</param>
    internal ShownEffect(ShownKind kind, int name, int key, Vector3 at, Vector3 to, float size,
        Color colour, bool head = true, float seconds = 0f, float fade = 0f, object look = null)
    {
        // Seconds and Fade default to 0 for an effect that is not timed. With seconds 3 and fade
        // 1, it runs at full size until 2 s and shrinks over the last second.
        Kind = kind;
        Name = name;
        // Key and Name are independent: Name picks the effect within its Kind, while Key is only
        // compared against a body's own index.
        Key = key;
        At = at;
        To = to;
        Size = size;
        Colour = colour;
        Head = head;
        Seconds = seconds;
        Fade = fade;
        // Look is null for any effect that is not a look effect. Holders must cast it back to the
        // type they stored.
        Look = look;
    }

    /// <summary>What was shown.</summary>
    public ShownKind Kind { get; }

    /// <summary>Which one it was, within its kind.</summary>
    public int Name { get; }

    /// <summary>The index the opcode read for itself, for comparing against a body's own index.</summary>
    public int Key { get; }

    /// <summary>Where the show points from, for a beam or a line.</summary>
    public Vector3 At { get; }

    /// <summary>Where it points to or sits at.</summary>
    public Vector3 To { get; }

    /// <summary>How big it is.</summary>
    public float Size { get; }

    /// <summary>How bright and what colour it is.</summary>
    public Color Colour { get; }

    /// <summary>Whether it is triggered from its head rather than its centre.</summary>
    public bool Head { get; }

    /// <summary>How long a timed effect runs.</summary>
    public float Seconds { get; }

    /// <summary>How long before that ending it fades.</summary>
    public float Fade { get; }

    /// <summary>The look effect the eye has carried along it so far, so a holder can wind it back.</summary>
    public object Look { get; }
}

/// <summary>Whether a shown sound is in the room or where the player is.</summary>
public enum ShownPlace
{
    /// <summary>Somewhere in the room.</summary>
    Room,
    /// <summary>Directly ahead of the player.</summary>
    Self
}

/// <summary>A sound the show made, decoded once from the event stream.</summary>
public readonly struct ShownSound
{
    internal ShownSound(int name, ShownPlace place, Vector3 at, int variant, float pitch,
        float gain, bool self, long loop)
    {
        // Name indexes the level's sounds table and Variant the recordings of that sound. Neither
        // is range-checked here.
        Name = name;
        Place = place;
        At = at;
        Variant = variant;
        Pitch = pitch;
        Gain = gain;
        // When Self is set, At is not where it is heard.
        Self = self;
        // Loop is 0 for a one-shot; any other value names the loop slot a later sound can replace.
        Loop = loop;
    }

    /// <summary>The index into the level's sounds table.</summary>
    public int Name { get; }

    /// <summary>The source group it is played from, where that carries one.</summary>
    public ShownPlace Place { get; }

    /// <summary>Where it is played from.</summary>
    public Vector3 At { get; }

    /// <summary>Which of several recordings of the same sound it is.</summary>
    public int Variant { get; }

    /// <summary>How high or low it is played.</summary>
    public float Pitch { get; }

    /// <summary>How loud it is played.</summary>
    public float Gain { get; }

    /// <summary>Played in the player's own ears whatever <see cref="At"/> says, like a weapon reloading.</summary>
    public bool Self { get; }

    /// <summary>The loop slot it belongs to, 0 for a one-shot.</summary>
    public long Loop { get; }
}

/// <summary>What kind of model a show asked for.</summary>
public enum ShownModelKind
{
    /// <summary>One of the level's own character models.</summary>
    Character,
    /// <summary>One of the game's items.</summary>
    Prefab,
    /// <summary>A model a mod declared itself.</summary>
    Custom,
    /// <summary>A model a mod built out of a bundle.</summary>
    Built
}

/// <summary>A model a show asked to be seen, decoded once from the event stream.</summary>
public readonly struct ShownModel
{
    internal ShownModel(ShownModelKind kind, int name, GameObject instance, Transform on, object token)
    {
        // Name only has meaning together with Kind, because each kind has its own table.
        Kind = kind;
        Name = name;
        Instance = instance;
        // On is the transform the model travels with.
        On = on;
        Token = token;
    }

    /// <summary>Which table the name is in.</summary>
    public ShownModelKind Kind { get; }

    /// <summary>The index into that table.</summary>
    public int Name { get; }

    /// <summary>The object that was spawned for it.</summary>
    public GameObject Instance { get; }

    /// <summary>Another transform's model, travelling with it.</summary>
    public Transform On { get; }

    /// <summary>An object a holder's own code recognises again.</summary>
    public object Token { get; }
}

/// <summary>What a pose revision decoded into.</summary>
public enum ShownPoseKind
{
    /// <summary>A one-shot clip.</summary>
    Play,
    /// <summary>Layered over the body to follow a point.</summary>
    Aim
}

/// <summary>A pose a show put on a body, decoded from the body's own revision.</summary>
public readonly struct ShownPose
{
    /// <summary>Builds a pose.</summary>
    internal ShownPose(ShownPoseKind kind, ShownAnchor anchor, int track, int name, float elapsed,
        bool loop, float weight, float fadeIn, float fadeOut, float[] joints)
    {
        // Weight, FadeIn, FadeOut and Joints carry meaning only for Aim. A Play pose leaves them
        // unused.
        Kind = kind;
        Anchor = anchor;
        Track = track;
        Name = name;
        Elapsed = elapsed;
        Loop = loop;
        // Weight is in percent: 50 means a half-weight layer.
        Weight = weight;
        FadeIn = fadeIn;
        FadeOut = fadeOut;
        // The array is held by reference, so the struct being readonly does not stop its contents
        // from changing.
        Joints = joints;
    }

    /// <summary>What the holder should do with it.</summary>
    public ShownPoseKind Kind { get; }

    /// <summary>What the clip belongs to.</summary>
    public ShownAnchor Anchor { get; }

    /// <summary>Which track it goes on.</summary>
    public int Track { get; }

    /// <summary>Which clip it is.</summary>
    public int Name { get; }

    /// <summary>How far into the clip it is at the moment it started being played.</summary>
    public float Elapsed { get; }

    /// <summary>Whether it plays again when it ends.</summary>
    public bool Loop { get; }

    /// <summary>In percent, while <see cref="Kind"/> is <see cref="ShownPoseKind.Aim"/>.</summary>
    public float Weight { get; }

    /// <summary>While <see cref="Kind"/> is <see cref="ShownPoseKind.Aim"/>.</summary>
    public float FadeIn { get; }

    /// <summary>While <see cref="Kind"/> is <see cref="ShownPoseKind.Aim"/>.</summary>
    public float FadeOut { get; }

    /// <summary>
    ///   The bone rotations the aim clip is rebuilt from, while
    ///   <see cref="Kind"/> is <see cref="ShownPoseKind.Aim"/>.
    /// </summary>
    public float[] Joints { get; }
}

/// <summary>Which thing a pose is about.</summary>
public enum AnchorKind
{
    /// <summary>Not one of the level's actors.</summary>
    Unknown,
    /// <summary>A player.</summary>
    Player,
    /// <summary>An enemy.</summary>
    Enemy
}

/// <summary>What a pose is about.</summary>
public readonly struct ShownAnchor
{
    /// <summary>Builds one about a thing the level has.</summary>
    public ShownAnchor(AnchorKind kind, Player.PlayerAgent player, EnemyAgent enemy, Transform node)
    {
        // Player and Enemy are both taken as given, and Kind says which one to read.
        // default(ShownAnchor) has Kind Unknown and both null.
        Kind = kind;
        Player = player;
        Enemy = enemy;
        Node = node;
    }

    /// <summary>Which kind it is about.</summary>
    public AnchorKind Kind { get; }

    /// <summary>Which player, where the body resolved to a level player.</summary>
    public Player.PlayerAgent Player { get; }

    /// <summary>Which enemy, where the body is one's own native body.</summary>
    public EnemyAgent Enemy { get; }

    /// <summary>The bone a pose on a holder's body would be layered on.</summary>
    public Transform Node { get; }
}

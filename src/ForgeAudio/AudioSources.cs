using UnityEngine;

namespace ForgeAudio;

/// <summary>A mod's claim over an enemy's chosen body-sound events. Disposing it releases the
/// events, which then fall back to the next matching archetype or the game's own rig.
/// Claims compose like harmony patches: the highest priority wins, and among claims of equal
/// priority the one that claimed first wins. A handler only returns true when it actually
/// played something; returning false lets the next claim answer the sound.</summary>
public sealed class BodySoundClaim : IDisposable // claims handle mirrors the engine book; dispose to release
{
  internal readonly Func<BodySound, Vector3, bool> Handler;
  /// <summary>
  /// Cached when the claim is made.
  /// </summary>
  internal readonly global::UnityEngine.Transform RootTransform;
  internal ClaimBook<BodySoundClaim>.Entry? Entry;
  internal bool HandlerFailed;
  public string ModId { get; }
  public GameObject Root { get; }
  public BodySound Kinds { get; }
  public int Priority { get; }
  public bool Active { get { var entry = Entry; return entry is not null && entry.Live; } }
  internal BodySoundClaim(string modId, GameObject root, BodySound kinds, int priority, Func<BodySound, Vector3, bool> handler)
  { ModId = modId; Root = root; Kinds = kinds; Priority = priority; Handler = handler; RootTransform = root.transform; }

  /// <summary>Re-resolve the rig after the body has rearranged it, keeping this claim's place in the stack.</summary>
  public void Refresh()
  {
    if (!Active) return;
    // A gone root releases the claim instead of collecting a dead rig.
    if (ForgeCore.NativeObjects.Gone(Root)) { Dispose(); return; }
    // Entry is non-null here because Active was true. Reset keeps the claim's place in the stack.
    BodySounds.Book.Reset(Entry!, BodySounds.Collect(Root));
  }
  public void Dispose() { if (Entry is not null) BodySounds.Book.Remove(Entry); }
}

/// <summary>A loaded clip shared by every cue that plays it, counted by its references.</summary>
internal sealed class ClipLease
{
  internal readonly string Key;
  internal readonly AudioClip Clip;
  internal readonly long CompressedBytes;
  internal readonly long DecodedBytes;
  /// <summary>
  /// Starts at 0; the clip is kept alive through ForgeCore.Assets from construction.
  /// </summary>
  internal int References;
  internal ClipLease(string key, AudioClip clip, long compressed, long decoded)
  { Key = key; Clip = clip; CompressedBytes = compressed; DecodedBytes = decoded; ForgeCore.Assets.Keep<AudioClip>(clip); }
}

/// <summary>A cue of a library, resolved to its bus, mix profiles and clip variants.</summary>
internal sealed class CueHandle
{
  internal readonly AudioLibrary Library;
  internal readonly CueDefinition Definition;
  internal readonly BusDefinition Bus;
  internal readonly MixProfile[] Profiles;
  internal readonly ClipLease[][] Clips;
  internal readonly int Variants;
  internal double NextAllowed;
  internal readonly int RecordingName;
  /// <summary>
  /// -1 means no variant has played yet.
  /// </summary>
  internal int LastVariant = -1;
  internal CueHandle(AudioLibrary library, CueDefinition definition, BusDefinition bus, MixProfile[] profiles, ClipLease[][] clips)
  {
    Library = library; Definition = definition; Bus = bus; Profiles = profiles; Clips = clips;
    // The variant count comes from the first non-null stretch. First throws when every stretch is
    // null.
    Variants = clips.First(stretch => stretch is not null).Length;
    // Keyed by identity and cue name, for example "mymod/step".
    RecordingName = ForgeCore.RecordingNames.Of(library.Identity + "/" + definition.Name);
  }
}

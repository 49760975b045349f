using ForgeAudio;
using GTFO.API;
using SNetwork;
using UnityEngine;
using Xunit;

namespace ForgeCore.Tests;

// ForgeAudio over the stand-ins. The plug-in is started once (PluginStart: player 1 hosts a two-player
// session, and the config file holds the volumes before the start), the game is put in a level with a main camera,
// and frames run the audio driver. The sounds are one shipped Ogg Vorbis file (0.5 s, mono, 22.05 kHz, 4 KB, made
// with oggenc).
public class AudioTests
{
    /// <summary>0.5 s of a 440 Hz tone, Ogg Vorbis.</summary>
    private static readonly byte[] Tone = Convert.FromBase64String("T2dnUwACAAAAAAAAAABJ4GEtAAAAAFVbc00BHgF2b3JiaXMAAAAAASJWAAAAAAAAwF0AAAAAAACqAU9nZ1MAAAAAAAAAAAAASeBhLQEAAAC//Tx4DkT///////////////+aA3ZvcmJpczQAAABYaXBoLk9yZyBsaWJWb3JiaXMgSSAyMDIwMDcwNCAoUmVkdWNpbmcgRW52aXJvbm1lbnQpAAAAAAEFdm9yYmlzIkJDVgEACAAAgCAKGcaA0JBVAAAQAABCiEbGUKeUBJeChRBHxFCHkPNQaukgeEphyZj0FGsQQgjfe8+99957IDRkFQAABABAGAUOYuAxCUIIoRjFCVGcKQhCCGE5CZZyHjoJQvcghBAu595y7r33HggNWQUAAAIAMAghhBBCCCGEEEIKKaUUUooppphiyjHHHHPMMcgggww66KSTTjKppJOOMsmoo9RaSi3FFFNsucVYa60159xrUMoYY4wxxhhjjDHGGGOMMcYIQkNWAQAgAACEQQYZZBBCCCGFFFKKKaYcc8wxx4DQkFUAACAAgAAAAABHkRTJkRzJkSRJsiRL0iTP8izP8ixPEzVRU0VVdVXbtX3bl33bd3XZt33ZdnVZl2VZd21bl3VX13Vd13Vd13Vd13Vd13Vd13UgNGQVACABAKAjOY4jOY4jOZIjKZIChIasAgBkAAAEAOAojuI4kiM5lmNJlqRJmuVZnuVpniZqogeEhqwCAAABAAQAAAAAAKAoiuIojiNJlqVpmuepniiKpqqqommqqqqapmmapmmapmmapmmapmmapmmapmmapmmapmmapmmapmmaQGjIKgBAAgBAx3Ecx1Ecx3EcyZEkCQgNWQUAyAAACADAUBRHkRzLsSTN0izP8jTRMz1XlE3d1FUbCA1ZBQAAAgAIAAAAAADA8RzP8RxP8iTP8hzP8SRP0jRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN04DQkFUAAAIAACCIQoYxIDRkFQAABACAEKKRMdQpJcGlYCHEETHUIeQ8lFo6CJ5SWDImPcUahBDC995z7733HggNWQUAAAEAEEaBgxh4TIIQQihGcUIUZwqCEEJYToKlnIdOgtA9CCGEy7m3nHvvvQdCQ1YBAIAAAAxCCCGEEEIIIYSQQkophZRiiimmmHLMMccccwwyyCCDDjrppJNMKumko0wy6ii1llJLMcUUW24x1lprzTn3GpQyxhhjjDHGGGOMMcYYY4wxgtCQVQAACAAAYZBBBhmEEEJIIYWUYoopxxxzzDEgNGQVAAAIACAAAADAUSRFciRHciRJkizJkjTJszzLszzL00RN1FRRVV3Vdm3f9mXf9l1d9m1ftl1d1mVZ1l3b1mXd1XVd13Vd13Vd13Vd13Vd13UdCA1ZBQBIAADoSI7jSI7jSI7kSIqkAKEhqwAAGQAAAQA4iqM4juRIjuVYkiVpkmZ5lmd5mqeJmugBoSGrAABAAAABAAAAAAAoiqI4iuNIkmVpmuZ5qieKoqmqqmiaqqqqpmmapmmapmmapmmapmmapmmapmmapmmapmmapmmapmmaJhAasgoAkAAA0HEcx3EUx3EcR3IkSQJCQ1YBADIAAAIAMBTFUSTHcixJszTLszxN9EzPFWVTN3XVBkJDVgEAgAAAAgAAAAAAcDzHczzHkzzJszzHczzJkzRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zRN0zQgNGQlAAAEAIAgx7SDJAmEoILkGcQcxKQZhaCC5DoGJcXkIaegYuQ5yZhB5ILSRaYiCA1ZEQBEAQAAxiDGEHPIOSelkxQ556R0UhoIoaWOUmeptFpizCiV2lKtDYSOUkgto1RiLa121EqtJbYCAAACHAAAAiyEQkNWBABRAACEMUgppBRijDnIHESMMegYZIYxBiFzTkHHHIVUKgcddVBSwxhzjkGooINUOkeVg1BSR50AAIAABwCAAAuh0JAVAUCcAIBBkjTN0jTPszTP8zxRVFVPFFXVEj3T9ExTVT3TVFVTNWVXVE1ZtjzRND3TVFXPNFVVNFXZNU3VdT1VtWXTVXVZdFXddm3Zt11ZFm5PVWVbVF1bN1VX1lVZtn1Xtm1fEkVVFVXVdT1VdV3VdXXbdF1d91RVdk3XlWXTdW3ZdWVbV2VZ+DVVlWXTdW3ZdF3ZdmVXt1VZ1m3RdX1dlWXhN2XZ92Vb131Zt5VhdF3bV2VZ901ZFn7ZloXd1XVfmERRVT1VlV1RVV3XdF1bV13XtjXVlF3TdW3ZVF1ZVmVZ911X1nVNVWXZlGXbNl1XllVZ9nVXlnVbdF1dN2VZ+FVX1nVXt41jtm1fGF1X901Z1n1VlnVf1nVhmHXb1zVV1X1Tdn3hdGVd2H3fGGZdF47PdX1flW3hWGXZ+HXhF5Zb14Xfc11fV23ZGFbZNobd941h9n3jWHXbGGZbN7q6Thh+YThu3ziqti10dVtYXt026sZPuI3fqKmqr5uua/ymLPu6rNvCcPu+cnyu6/uqLBu/KtvCb+u6cuy+T/lc1xdWWRaG1ZaFYdZ1YdmFYanaujK8um8cr60rw+0Ljd9XhqptG8ur28Iw+7bw28JvHLuxMwYAAAw4AAAEmFAGCg1ZEQDECQBYJMnzLMsSRcuyRFE0RVUVRVFVLU0zTU3zTFPTPNM0TVN1RdNUXUvTTFPzNNPUPM00TdV0VdM0ZVM0Tdc1VdN2RVWVZdWVZVl1XV0WTdOVRdV0ZdNUXVl1XVdWXVeWJU0zTc3zTFPzPNM0VdOVTVN1XcvzVFPzRNP1RFFVVVNVXVNVZVfzPFP1RE81PVFUVdM1ZdVUVVk2VdOWTVOVZdNVbdlVZVeWXdm2TVWVZVM1Xdl0Xdd2Xdd2XdkVdknTTFPzPNPUPE81TVN1XVNVXdnyPNX0RFFVNU80VVVVXdc0VVe2PM9UPVFUVU3UVNN0XVlWVVNWRdW0ZVVVddk0VVl2Zdm2XdV1ZVNVXdlUXVk2VVN2XVe2ubIqq55pyrKpqrZsqqrsyrZt667r6raomrJrmqpsq6qqu7Jr674sy7Ysqqrrmq4qy6aqyrYsy7ouy7awq65r26bqyrory3RZtV3f9m266rq2r8qur7uybOuu7eqybtu+75mmLJuqKdumqsqyLLu2bcuyL4ym6dqmq9qyqbqy7bqursuybNuiacqyqbqubaqmLMuybPuyLNu26sq67Nqy7buuLNuybQu77Aqzr7qyrbuybQurq9q27Ns+W1d1VQAAwIADAECACWWg0JCVAEAUAABgDGOMQWiUcs45CI1SzjkHIXMOQgipZM5BCKGkzDkIpaSUOQehlJRCCKWk1FoIoZSUWisAAKDAAQAgwAZNicUBCg1ZCQCkAgAYHEfTTNN1ZdkYFssSRVWVZds2hsWyRFFVZdm2hWMTRVWVZdvWdTRRVFVZtm3dV45TVWXZtn1dODJVVZZtW9d9I1WWbVvXhaGSKsu2beu+UUm2bV03huOoJNu27vu+cSzxhaGwLJXwlV84KoEAAPAEBwCgAhtWRzgpGgssNGQlAJABAAAYpJRRSimjlFJKKcaUUowJAAAYcAAACDChDBQasiIAiAIAAJxzzjnnnHPOOeecc84555xzzjnnGGOMMcYYY4wxxhhjjDHGGGOMMcYYY4wxxhhjjDHGBADsRDgA7ERYCIWGrAQAwgEAAIQUgpJSKaWUEjnnpJRSSimllMhBCKWUUkoppUTSSSmllFJKKaVxUEoppZRSSimhlFJKKaWUUkoJpZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKAQAmDw4AUAk2zrCSdFY4GlxoyEoAIDcAAFCKOcYklJBKSCWEEErlGITOSQkptVZCCq2ECjponaOQUkutlZRKSZmEEEIooYRSWikltVIyCKGEUEoIIaVSSgmhZVBCCiWUlFJJLbRUSskghFBaCamV1FoKJZWUQSmphJJSKq21lEpKrYPSUimttdZKSiGVllIHpaSWUimltRZKa621TlIpLaTWUmutlVZKKZ2llEpJrbWWWmsppVZCKa200lopJbXWUmstldRaS62l1lJrraXWSiklpZZaa621lloqKbWUQimllZJCaqml1koqLYTQUkmllVZaaymllEooJZWUWiqptZZSaKWF0kpJJaWWSioppdRSKqGUElIqoZXUUmuppZZKKi211FIrqZSWSkqpFAAAdOAAABBgRKWF2GnGlUfgiEKGCSgAABAEABiIkJlAoAAKDGQAwAFCghQAUFhgKF3oghAiSBdBFg9cOHHjiRtO6NAGABiIkJkAoRgiJGQDwARFhXQAsLjAKF3oghAiSBdBFg9cOHHjiRtO6NACAQAAAAAAAgAfAAAHBhAR0VyGxgZHh8cHSIgIAAAAAAAAAAAAAACAT2dnUwAEESsAAAAAAABJ4GEtAgAAAJCyIeMXGhcYFhUYGBcYFxcWFxgXFxgYFhYXGDFaZ+Zo0gDK43AEoO0/IQAAABB5lkdq2t9XA25tyV5WAMkXoRoBAAAAgJIAgHRHHyIGbm3JXusAkg9CNQIAAAAAoyYAqC2zjhAAbm3JXusAko9BNQIAAAAAUgIAVlGLA25tyd7oAJLXoBoBAAAAgC0AYBwmAW5tyV6pAJKvQTUCAAAAAC0FACh/uMExAG5tyV5WAMkXoBoBAAAAgFILAGpP3aQIAG5tyZ5HAMkfoBoBAAAAgFIXAKR5PhEHbm3JXlYAyR+gGgEAAACAlhYAKPPlrzgAbm3JXlYAyRegGgEAAACATQcA7Y8uGwFubcle6wCSj0E1AgAAAABSAAA3uWgMAG5tyd6aACRPhGoEAAAAAEYDAP1+CgBubcleqQCSr0E1AgAAAABSAgDObHnjAG5tyV6pAJIvQjUCAAAAAFsBANrXDncUAG5tyZ5HAMkfoBoBAAAAgFYJAMrGfisGbm3JXlYAyR+gGgEAAACAUgcApI09JQZubcleVgDJF6AaAQAAAIBSEwDUnrHJUQBubcleqQCSr0E1AgAAAAAtJQBQ/uAGxQFubcnemgAkT4RqBAAAAAC2AIDxyG4Cbm3JXusAko9BNQIAAAAAUgAAK2sxAG5tyV7rAJIPQjUCAAAAAKMWANSWrQUAZnHu3kUA6BeOAHTKjAQAAMB865rUZ1sBQl3Jpa6KD8S3wzHAupS5BF7AAGBo2zxvjrZt23EBwHrVl5eXl4H39/d3D2Bx2QbAAw==");

    /// <summary>
    /// Counter behind each library's name, so successive Loaded calls get test.audio.1,
    /// test.audio.2 and so on; Interlocked keeps the increments atomic if tests run at once.
    /// </summary>
    private static int _libraries;

    public AudioTests()
    {
        PluginStart.Ensure();
        // The test's thread stands for Unity's main thread.
        AudioKit.MainThread = Environment.CurrentManagedThreadId;
        // Ready is checked only after MainThread is set, and before anything below calls into the
        // kit.
        Assert.True(AudioKit.Ready);
        // Every test starts from the same game audio settings: each volume at full and no muting
        // in the background. The volume test computes its expected product of master and weapon
        // volumes without any game setting in it.
        CellSettingsManager.SettingsData = new CellSettingsData
        {
            Audio = new CellAudioSettings
            {
                MasterVolume = new(1f), SFXVolume = new(1f), MusicVolume = new(1f), DialogVolume = new(1f), MuteInBackground = new(false),
            },
        };
        // The camera is made once and then kept for later tests; its MainCamera tag is what
        // Camera.main finds it by.
        if (Camera.main == null) new GameObject("camera") { tag = "MainCamera" }.AddComponent<Camera>();
        // The state is set only when another test left the game elsewhere, so a test that starts
        // in the level does not go through a state change.
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel) PluginStart.State(eGameStateName.InLevel);
        // Five frames give the audio driver its chance to find the camera before HasListener is
        // checked.
        PluginStart.Frames(5);
        Assert.True(GameContext.HasListener);
    }

    /// <summary>
    /// Two buses with different categories, and three cues. Cue a plays once on the weapon bus and
    /// b loops on the ui bus; neither names a file of its own, and the tests supply a.ogg and b.ogg
    /// beside them. Cue both layers the two files, the second starting 100 ms later at half gain.
    /// </summary>
    private const string Cues = """
        {
          "buses": { "fx": { "category": "weapon" }, "ui": { "category": "ui" } },
          "cues": {
            "a": { "bus": "fx" },
            "b": { "bus": "ui", "loop": true },
            "both": { "bus": "fx", "layers": [ { "clips": ["a.ogg"] }, { "clips": ["b.ogg"], "offsetMs": 100, "gain": 0.5 } ] }
          }
        }
        """;

    /// <summary>A library of the two files, loaded to the end.</summary>
    private static AudioLibrary Loaded(string cues = Cues, IReadOnlyDictionary<string, byte[]> clips = null)
    {
        // The library is not taken as loaded when Load returns. The loop pumps up to 600 frames,
        // ten seconds of game time, sleeping a millisecond between them, so work done off the
        // frame loop gets at least 0.6 s of real time to finish.
        var library = AudioKit.Load("test.audio." + Interlocked.Increment(ref _libraries), cues,
            clips ?? new Dictionary<string, byte[]> { ["a.ogg"] = Tone, ["b.ogg"] = Tone });
        for (var i = 0; i < 600 && !library.IsLoaded; i++)
        {
            PluginStart.Frames(1);
            Thread.Sleep(1);
        }

        // A library that failed still counts as loaded: bad in the first test gets through this
        // check and carries its failure in Error instead.
        Assert.True(library.IsLoaded);
        return library;
    }

    [Fact]
    public void ALibraryOfTwoOggFilesLoadsAndABadOneFails()
    {
        var library = Loaded();
        Assert.Null(library.Error);
        Assert.True(library.Has("a") && library.Has("b") && library.Has("both"));
        // Require throws InvalidDataException for a cue that did not load, as the missing library
        // shows below, so this line passes only when all three cues are ready.
        library.Require("a", "b", "both");

        // A file cut short is not a whole Ogg stream.
        var bad = Loaded(clips: new Dictionary<string, byte[]> { ["a.ogg"] = Tone, ["b.ogg"] = Tone[..(Tone.Length / 2)] });
        // The cut file fails the whole library, not just the cue that uses b.ogg: the library's
        // own Error takes UnsupportedCodec.
        Assert.Equal(AudioError.UnsupportedCodec, bad.Error?.Code);

        // A cue naming a file that is not there fails alone.
        var missing = Loaded("""{ "buses": { "fx": { "category": "weapon" } }, "cues": { "a": { "bus": "fx" }, "x": { "bus": "fx", "layers": [ { "clips": ["gone.ogg"] } ] } } }""",
            new Dictionary<string, byte[]> { ["a.ogg"] = Tone });
        // Unlike a broken file, a missing one leaves the library's Error null. The failure is kept
        // per cue in Catalog.Failures, and for that cue Has turns false and Require throws.
        Assert.Null(missing.Error);
        Assert.True(missing.Has("a"));
        Assert.False(missing.Has("x"));
        Assert.Equal(AudioError.InvalidSettings, missing.Catalog.Failures["x"].Code);
        Assert.Contains("gone.ogg", missing.Catalog.Failures["x"].Detail);
        Assert.Throws<InvalidDataException>(() => missing.Require("x"));
        library.Dispose();
        missing.Dispose();
    }

    [Fact]
    public void CheckClipAcceptsOggAndRefusesWav()
    {
        // CheckClip returns null for a clip it accepts and an error for one it refuses.
        Assert.Null(AudioKit.CheckClip(Tone));
        // Sixty-four bytes with RIFF at offset 0, WAVEfmt at offset 8 and zeros elsewhere make a
        // WAV header. It is refused with UnsupportedCodec, the same code a cut Ogg file gets.
        var wav = new byte[64];
        "RIFF"u8.CopyTo(wav);
        "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
        Assert.Equal(AudioError.UnsupportedCodec, AudioKit.CheckClip(wav)?.Code);
    }

    [Fact]
    public void APlayedCueCompletesAfterItsLengthAndStopAllStopsALoop()
    {
        var library = Loaded();
        var played = library.Play("a");
        Assert.Equal(PlayStatus.Played, played.Status);
        var handle = Assert.IsType<AudioHandle>(played.Handle);
        // Ended is subscribed before any frame runs, so the completion during the frames below is
        // caught.
        EndReason? ended = null;
        handle.Ended += reason => ended = reason;
        // The voice is already playing when Play returns, before any frame has run.
        Assert.True(handle.Playback!.Source!.isPlaying);
        PluginStart.Frames(15); // a quarter second
        Assert.Equal(PlaybackState.Playing, handle.State);
        // Thirty more frames make 45 in all, 0.75 s, which is past the 0.5 s clip, so the voice
        // has ended by itself with Completed.
        PluginStart.Frames(30);
        Assert.Equal(EndReason.Completed, ended);
        Assert.Equal(PlaybackState.Ended, handle.State);

        var loop = library.Play("b").Handle!;
        // b loops, so sixty frames, a whole second and twice the clip's length, still leave it
        // playing; only StopAll ends it.
        PluginStart.Frames(60);
        Assert.Equal(PlaybackState.Playing, loop.State);
        library.StopAll();
        // StopAll sets the reason within the call itself, with no frame run after it.
        Assert.Equal(EndReason.Stopped, loop.Reason);
        library.Dispose();
    }

    [Fact]
    public void ACueBehindAWallIsOccludedAndOneInTheOpenIsNot()
    {
        // Only this test's cue is marked environment, the setting the occlusion check below relies
        // on; only a.ogg is given because the cue names no other file.
        var library = Loaded("""{ "buses": { "fx": { "category": "weapon" } }, "cues": { "a": { "bus": "fx", "environment": true } } }""",
            new Dictionary<string, byte[]> { ["a.ogg"] = Tone });
        // A 4 by 4 wall, half a unit thick, stands 5 units from the ear along z. A line from the
        // ear to a point 10 units ahead crosses it; a line to a point 10 units behind does not.
        var wall = new GameObject("wall").AddComponent<BoxCollider>();
        wall.transform.position = GameContext.Ear + new Vector3(0, 0, 5);
        wall.size = new Vector3(4, 4, 0.5f);
        var behind = library.Play("a", GameContext.Ear + new Vector3(0, 0, 10)).Handle!.Playback!;
        var open = library.Play("a", GameContext.Ear + new Vector3(0, 0, -10)).Handle!.Playback!;
        // One frame is enough for both voices to get their occlusion state.
        PluginStart.Frames(1);
        Assert.True(behind.Occluded);
        Assert.False(open.Occluded);
        // The wall is destroyed so it does not stand in front of later tests' voices, which share
        // the same ear.
        UnityEngine.Object.Destroy(wall.gameObject);
        library.Dispose();
    }

    [Fact]
    public void ASustainPlaysWhileItsConditionHoldsAndStopsAfter()
    {
        var library = Loaded();
        var owner = new GameObject("owner");
        var holds = true;
        // The condition is a closure over holds, so flipping the local later changes what the
        // sustain sees on its next frame.
        var sustain = library.Sustain("a", owner.transform, null, () => holds);
        var first = sustain.Current;
        Assert.NotNull(first);
        PluginStart.Frames(45); // past the clip's length: played again
        // 45 frames, 0.75 s, outlast the 0.5 s clip, so the sustain has started a new voice:
        // Current is now a different handle, and that handle is playing.
        Assert.True(sustain.IsActive);
        Assert.NotSame(first, sustain.Current);
        Assert.Equal(PlaybackState.Playing, sustain.Current!.State);

        holds = false;
        // One frame after the condition turns false the sustain is inactive, but its voice has not
        // ended yet.
        PluginStart.Frames(1);
        Assert.False(sustain.IsActive);
        PluginStart.Frames(15); // the 0.15 s fade
        // Fifteen frames are 0.25 s, past the 0.15 s fade, after which the voice has ended with
        // Stopped rather than Completed.
        Assert.Equal(EndReason.Stopped, sustain.Current.Reason);
        library.Dispose();
    }

    [Fact]
    public void TheConfigVolumesAndTheSlidersScaleAVoice()
    {
        var library = Loaded();
        var master = global::ForgeAudio.Plugin.MasterVolume;
        var weapons = global::ForgeAudio.Plugin.CategoryVolume((int)AudioCategory.Weapon);
        // The config file holds 0.8 for master and 0.5 for weapons; cue a goes on bus fx, whose
        // category is weapon.
        Assert.Equal(0.8f, master.Value);
        Assert.Equal(0.5f, weapons.Value);

        var voice = library.Play("a").Handle!.Playback!;
        // The voice on the weapon bus gets master times weapons, 0.8 × 0.5 = 0.4, compared to four
        // decimal places.
        Assert.Equal(master.Value * weapons.Value, voice.Source!.volume, 4);

        // The Sound page's sliders are made from these controls.
        var masterSlider = AudioVolumes.Controls.Single(control => control.Id == "master");
        // Setting the slider writes straight through to the config entry, with no frame needed.
        masterSlider.Set(0.25f);
        Assert.Equal(0.25f, master.Value);
        // The voice follows only after a frame: 0.25 × 0.5 = 0.125.
        PluginStart.Frames(1);
        Assert.Equal(0.25f * weapons.Value, voice.Source!.volume, 4);

        // ResetAll puts both entries back to 1, not to the 0.8 and 0.5 that were read from the
        // file.
        AudioVolumes.ResetAll();
        Assert.Equal(1f, master.Value);
        Assert.Equal(1f, weapons.Value);
        library.Dispose();
    }

    [Fact]
    public void GameEventsArePostedObservedAndReserved()
    {
        var position = new Vector3(1, 2, 3);
        // Posted is one list shared by every test, so its count before the call marks where this
        // post lands.
        var posted = CellSoundPlayer.Posted.Count;
        // The event is given by name, and what gets posted is its id, equal to
        // AK.EVENTS.PLAY_DOOR_OPEN, at the given position.
        var played = AudioKit.PlayGameEvent("PLAY_DOOR_OPEN", position);
        Assert.NotNull(played);
        Assert.True(played.IsPlaying);
        var post = CellSoundPlayer.Posted[posted];
        Assert.Equal(AK.EVENTS.PLAY_DOOR_OPEN, post.EventId);
        Assert.Equal(position, post.Position);

        // The game's own posts are seen; the kit's own are not.
        var seen = new List<uint>();
        // The observer lasts only for the using block. Inside it the kit posts one event and a
        // game-side player posts another, and seen ends up holding the click alone.
        using (AudioKit.ObserveGameEvents(seen.Add))
        {
            AudioKit.PlayGameEvent("PLAY_DOOR_OPEN", position);
            new CellSoundPlayer(position).Post(AK.EVENTS.PLAY_UI_CLICK, position);
        }

        Assert.Equal([AK.EVENTS.PLAY_UI_CLICK], seen);

        // A reserved id runs its handler in place of the game's sound.
        var ran = new List<(uint, Vector3)>();
        // ReserveGameEvent hands out a nonzero id. A post of that id calls the handler with the id
        // and position, returns 0 and adds nothing to Posted.
        var id = AudioKit.ReserveGameEvent("test.audio", (eventId, player, at, positioned) => ran.Add((eventId, at)));
        Assert.NotEqual(0u, id);
        posted = CellSoundPlayer.Posted.Count;
        Assert.Equal(0u, new CellSoundPlayer(position).Post(id, position));
        Assert.Equal([(id, position)], ran);
        Assert.Equal(posted, CellSoundPlayer.Posted.Count);
    }

    [Fact]
    public void ABodySoundClaimGetsTheEnemysFootstep()
    {
        // The claim is tied to the enemy's game object, and the footstep is posted through the
        // enemy's own Sound player.
        var enemy = new GameObject("enemy").AddComponent<global::Enemies.EnemyAgent>();
        enemy.Sound = new CellSoundPlayer(Vector3.zero);
        var heard = new List<(BodySound, Vector3)>();
        var claim = AudioKit.ClaimBodySounds("test.audio", enemy.gameObject, BodySound.Footstep, (kind, at) =>
        {
            heard.Add((kind, at));
            // Returning true takes the sound: Post returns 0, Posted keeps its count, and only the
            // handler hears the step's position.
            return true;
        });
        Assert.True(claim.Active);
        var step = new Vector3(4, 0, 4);
        var posted = CellSoundPlayer.Posted.Count;
        Assert.Equal(0u, enemy.Sound.Post(AK.EVENTS.PLAY_ENEMY_FOOTSTEP, step));
        Assert.Equal([(BodySound.Footstep, step)], heard);
        Assert.Equal(posted, CellSoundPlayer.Posted.Count);

        // Released, the game's footstep plays again.
        claim.Dispose();
        // After Dispose the footstep post returns a nonzero id again and the handler is not
        // called, so heard keeps its single entry.
        Assert.NotEqual(0u, enemy.Sound.Post(AK.EVENTS.PLAY_ENEMY_FOOTSTEP, step));
        Assert.Single(heard);
    }

    [Fact]
    public void ASyncedPlayReachesTheOtherPlayerAndPlaysThere()
    {
        var library = Loaded();
        // Player 1's install, current when the test starts; player 2 gets its own, so each side
        // keeps its own outbox.
        var hostInstall = NetworkAPI.Current;
        // Player 2's node, with the kit's channel and its one message.
        var peerInstall = new NetworkAPI.Install();
        // Switches the process to player 2: its install becomes current, it becomes the local
        // player, and the IsLocal flags flip.
        void EnterPeer()
        {
            NetworkAPI.Current = peerInstall;
            SNet.LocalPlayer = PluginStart.Peer;
            PluginStart.Host.IsLocal = false;
            PluginStart.Peer.IsLocal = true;
        }

        // Switches back to player 1: the flags first, then PluginStart.Enter, the same step Run
        // uses to act as player 1.
        void LeavePeer()
        {
            PluginStart.Peer.IsLocal = false;
            PluginStart.Host.IsLocal = true;
            PluginStart.Enter();
        }

        EnterPeer();
        // Player 2's node is built inside EnterPeer and runs on game time.
        var node = new NetNode(new GtfoTransport(), "audio-test-peer") { Clock = () => Time.time };
        var received = new List<SyncedPlay>();
        // Player 2 listens on the plug-in's channel for play messages, lossy, and keeps each
        // SyncedPlay it receives.
        var plays = node.Open(global::ForgeAudio.Plugin.Channel).Event<SyncedPlay>("play", (sender, play) => received.Add(play), NetDelivery.Lossy);
        LeavePeer();

        // Moves everything one side sent to the other. The outbox is copied and cleared before the
        // receiving side is entered, so no message is carried twice, and each message is received
        // as coming from sender.
        void Carry(NetworkAPI.Install from, NetworkAPI.Install to, SNet_Player sender, Action enter)
        {
            var sent = from.Outbox.ToArray();
            from.Outbox.Clear();
            enter();
            foreach (var message in sent) to.Receive(message.EventName, sender.Lookup, message.Payload);
        }

        // One frame for both players: player 1 runs a frame, player 2's node ticks, then player
        // 2's messages go to player 1 and player 1's go to player 2, in that order.
        void Run(int frames)
        {
            for (var i = 0; i < frames; i++)
            {
                PluginStart.Enter();
                PluginStart.Frames(1);
                EnterPeer();
                node.Tick(Time.unscaledTime);
                Carry(peerInstall, hostInstall, PluginStart.Peer, PluginStart.Enter);
                Carry(hostInstall, peerInstall, PluginStart.Host, EnterPeer);
                LeavePeer();
            }
        }

        Run(900); // 15 s: greetings answered, one world
        var position = new Vector3(1, 0, 1);
        // With IsSelf set the play is sent to the other player; one more Run frame carries it
        // across.
        Assert.Equal(PlayStatus.Played, library.Play("a", position, new PlayOptions { IsSelf = true }).Status);
        Run(1);
        var play = Assert.Single(received);
        // The library and cue cross as SyncKey values of the library's identity and the cue's
        // name, the place as a byte and the position as three floats.
        Assert.Equal(SyncKey.Of(library.Identity), play.Library);
        Assert.Equal(SyncKey.Of("a"), play.Cue);
        Assert.Equal((byte)SyncPlace.World, play.Place);
        Assert.Equal(position, new Vector3(play.X, play.Y, play.Z));

        // Player 2 plays it as their own, and it plays here as another player's.
        var voices = UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(source => source.isPlaying);
        EnterPeer();
        // The message goes to player 1 alone and is moved by a single Carry with no frame run, so
        // the voice starts while the message is being received.
        plays.To(PluginStart.Host.Lookup, play);
        LeavePeer();
        Carry(peerInstall, hostInstall, PluginStart.Peer, PluginStart.Enter);
        Assert.Equal(voices + 1, UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(source => source.isPlaying));
        library.Dispose();
    }

    [Fact]
    public void VoicesEndWithLevelExitAtTheEndOfALevel()
    {
        var library = Loaded();
        var loop = library.Play("b").Handle!;
        PluginStart.Frames(2);
        // LevelCleanup is called directly. One frame later the looping voice has ended with
        // LevelExit, though nothing stopped it.
        LevelAPI.LevelCleanup();
        PluginStart.Frames(1);
        Assert.Equal(EndReason.LevelExit, loop.Reason);
        library.Dispose();
    }
}

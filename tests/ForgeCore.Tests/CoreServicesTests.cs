/*
 * Tests the core services one at a time, all on the process-wide state that PluginStart sets up.
 * These are the log sink table, config files through Settings, the store root, frame and landing
 * queues, Harmony patches through Patches, Bracket and Hooks, data block tables, and recording
 * observers. A test that changes shared state puts it back in a finally block, so later tests see
 * it as it was. That state includes Log.Sinks, Store.Root, the patches' own types,
 * Modules.Patched, the game state and a hook's owner. Patches and static counters outlive a single
 * test, so their checks compare against values read before the action.
 */
using BepInEx;
using BepInEx.Logging;
using GameData;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ForgeCore.Tests;

// ForgeCore's services that every part rests on: logging, settings, store, frames and landing work,
// patches and brackets, native hook ownership, data blocks and recording.
public class CoreServicesTests
{
    public CoreServicesTests() => PluginStart.Ensure();

    /// <summary>The lines each test mod's log wrote; other mods keep their own sinks.</summary>
    private static List<string> Capture(string modId)
    {
        // Sinks is swapped only around Log.For, yet the lines keep reaching the list after the old
        // table is restored, so a log takes its sink when it is made. Each caller therefore passes
        // an id no other test uses.
        var lines = new List<string>();
        var sinks = Log.Sinks;
        // Any other id falls through to the table that was in place, so other mods' logs are
        // untouched.
        Log.Sinks = id => id == modId ? lines.Add : sinks(id);
        try { Log.For(modId); }
        finally { Log.Sinks = sinks; }
        return lines;
    }

    [Fact]
    public void AnErrorReportedTwiceUnderOneCodeIsLoggedOnce()
    {
        var lines = Capture("test.log.once");
        // ErrorOnce keys on the code. The second call with the same code writes nothing, and the
        // one line written is the code, a colon and the message.
        Log.For("test.log.once").ErrorOnce("test-broke", "the same failure");
        Log.For("test.log.once").ErrorOnce("test-broke", "the same failure");
        Assert.Equal(["test-broke: the same failure"], lines);
    }

    [Fact]
    public void TheDeveloperSwitchLetsInfoLinesThrough()
    {
        // Listens at Info level for the whole test and is disposed at its end.
        using var listener = new LogLines(LogLevel.Info);
        // The plug-in's own switch, [Logging] DeveloperLogs; the plug-in hands its info-line writer to the services
        // (here the shared-body index's notice), and the writer passes lines on only while the switch is on.
        var developer = Settings.Bind(Plugin.Id, "Logging", "DeveloperLogs", false, "");
        // The switch is read at each write, not when it is bound: the same writer drops the first
        // notice and passes the second. The finally block leaves the switch off for later tests.
        try
        {
            developer.Value = false;
            SharedNativeBodies.Notice("test.notice.quiet");
            developer.Value = true;
            SharedNativeBodies.Notice("test.notice.heard");
        }
        finally { developer.Value = false; }
        Assert.DoesNotContain("test.notice.quiet", listener.Lines);
        Assert.Contains("test.notice.heard", listener.Lines);
    }

    [Fact]
    public void SettingsBindWritesTheModsFileAndAChangedValueReachesTheHandler()
    {
        var heard = new List<int>();
        // Bind creates test.settings.cfg under the config path at once; its last argument is
        // called with each new value.
        var count = Settings.Bind("test.settings", "Test", "Count", 1, "How many.", heard.Add);
        var path = Path.Combine(Paths.ConfigPath, "test.settings.cfg");
        Assert.True(File.Exists(path));
        // Setting Value calls the handler once with 4 and saves the file, with no separate save
        // call.
        count.Value = 4;
        Assert.Equal([4], heard);
        Assert.Contains("Count = 4", File.ReadAllText(path));
    }

    [Fact]
    public void StoreWriteAndFlushPutTheFileUnderTheRootAndReadGivesItBack()
    {
        // A fresh folder for each run, named with the GUID in N form: 32 hex digits with no
        // dashes.
        var root = Path.Combine(Path.GetTempPath(), "forge-store-" + Guid.NewGuid().ToString("N"));
        var before = Store.Root;
        // Store.Root is process-wide, so the finally block restores it and deletes the folder.
        Store.Root = root;
        try
        {
            // Flush comes before the file check, so the write is sure to be on disk when it is
            // looked for.
            Assert.True(Store.Write("test.store", new Stored { Count = 3, Name = "three" }));
            Store.Flush();
            // A key becomes the file key.forge under the root.
            Assert.True(File.Exists(Path.Combine(root, "test.store.forge")));
            // The write went through a temporary file beside it, which is gone.
            Assert.Empty(Directory.GetFiles(root, ".test.store.forge.*.tmp"));

            var read = Store.Read<Stored>("test.store");
            Assert.Equal(StoreStatus.Read, read.Status);
            Assert.Equal((3, "three"), (read.Value.Count, read.Value.Name));
            // A key never written reads as Missing, not as an error.
            Assert.Equal(StoreStatus.Missing, Store.Read<Stored>("test.store.none").Status);
        }
        finally
        {
            Store.Root = before;
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Plain type with two public fields, compared after the round trip.
    /// </summary>
    public sealed class Stored
    {
        public int Count;
        public string Name;
    }

    [Fact]
    public void FrameCallbacksRunOnceAFrameAndAThrowingOneIsLoggedOnce()
    {
        var lines = Capture("test.frame");
        var runs = 0;
        var armed = true;
        // Two callbacks under one mod id: the first throws every frame and the second counts. Over
        // two frames the count reaches 2, so a throwing callback does not stop the one after it,
        // and both throws give a single log line.
        Frame.OnUpdate("test.frame", () => { if (armed) throw new InvalidOperationException("frame broke"); });
        Frame.OnUpdate("test.frame", () => runs++);
        // armed is cleared even if Frames fails, so the throwing callback, which stays registered,
        // throws no more in later tests' frames.
        try { PluginStart.Frames(2); }
        finally { armed = false; }
        Assert.Equal(2, runs);
        Assert.Single(lines, line => line.StartsWith("core-callback-failed: test.frame update callback failed"));
    }

    [Fact]
    public void LandingStepsRunOneAFrameOnlyAfterLanding()
    {
        var before = GameStateManager.CurrentStateName;
        var ran = new List<string>();
        LandingWork.Add("test.landing", "first", () => ran.Add("first"));
        LandingWork.Add("test.landing", "second", () => ran.Add("second"));
        try
        {
            // A frame in the lobby runs no step.
            PluginStart.State(eGameStateName.Lobby);
            Assert.Empty(ran);

            // Landed: steps queued earlier by others leave first, one a frame.
            PluginStart.State(eGameStateName.InLevel);
            // The loop stops at the first frame that runs first, and the very next frame runs
            // second, so the two never run in one frame.
            for (var frame = 0; frame < 100 && ran.Count == 0; frame++) PluginStart.Frames(1);
            Assert.Equal(["first"], ran);
            PluginStart.Frames(1);
            Assert.Equal(["first", "second"], ran);
        }
        finally { PluginStart.State(before); }
    }

    [Fact]
    public void PatchesEnsurePutsAClassOnOnceAndAFailingGroupClassReachesOnFail()
    {
        var apply = new UI_Apply(0);
        // The count is read after both Ensure calls, so only the patch's effect on one render is
        // measured, whatever earlier tests did.
        Patches.Ensure("Test.Renders", typeof(CountRenders));
        Patches.Ensure("Test.Renders", typeof(CountRenders));
        var before = CountRenders.Count;
        apply.OnRenderImage(null, null);
        // Patched once: one more count, not two.
        Assert.Equal(before + 1, CountRenders.Count);

        // A group whose class cannot be patched hands that class to the group's fail hook.
        var failed = new List<Type>();
        // The selector puts the failing class in Broken and every other type in no group; the fail
        // hook receives the group, the class and the error.
        var groups = Patches.Groups<TestGroup>("test.groups", type => type == typeof(FailingPatch) ? TestGroup.Broken : null,
            (group, type, error) => failed.Add(type));
        // Groups are scanned from the core's own types; the test's failing class joins them while the group goes up.
        var ownTypes = typeof(Patches).GetField("_ownTypes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var own = Patches.OwnTypes;
        ownTypes.SetValue(null, own.Append(typeof(FailingPatch)).ToArray());
        // Ensure returns false when a class in the group fails to patch.
        try { Assert.False(groups.Ensure(TestGroup.Broken)); }
        finally { ownTypes.SetValue(null, own); }
        Assert.Equal([typeof(FailingPatch)], failed);
        Assert.True(groups.Has(TestGroup.Broken));
    }

    /// <summary>
    /// Harmony prefix that counts calls to OnRenderImage. Count is static and never reset, so tests
    /// compare against a value they read first.
    /// </summary>
    [HarmonyPatch(typeof(UI_Apply), nameof(UI_Apply.OnRenderImage))]
    public static class CountRenders
    {
        public static int Count;
        public static void Prefix() => Count++;
    }

    public enum TestGroup { Broken }

    /// <summary>
    /// Not seen by Patches until the group test adds it to the own types.
    /// </summary>
    [HarmonyPatch(typeof(UI_Apply), "NoSuchMethod")]
    public static class FailingPatch
    {
        public static void Prefix() { }
    }

    [Fact]
    public void PatchesSetTurnsABracketsPatchOnAndOff()
    {
        var seen = 0;
        var apply = new UI_Apply(0);
        // Registering the first handler turns the bracket's patch on.
        var subscription = RenderBracket.Calls.Before(_ => seen++);
        apply.OnRenderImage(null, null);
        Assert.Equal(1, seen);
        subscription.Dispose();
        apply.OnRenderImage(null, null);
        // Taken off with the last handler: the patch no longer calls in.
        Assert.Equal(1, seen);
        // Calls counts the patched calls the bracket saw: only the first render, made while the
        // handler was registered.
        Assert.Equal(1, RenderBracket.Calls.Calls);
    }

    /// <summary>
    /// Prefix and postfix on OnRenderImage that hand each call to the Bracket; Harmony fills in
    /// __runOriginal, telling the after-handlers whether the original ran.
    /// </summary>
    public static class RenderBracket
    {
        /// <summary>
        /// The bracket is built with this class as its patch class, the one put on and taken off as
        /// handlers come and go.
        /// </summary>
        public static readonly Bracket<UI_Apply> Calls = new("Test.RenderBracket", typeof(RenderBracket));

        [HarmonyPatch(typeof(UI_Apply), nameof(UI_Apply.OnRenderImage)), HarmonyPrefix]
        public static void Before(UI_Apply __instance) => Calls.RunBefore(__instance);

        [HarmonyPatch(typeof(UI_Apply), nameof(UI_Apply.OnRenderImage)), HarmonyPostfix]
        public static void After(UI_Apply __instance, bool __runOriginal) => Calls.RunAfter(__instance, __runOriginal);
    }

    [Fact]
    public void AModuleWhoseTargetIsMissingIsRefused()
    {
        var first = Modules.Patched[0];
        Modules.Patched[0] = ("Test.Missing", [new Modules.Target("GameData.NoSuchDataBlock", "GetBlock")]);
        // The first module entry is swapped for one whose target type does not exist, and it is
        // restored right after CheckTargets. The refusal still holds afterwards, so CheckTargets
        // records a module's missing target when it runs.
        try { Patches.CheckTargets(); }
        finally { Modules.Patched[0] = first; }
        var refused = Assert.Throws<InvalidOperationException>(() => Patches.Ensure("Test.Missing", typeof(CountRenders)));
        Assert.Contains("unavailable", refused.Message);
    }

    [Fact]
    public void ASecondOwnerOfAMethodIsRefused()
    {
        var target = AccessTools.DeclaredMethod(typeof(TextDataBlock), nameof(TextDataBlock.GetText));
        var part = new HookPart(Prefix: new HarmonyMethod(typeof(CoreServicesTests), nameof(NoOp)));
        Hooks.Own("test.owner.a", target, [part]);
        try
        {
            // Each method has one owner in Hooks. A second Own under another id throws with a
            // message starting native-hook-writer-conflict, and the first owner keeps the method.
            var refused = Assert.Throws<NotSupportedException>(() => Hooks.Own("test.owner.b", target, [part]));
            Assert.StartsWith("native-hook-writer-conflict", refused.Message);
            Assert.Equal("test.owner.a", Hooks.OwnerOf(target));
        }
        finally { Hooks.Disown("test.owner.a", target); }
    }

    /// <summary>
    /// Empty prefix, used as the hook's only part.
    /// </summary>
    public static void NoOp() { }

    [Fact]
    public void ARegisteredDataBlockRowIsHeldAndRevertRemovesIt()
    {
        // Rows go through a transaction: Add queues a row for the Text table, Commit makes it
        // visible to TextDataBlock.GetBlock, and Revert takes it out again. The id is given both
        // as the row's key and as persistentID in its JSON.
        var transaction = new NativeDataBlockTables.Transaction("test.blocks");
        transaction.Add(new NativeDataBlockRegistration("Text", "test.blocks.hello", 910001,
            """{"name":"test.blocks.hello","persistentID":910001,"English":"Hello"}"""));
        transaction.Commit();
        Assert.True(NativeDataBlockTables.Holds("test.blocks", "Text", 910001));
        Assert.Equal("Hello", TextDataBlock.GetBlock(910001).English);

        transaction.Revert();
        Assert.False(NativeDataBlockTables.Holds("test.blocks", "Text", 910001));
        Assert.Null(TextDataBlock.GetBlock(910001));
    }

    [Fact]
    public void ARecordingObserverGetsANoteAndTheEffectShown()
    {
        var notes = new List<RecordingNote>();
        var observer = new Watcher();
        // Both observers are scoped by using. The note arrives with false as its fourth field, and
        // the effect's kind and name reach the Watcher.
        using (Recording.ObserveNotes(notes.Add))
        using (Recording.Observe(observer))
        {
            Recording.Note("test.recording", "door-opened", "door 3");
            Recording.Effect(new ShownEffect(ShownKind.Beam, 7, 1, Vector3.zero, Vector3.up, 0.5f, new Color(1f, 0f, 0f, 1f)));
        }
        Assert.Equal([new RecordingNote("test.recording", "door-opened", "door 3", false)], notes);
        Assert.Equal((ShownKind.Beam, 7), (observer.Shown.Kind, observer.Shown.Name));
    }

    /// <summary>
    /// Keeps the last effect it is shown and ignores every other callback.
    /// </summary>
    private sealed class Watcher : IShownObserver
    {
        public ShownEffect Shown;
        public void Effect(in ShownEffect effect) => Shown = effect;
        public void Sound(in ShownSound sound) { }
        public void SoundEnded(long loop) { }
        public void Model(in ShownModel model) { }
        public void Pose(in ShownPose pose) { }
        public void Tracked(int name, GameObject body) { }
        public void StateChanged(int name, string value) { }
    }
}

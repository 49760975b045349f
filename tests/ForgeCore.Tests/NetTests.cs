using System.Reflection;
using ForgeCore;
using GTFO.API;
using SNetwork;
using Xunit;

namespace ForgeCore.Tests;

// The network node. Two installs share this process: each has its own player, its own NetworkAPI
// registry and outbox, and its own node over GtfoTransport. They are joined by carrying each one's outbox to
// the other, while the clock runs.
public class NetTests
{
    /// <summary>One install: its player, its NetworkAPI registry and outbox, its node.</summary>
    private sealed class Side
    {
        private readonly Pair _pair;
        internal readonly SNet_Player Player;
        internal readonly NetworkAPI.Install Install = new();
        internal NetNode Node;

        internal Side(Pair pair, ulong lookup)
        {
            _pair = pair;
            Player = new SNet_Player { Lookup = lookup, NickName = "player " + lookup };
        }

        internal ulong Lookup => Player.Lookup;

        /// <summary>The game's statics now read as this install's.</summary>
        internal void Enter()
        {
            NetworkAPI.Current = Install;
            SNet.LocalPlayer = Player;
            SNet.Master = _pair.Host.Player;
            SNet.SessionHub = _pair.Hub;
            for (var i = 0; i < _pair.Hub.PlayersInSession.Count; i++)
                _pair.Hub.PlayersInSession[i].IsLocal = _pair.Hub.PlayersInSession[i] == Player;
        }

        internal T In<T>(Func<T> work)
        {
            Enter();
            return work();
        }

        internal NetChannel Open(string modId) => In(() => Node.Open(modId));

        /// <summary>Takes the messages of one event out of the outbox.</summary>
        internal List<NetworkAPI.Sent> Take(string eventName)
        {
            var taken = Install.Outbox.FindAll(sent => sent.EventName == eventName);
            Install.Outbox.RemoveAll(sent => sent.EventName == eventName);
            return taken;
        }

        /// <summary>Hands a message in as if from that player.</summary>
        internal void Hand(Side from, NetworkAPI.Sent sent)
        {
            Enter();
            Install.Receive(sent.EventName, from.Lookup, sent.Payload);
        }
    }

    /// <summary>A host (player 1) and a client (player 2) in one session, and any members that never answer.</summary>
    private sealed class Pair
    {
        internal double Now = 100;
        internal readonly SNet_SessionHub Hub = new();
        internal readonly Side Host, Client;

        internal Pair(params ulong[] silent)
        {
            Host = new Side(this, 1);
            Client = new Side(this, 2);
            Hub.PlayersInSession.Add(Host.Player);
            Hub.PlayersInSession.Add(Client.Player);
            foreach (var lookup in silent) Hub.PlayersInSession.Add(new SNet_Player { Lookup = lookup });
            Host.Node = Host.In(() => new NetNode(new GtfoTransport(), "net-test-host") { Clock = () => (float)Now });
            Client.Node = Client.In(() => new NetNode(new GtfoTransport(), "net-test-client") { Clock = () => (float)Now });
        }

        /// <summary>Runs the clock, ticking both nodes and carrying their messages each step.</summary>
        internal void Run(double seconds, double step = 0.5)
        {
            for (var run = 0.0; run < seconds; run += step)
            {
                Now += step;
                foreach (var side in new[] { Host, Client })
                {
                    side.Enter();
                    side.Node.Tick(Now);
                }
                Carry(Host, Client);
                Carry(Client, Host);
            }
        }

        internal void Carry(Side from, Side to)
        {
            var sent = from.Install.Outbox.ToArray();
            from.Install.Outbox.Clear();
            foreach (var message in sent)
                if (message.To == 0 || message.To == to.Lookup)
                    to.Hand(from, message);
        }
    }

    [Fact]
    public void HellosCrossTheHostMintsAWorldAndASilentPeerIsReported()
    {
        var pair = new Pair(3);
        var hostWorlds = new List<NetWorld>();
        var clientWorlds = new List<NetWorld>();
        pair.Host.Node.WorldChanged += hostWorlds.Add;
        pair.Client.Node.WorldChanged += clientWorlds.Add;
        var host = pair.Host.Open("net.test");
        var client = pair.Client.Open("net.test");
        var synced = new List<ulong>();
        var silent = new List<ulong>();
        client.PeerSynced += synced.Add;
        host.PeerSilent += silent.Add;

        pair.Run(2);

        Assert.True(pair.Host.Node.IsHost);
        Assert.NotEqual(0u, pair.Host.Node.World.Number);
        Assert.Equal(NetWorldReason.Session, pair.Host.Node.World.Reason);
        Assert.Equal(pair.Host.Node.World, Assert.Single(hostWorlds));
        Assert.Equal(pair.Host.Node.World, clientWorlds[^1]);
        Assert.Equal(pair.Host.Node.World, pair.Client.Node.World);
        Assert.Contains(1UL, synced);
        Assert.Equal(PeerState.Compatible, host.State(2));
        Assert.Empty(silent);

        // Player 3 gets three greetings, 10 s apart, and answers none.
        pair.Run(30);
        Assert.Equal(3UL, Assert.Single(silent));
    }

    [Fact]
    public void AClientsWorldAskIsAnsweredByTheHost()
    {
        var pair = new Pair();
        pair.Host.Open("net.test");
        pair.Client.Open("net.test");
        pair.Run(2);
        var world = pair.Host.Node.World;

        // The client's level build comes first: it predicts the next world and asks the host for it.
        pair.Client.In(() => { pair.Client.Node.NoteWorld(NetWorldReason.Build); return 0; });
        Assert.NotEqual(world, pair.Client.Node.World);
        pair.Run(3);

        Assert.Equal(world, pair.Host.Node.World);
        Assert.Equal(world, pair.Client.Node.World);
    }

    [Fact]
    public void ARequestIsAnsweredARepeatReadsAlreadyRanAndSilenceTimesOut()
    {
        var pair = new Pair();
        var host = pair.Host.Open("net.test");
        var client = pair.Client.Open("net.test");
        var held = new List<NetAsk>();
        pair.Host.In(() => host.Request("reverse", 1, ask =>
        {
            if (ask.Body.Length == 0) held.Add(ask);   // an empty ask is never answered
            else ask.Answer(ask.Body.Reverse().ToArray());
        }));
        var request = pair.Client.In(() => client.Request("reverse", 1, _ => { }));
        pair.Run(2);

        var answers = new List<NetAnswer>();
        var id = pair.Client.In(() => request.AskHost(new byte[] { 1, 2, 3 }, answers.Add));
        pair.Run(1);
        var answer = Assert.Single(answers);
        Assert.Equal(id, answer.Id);
        Assert.Equal(NetAnswerStatus.Answered, answer.Status);
        Assert.Equal(new byte[] { 3, 2, 1 }, answer.Body);
        Assert.Equal(1UL, answer.From);

        // The same ask arrives twice and the first answer is lost: the repeat is not run again.
        answers.Clear();
        pair.Client.In(() => request.AskHost(new byte[] { 4, 5 }, answers.Add));
        pair.Client.Node.Tick(pair.Now);
        var ask = Assert.Single(pair.Client.Take("net.test/reverse"));
        pair.Host.Hand(pair.Client, ask);
        pair.Host.Node.Tick(pair.Now);
        pair.Host.Take("net.test/reverse/answer");
        pair.Host.Hand(pair.Client, ask);
        pair.Run(1);
        Assert.Equal(NetAnswerStatus.AlreadyRan, Assert.Single(answers).Status);

        // Nobody answers: the ask times out after its seconds.
        answers.Clear();
        pair.Client.In(() => request.AskHost(Array.Empty<byte>(), answers.Add, 10));
        pair.Run(9);
        Assert.Single(held);
        Assert.Empty(answers);
        pair.Run(2);
        Assert.Equal(NetAnswerStatus.TimedOut, Assert.Single(answers).Status);
    }

    [Fact]
    public void ALobbyValueIsReadOnTheOtherSideAndANewWorldClearsIt()
    {
        var pair = new Pair();
        var host = pair.Host.Open("net.test");
        var client = pair.Client.Open("net.test");
        var hostValue = pair.Host.In(() => host.Lobby("ready", NetScope.World, "bytes"));
        var clientValue = pair.Client.In(() => client.Lobby("ready", NetScope.World, "bytes"));
        pair.Run(2);

        pair.Host.Enter();
        hostValue.Set(new byte[] { 7, 8 });
        pair.Run(1);
        Assert.True(clientValue.TryGet(1, out var value));
        Assert.Equal(new byte[] { 7, 8 }, value);

        pair.Host.In(() => { pair.Host.Node.NoteWorld(NetWorldReason.Build); return 0; });
        pair.Run(1);
        Assert.False(clientValue.TryGet(1, out _));
        Assert.Null(hostValue.Local);
    }

    [Fact]
    public void TwoDifferentManifestsReportAMismatch()
    {
        var pair = new Pair();
        var host = pair.Host.Open("net.test");
        var client = pair.Client.Open("net.test");
        var hostManifest = pair.Host.In(() => host.Manifest("content"));
        var clientManifest = pair.Client.In(() => client.Manifest("content"));
        pair.Run(2);

        pair.Host.Enter();
        hostManifest.Set(new[] { (1u, 0x11UL), (2u, 0x22UL) });
        pair.Client.Enter();
        clientManifest.Set(new[] { (1u, 0x99UL), (2u, 0x22UL) });
        pair.Run(1);

        Assert.True(hostManifest.Known(2));
        Assert.Equal(ContentMatch.Mismatched, hostManifest.Match(2, 1));
        Assert.Equal(ContentMatch.Shared, hostManifest.Match(2, 2));
        Assert.Equal(new uint[] { 1 }, clientManifest.Differences(1).Mismatched);
    }

    private struct Pose
    {
        public float X, Y;
        public int Step;
        public double Turn;
    }

    [Fact]
    public void APublishedPlayerStateIsReadOnTheOtherSide()
    {
        var pair = new Pair();
        var host = pair.Host.Open("net.test");
        var client = pair.Client.Open("net.test");
        var hostSlot = pair.Host.In(() => host.PlayerState<Pose>("pose"));
        var clientSlot = pair.Client.In(() => client.PlayerState<Pose>("pose"));
        var changed = new List<(ulong, bool)>();
        hostSlot.Changed += (player, held) => changed.Add((player, held));
        pair.Run(2);

        pair.Client.Enter();
        clientSlot.Publish(new Pose { X = 1.5f, Y = -2f, Step = 3, Turn = 0.25 }, (float)pair.Now - 1);
        pair.Run(1);

        Assert.Equal((2UL, true), Assert.Single(changed));
        Assert.True(hostSlot.TryGet(2, out var pose, out var start));
        Assert.Equal(new Pose { X = 1.5f, Y = -2f, Step = 3, Turn = 0.25 }, pose);
        Assert.InRange(start, (float)pair.Now - 3, (float)pair.Now);
    }

    [Fact]
    public void ACheckpointCopyPublishedByTheHostReachesTheClient()
    {
        var pair = new Pair();
        var host = pair.Host.Open("net.test");
        var client = pair.Client.Open("net.test");
        var hostCopy = pair.Host.In(() => host.CheckpointCopy("doors", 1));
        var clientCopy = pair.Client.In(() => client.CheckpointCopy("doors", 1));
        var changed = 0;
        clientCopy.Changed += () => changed++;
        pair.Run(2);

        // 3000 bytes go in three pieces and are put back together.
        var copy = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        pair.Host.Enter();
        hostCopy.Publish(copy);
        pair.Run(1);

        Assert.Equal(1, changed);
        Assert.Equal(copy, clientCopy.Value);
    }

    // OwnHits is one static per process. For the two installs here, each side opens its own combat channel,
    // and the fields that OwnHits keeps for its channel are put back to that side's before it acts.
    private static readonly string[] OwnHitsFields = { "_channel", "_send", "_health", "_healthAll" };

    private static object[] OwnHitsState() =>
        OwnHitsFields.Select(name => typeof(OwnHits).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).ToArray();

    private static void ActAs(Side side, object[] state)
    {
        side.Enter();
        Net.Node = side.Node;
        Session.NoteLocal(side.Lookup);
        for (var i = 0; i < OwnHitsFields.Length; i++)
            typeof(OwnHits).GetField(OwnHitsFields[i], BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, state[i]);
    }

    [Fact]
    public void AHitTheHostSettlesForARemotePlayerReachesThatPlayersOwnHitSettled()
    {
        // The plug-in is started for its logger, which OwnHits writes to; its node and channel are put back after.
        PluginStart.Ensure();
        var (node, master, local, own) = (Net.Node, GameEvents.Master, Session.LocalLookup, OwnHitsState());
        try
        {
            OwnHitSettles();
        }
        finally
        {
            Net.Node = node;
            GameEvents.NoteMaster(master);
            Session.NoteLocal(local);
            for (var i = 0; i < OwnHitsFields.Length; i++)
                typeof(OwnHits).GetField(OwnHitsFields[i], BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, own[i]);
        }
    }

    private static void OwnHitSettles()
    {
        var pair = new Pair();
        pair.Client.Player.Slot = 1;
        GameEvents.NoteMaster(pair.Host.Lookup);

        pair.Client.Enter();
        Net.Node = pair.Client.Node;
        OwnHits.Open();
        var client = OwnHitsState();
        pair.Host.Enter();
        Net.Node = pair.Host.Node;
        OwnHits.Open();
        var host = OwnHitsState();
        pair.Run(2);

        var settled = new List<(float Damage, bool Killed, uint Type)>();
        Action<float, bool, uint> heard = (damage, killed, type) => settled.Add((damage, killed, type));
        ActAs(pair.Host, host);
        Combat.OwnHitSettled += heard;
        try
        {
            // The game takes the damage off the enemy's health between the hook's two halves.
            using var applied = GameHooks.EnemyDamageReceived.After((call, _) =>
                call.Receiver.Health = Math.Max(0f, call.Receiver.Health - call.Damage));

            // On the host, the client's player hits an enemy that has 10 health left: a kill.
            var enemy = new global::Enemies.EnemyAgent();
            var damage = new global::Dam_EnemyDamageBase { Health = 10f, HealthMax = 100f, Owner = enemy };
            enemy.Damage = damage;
            var shooter = new global::Player.PlayerAgent { Owner = pair.Client.Player };
            damage.ProcessReceivedDamage(25f, shooter, default, default, default, false, 0, 1f, default, 0u);
            Assert.Empty(settled);

            // The settled hit reaches the client, whose player dealt it.
            ActAs(pair.Client, client);
            pair.Carry(pair.Host, pair.Client);
            Assert.Equal((10f, true, 0u), Assert.Single(settled));
        }
        finally
        {
            Combat.OwnHitSettled -= heard;
        }
    }
}

using System;
using System.Collections.Generic;

namespace ForgeVisual
{
    /// <summary>Tuning for one chain: how stiffly it holds its pose, how the wind tells on
    /// it, how many corrections it converges with, and the clock it runs on.</summary>
    public sealed class ChainSpec
    {
        /// <summary>How stiffly the chain holds: 1 is rigid, 0 lets it hang loose.</summary>
        public double Stiffness { get; set; } = 0.25;

        /// <summary>How much each node carries forward of its last motion, in 1/s: higher
        /// and a nudge dies sooner.</summary>
        public double Damping { get; set; } = 0.3;

        /// <summary>How quickly each node eases back onto the chain ahead of it as it falls,
        /// in 1/s; 0 keeps its held angle.</summary>
        public double Restore { get; set; }

        /// <summary>How much of the wind each node feels, per kilogram of its mass.</summary>
        public double Weight { get; set; } = 1.0;

        /// <summary>How much weight each node carries when a pull is applied.</summary>
        public double Gravity { get; set; } = 1.0;

        /// <summary>How far the piece swings when the wearer stops; 0 turns not at all,
        /// 1 turns as fast as the wearer.</summary>
        public double Inertia { get; set; } = 0.15;

        /// <summary>How far each node may turn off the chain ahead of it, in degrees, or 0
        /// for no limit.</summary>
        public double AngleLimit { get; set; }

        /// <summary>Hold each node's pose axis level in the horizontal plane as it falls, so a
        /// skirt flares rather than rolling.</summary>
        public bool Upright { get; set; }

        /// <summary>The thickness of each node, in metres, for the self-contact solve: nodes
        /// closer than this to one another are pushed back apart. 0 turns self-contact off.</summary>
        public double Radius { get; set; } = 1e-3;

        /// <summary>How much the chain may still turn off its rest direction each step, in
        /// degrees, or 0 for no limit.</summary>
        public double TurnLimit { get; set; }

        /// <summary>How quickly a node's own turn fades to nothing above its parent once it is
        /// falling: 0 keeps the whole turn, 1 turns it all away.</summary>
        public double RootFollow { get; set; }

        /// <summary>How long the chain hangs held back, in seconds, while it is falling, or 0
        /// for never.</summary>
        public double Tether { get; set; }

        /// <summary>Test the chain against itself and against the wearer's body, pushing
        /// points back out of anything they have passed through.</summary>
        public bool Collide { get; set; } = true;

        /// <summary>What the wearer's body and the chain itself are sized at.</summary>
        public double Scale { get; set; } = 1.0;

        /// <summary>The fixed step the chain steps at, in seconds; 240 Hz by default.</summary>
        public double Step { get; set; } = 1.0 / 240.0;

        /// <summary>Constraint corrections per step: spread over a second they decide how
        /// firmly the chain holds its pose.</summary>
        public int Iterations { get; set; } = 6;

        /// <summary>Length corrections pulled along the chain each step, which keep it from
        /// stretching.</summary>
        public int LengthPasses { get; set; } = 4;

        /// <summary>A small hanging charm: the default tuning.</summary>
        public static ChainSpec Charm() => new ChainSpec();

        /// <summary>Shoulder-length hair: firm near the skull, free at the tips.</summary>
        public static ChainSpec LongHair() => new ChainSpec
        {
            Stiffness = 0.5, Restore = 0.5, Damping = 0.6, Inertia = 0.2, Radius = 1.5e-2,
            AngleLimit = 30, Step = 1.0 / 120.0, Iterations = 2, LengthPasses = 1,
            TurnLimit = 360, RootFollow = 0.5, Tether = 0.9,
        };

        /// <summary>Short hair: stiffer and lazier.</summary>
        public static ChainSpec ShortHair() => new ChainSpec
        {
            Stiffness = 0.75, Restore = 0.85, Damping = 0.75, Inertia = 0.15, Radius = 1.2e-2,
            AngleLimit = 18, Step = 1.0 / 120.0, Iterations = 2, LengthPasses = 1,
            TurnLimit = 360, RootFollow = 0.6, Tether = 0.5,
        };

        /// <summary>A skirt line: kept upright so it flares.</summary>
        public static ChainSpec Skirt() => new ChainSpec
        {
            Stiffness = 0.3, Restore = 0.4, Damping = 0.6, Inertia = 0.2, Radius = 2e-2,
            AngleLimit = 45, Upright = true, Step = 1.0 / 120.0, Iterations = 2, LengthPasses = 1,
            TurnLimit = 200, RootFollow = 0.5, Tether = 0.45,
        };

        /// <summary>A long tail: light and very free.</summary>
        public static ChainSpec Tail() => new ChainSpec
        {
            Stiffness = 0.3, Restore = 0.2, Damping = 0.8, Inertia = 0.25, Radius = 1e-2,
            AngleLimit = 45, Upright = true, Step = 1.0 / 120.0, Iterations = 2, LengthPasses = 1,
            TurnLimit = 360, RootFollow = 0.4, Tether = 0.5,
        };
    }

    /// <summary>A limit on a joint's direction, measured from its rest pose: a cone about the
    /// kept direction, a hinge round an axis, or a spherical window.</summary>
    public readonly struct ChainLimit
    {
        public ChainLimitKind Kind { get; }
        public double Angle { get; }
        public double Yaw { get; }
        public double CentreX { get; }
        public double CentreY { get; }
        public double CentreZ { get; }
        public double AxisX { get; }
        public double AxisY { get; }
        public double AxisZ { get; }

        private ChainLimit(ChainLimitKind kind, double angle, double yaw,
            double cx, double cy, double cz, double ax, double ay, double az)
        {
            // The negated test also refuses NaN; infinity is refused separately.
            if (!(angle >= 0) || !(yaw >= 0) || double.IsInfinity(angle) || double.IsInfinity(yaw))
                throw new ArgumentException("a joint limit's angles are degrees from 0 up");
            // One sum catches any NaN or infinite value, and also values large enough to overflow
            // when added.
            if (!double.IsFinite(cx + cy + cz + ax + ay + az))
                throw new ArgumentException("a joint limit's centre and axis are finite");
            // A cone never reads its axis. Hinge and spherical limits need an axis at least 1e-6
            // long, and it is not normalised here.
            if (kind != ChainLimitKind.Cone && ax * ax + ay * ay + az * az < 1e-12)
                throw new ArgumentException("a hinge or spherical limit needs an axis");
            Kind = kind; Angle = angle; Yaw = yaw;
            CentreX = cx; CentreY = cy; CentreZ = cz; AxisX = ax; AxisY = ay; AxisZ = az;
        }

        /// <summary>A cone about the direction the joint is held at.</summary>
        public static ChainLimit Cone(double degrees) =>
            new ChainLimit(ChainLimitKind.Cone, degrees, 0, 0, 0, 0, 0, 0, 0);

        /// <summary>A cone about the given centre.</summary>
        public static ChainLimit Cone(double degrees, double cx, double cy, double cz) =>
            new ChainLimit(ChainLimitKind.Cone, degrees, 0, cx, cy, cz, 0, 0, 0);

        /// <summary>A hinge: a window of <paramref name="degrees"/> about the given centre
        /// and axis.</summary>
        public static ChainLimit Hinge(double degrees, double cx, double cy, double cz,
            double ax, double ay, double az) =>
            new ChainLimit(ChainLimitKind.Hinge, degrees, 0, cx, cy, cz, ax, ay, az);

        /// <summary>A spherical window of <paramref name="pitch"/> and <paramref name="yaw"/>
        /// degrees about the given centre and axis.</summary>
        public static ChainLimit Spherical(double pitch, double yaw, double cx, double cy,
            double cz, double ax, double ay, double az) =>
            new ChainLimit(ChainLimitKind.Spherical, pitch, yaw, cx, cy, cz, ax, ay, az);

        /// <summary>The limit as its frame turns by this rotation from how it was set: its
        /// centre and axis as the rotation takes them.</summary>
        public ChainLimit Turned(double x, double y, double z, double w)
        {
            var p = new double[6];
            ChainState.Rotate(x, y, z, w, CentreX, CentreY, CentreZ, p, 0);
            ChainState.Rotate(x, y, z, w, AxisX, AxisY, AxisZ, p, 3);
            // Angle and yaw carry over unchanged. Rebuilding through the constructor rechecks the
            // turned values and throws if they fail.
            return new ChainLimit(Kind, Angle, Yaw, p[0], p[1], p[2], p[3], p[4], p[5]);
        }

        /// <summary>Whether the limit has no centre of its own set.</summary>
        internal bool OwnCentre => CentreX * CentreX + CentreY * CentreY + CentreZ * CentreZ < 1e-12;
    }

    /// <summary>A chain's shape: one root, then nodes on it, each asking how heavy it is and
    /// how stiff its own length is; <see cref="LinkSide"/> ties the strands of a cloak or skirt
    /// into a membrane.</summary>
    public sealed class ChainShape
    {
        /// <summary>
        /// Stored as x, y, z, w with w last. It starts as identity, and Bound overwrites it in
        /// place.
        /// </summary>
        internal readonly double[] BoundTurn = new double[] { 0, 0, 0, 1 };

        /// <summary>The rotation the chain hangs at, normalised. Identity by default.</summary>
        public void Bound(double x, double y, double z, double w)
        {
            // Normalised, so (0, 0, 0, 2) becomes (0, 0, 0, 1); the negated test also refuses NaN.
            double length = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (!(length > 0)) throw new ArgumentException("a rotation needs a length");
            BoundTurn[0] = x / length; BoundTurn[1] = y / length; BoundTurn[2] = z / length; BoundTurn[3] = w / length;
        }

        /// <summary>
        /// These are parallel per-node lists, with index i being node i in each; Parent is -1 for a
        /// root.
        /// </summary>
        internal readonly List<int> Parent = new List<int>();
        internal readonly List<double> Length = new List<double>();
        internal readonly List<double> Mass = new List<double>();
        internal readonly List<double> Bend = new List<double>();
        internal readonly List<double> Radius = new List<double>();
        internal readonly List<ChainLimit?> Limit = new List<ChainLimit?>();
        /// <summary>
        /// Each node has three entries, so node i's unit direction is Dir[3i] to Dir[3i + 2].
        /// </summary>
        internal readonly List<double> Dir = new List<double>();
        internal readonly List<bool> Rigid = new List<bool>();
        /// <summary>
        /// Links are flat pairs: link k joins Side[2k] and Side[2k + 1].
        /// </summary>
        internal readonly List<int> Side = new List<int>();

        public int Count => Parent.Count;

        /// <summary>The root node, the chain's fixed end.</summary>
        public int AddRoot(double x, double y, double z) => Push(-1, 0, x, y, z, 0, 0, 0, false, null);

        /// <summary>A node hanging below <paramref name="parent"/>, <paramref name="length"/>
        /// metres long. <paramref name="bend"/> scales how hard it is to turn off the one before
        /// it; <paramref name="limit"/>, if given, bounds the direction, and
        /// <paramref name="rigid"/> keeps the length exact.</summary>
        public int Add(int parent, double length, double dx, double dy, double dz,
            double mass = 1.0, double bend = 1.0, double radius = -1, bool rigid = false, ChainLimit? limit = null)
        {
            // The parent must already exist, so a node's index is always above its parent's, and
            // Add before any root throws.
            if (parent < 0 || parent >= Count) throw new ArgumentOutOfRangeException(nameof(parent));
            double magnitude = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // The negated tests refuse NaN as well as zero and negatives. Bend and radius are not
            // checked.
            if (!(magnitude > 0) || !(length > 0) || !(mass > 0))
                throw new ArgumentException("a node needs a length, a direction and a mass");
            // Only the heading is kept: (0, -2, 0) is stored as (0, -1, 0).
            return Push(parent, length, dx / magnitude, dy / magnitude, dz / magnitude, mass, bend, radius, rigid, limit);
        }

        /// <summary>Two nodes of the same chain next to one another across it.</summary>
        public void Link(int a, int b)
        {
            // Self-links and unknown nodes are refused, but a repeated or reversed pair is stored
            // again.
            if (a == b || a < 0 || b < 0 || a >= Count || b >= Count) throw new ArgumentOutOfRangeException(nameof(b));
            Side.Add(a); Side.Add(b);
        }

        /// <summary>Every ring of a cloak or skirt tied into one membrane: nodes at equal
        /// depth across neighbouring strands are linked, and with <paramref name="loop"/> the
        /// last strand is linked back to the first.</summary>
        public void LinkSide(IReadOnlyList<int[]> strands, bool loop)
        {
            // Open strands pair i with i + 1. With loop and more than two strands, one more pass
            // joins the last strand to the first, so four strands give (0,1), (1,2), (2,3), (3,0).
            // Two strands stay one pair, and fewer than two link nothing.
            for (int i = 0; i + 1 < strands.Count || (loop && strands.Count > 2 && i < strands.Count); i++)
            {
                var a = strands[i];
                var b = strands[(i + 1) % strands.Count];
                // Entry 0 of each strand is never linked, and the depths past the shorter strand
                // stay unlinked. Link throws on an invalid node or on one node shared at the same
                // depth.
                for (int d = 1; d < Math.Min(a.Length, b.Length); d++) Link(a[d], b[d]);
            }
        }

        private int Push(int parent, double length, double x, double y, double z,
            double mass, double bend, double radius, bool rigid, ChainLimit? limit)
        {
            // Every per-node list grows by one here, so they stay index-aligned. A root gets
            // length 0, mass 0, radius 0 and a zero direction.
            Parent.Add(parent); Length.Add(length); Mass.Add(mass); Bend.Add(bend); Radius.Add(radius); Rigid.Add(rigid); Limit.Add(limit);
            Dir.Add(x); Dir.Add(y); Dir.Add(z);
            // The returned index is the node's id for later Add and Link calls.
            return Count - 1;
        }
    }
}

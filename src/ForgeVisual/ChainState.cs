using System;
using System.Linq;

namespace ForgeVisual;

public sealed class ChainState
{
    /// <summary>
    /// Distances, speeds and G are multiplied by the spec's scale in the constructor. SleepSpin and
    /// SleepTurn are angles in radians and are not. Times are in seconds.
    /// </summary>
    public const int MaxSteps = 24;
    public const double Gap = 0.25;
    public const double Jump = 0.5;
    /// <summary>
    /// A quaternion dot below this is a turn of more than 90 degrees.
    /// </summary>
    public const double TurnJump = 0.7071067811865476;
    public const double G = 9.81;
    public const double BodyLimit = 10;
    public const double SwingDrag = 0.5;
    public const double MinPiece = 0.005;
    public const double MaxSpeed = 5;
    public const double BendRate = 120;
    public const double BendMax = 0.25;
    public const double BendDampMax = 0.5;
    /// <summary>
    /// Also the 90-degree cap on a spherical limit's yaw.
    /// </summary>
    public const double RestoreRate = 90;
    public const double RestoreMax = 0.5;
    public const double DampSlow = 0.04;
    public const double DampFast = 1;
    public const double SideStiffness = 0.5;
    public const double Smooth = 0.025;
    public const double CalmLength = 0.25;
    public const double CalmBend = 0.4;
    public const double CalmLimit = 0.85;
    public const double CalmCollide = 0.6;
    public const double CalmTether = 0.6;
    public const double LimitPull = 0.8;
    public const double LimitGive = 0.03;
    public const double LimitSnap = 0.002;
    public const double TetherPull = 0.4;
    public const double Settle = 0.1;
    public const double SleepTime = 0.3;
    public const double SleepBand = 0.002;
    public const double SleepRange = 0.05;
    public const double SleepAccel = 0.5;
    public const double SleepSpin = 0.25;
    public const double SleepMove = 0.01;
    public const double SleepTurn = 0.07;
    public const double WakeMargin = 1.5;

    private readonly int _n;
    private readonly int _iterations;
    private readonly int _passes;
    private readonly double _step;
    private readonly double _gravity;
    private readonly double _keep;
    private readonly double _swingDrag;
    private readonly double _bend;
    private readonly double _bendDamp;
    private readonly double _restore;
    private readonly double _carry;
    private readonly double _margin;
    private readonly double _jump;
    private readonly double _maxSpeed;
    private readonly double _bodyLimit;
    private readonly double _turnLimit;
    private readonly double _limitSnap;
    private readonly double _sleepBand;
    private readonly double _sleepRange;
    private readonly double _sleepAccel;
    private readonly double _sleepMove;
    private readonly bool _collide;
    private readonly bool _tethered;
    private readonly double[] _rootShare;
    private readonly double[] _tether;
    private readonly int[] _parent;
    private readonly int[] _side;
    private readonly int[] _rootOf;
    private readonly bool[] _rigid;
    private readonly bool[] _straight;
    private readonly bool[] _held;
    private readonly double[] _len;
    private readonly double[] _dir;
    private readonly double[] _w;
    private readonly double[] _bendK;
    private readonly double[] _bendD;
    private readonly double[] _radius;
    private readonly double[] _sideLen;
    private readonly double[] _cosLimit;
    private readonly double[] _sinLimit;
    private readonly int[] _limitKind;
    private readonly double[] _yawLimit;
    private readonly double[] _limitFrame;
    private readonly bool _limited;
    /// <summary>Which kind a limit of its own is drawn as.</summary>
    private const int OwnCone = 3;
    /// <summary>
    /// _p is the current node positions and _q the previous ones, so their difference is velocity.
    /// _rm is a root's unaccepted move, and _b the tether rest positions.
    /// </summary>
    private readonly double[] _p;
    private readonly double[] _q;
    private readonly double[] _rm;
    private readonly double[] _o;
    private readonly double[] _b;
    private readonly bool[] _touch;
    private readonly double[] _calmRel;
    private readonly double[] _sleepRel;
    /// <summary>
    /// Poses are seven numbers: position, then turn as x, y, z, w.
    /// </summary>
    private readonly double[] _sleepAt = new double[7];
    private readonly double[] _calmAt = new double[7];
    private readonly double[] _calmRq = new double[4];
    private readonly double[] _velLast = new double[3];
    private readonly double[] _m = new double[3];
    private double[] _capSleep = Array.Empty<double>();
    private bool[] _capNear = Array.Empty<bool>();
    private double _accel;
    private double _calmAccel;
    private double _calmSpin;
    private double _calmTurn;
    private double _calmMove;
    private double _wakeAccel;
    private double _wakeSpin;
    private double[] _shown;
    private double[] _box = Array.Empty<double>();
    private double[] _world = Array.Empty<double>();
    private int _boxes;
    private double[] _cap = Array.Empty<double>();
    private double[] _capFrom = Array.Empty<double>();
    private double[] _capSub = Array.Empty<double>();
    private double[] _fit = Array.Empty<double>();
    private int _capsules;
    private readonly bool _upright;
    private readonly double _follow;
    private readonly double[] _cur = new double[7];
    private readonly double[] _from = new double[7];
    private readonly double[] _sub = new double[7];
    private readonly double[] _last = new double[7];
    private readonly double[] _t = new double[16];
    private readonly double[] _body = new double[12];
    /// <summary>
    /// Smoothed pose velocity (0-2) and body velocity (3-5), and the first-stage values each is
    /// smoothed from (6-8, 9-11).
    /// </summary>
    private readonly double[] _vel = new double[12];
    private readonly double[] _rq = new double[4];
    private readonly double[] _fq = new double[4];
    private readonly double[] _bound = new double[4];
    private double _time;
    private double _acc;
    private double _f;
    private double _settle;
    private double _calm;
    private bool _asleep;
    private bool _started;
    private bool _seeded;

    public ChainState(ChainShape shape, ChainSpec spec)
    {
        _n = shape.Count;
        if (_n < 2 || shape.Parent[0] != -1)
        {
            throw new ArgumentException("a chain needs a root first and a node below it");
        }

        _step = spec.Step;
        // At least one iteration and one length pass, whatever the spec gives.
        _iterations = Math.Max(spec.Iterations, 1);
        _passes = Math.Max(spec.LengthPasses, 1);
        var weight = spec.Weight;
        var damping = spec.Damping;
        var stiffness = spec.Stiffness;
        _parent = shape.Parent.ToArray();
        _len = shape.Length.ToArray();
        _dir = shape.Dir.ToArray();
        _rigid = shape.Rigid.ToArray();
        _side = shape.Side.ToArray();
        _w = new double[_n];
        _bendK = new double[_n];
        _bendD = new double[_n];
        _radius = new double[_n];
        _cosLimit = new double[_n];
        _sinLimit = new double[_n];
        _limitKind = new int[_n];
        _yawLimit = new double[_n];
        _limitFrame = new double[_n * 6];
        _straight = new bool[_n];
        _held = new bool[_n];
        _p = new double[_n * 3];
        _shown = new double[_n * 3];
        _q = new double[_n * 3];
        _rm = new double[_n * 3];
        _o = new double[_n * 3];
        _b = new double[_n * 3];
        _touch = new bool[_n];
        _rootShare = new double[_n];
        _tether = new double[_n];

        // NOTE: how far each node sits along its chain, and the root each one
        // hangs from. A node's parent always comes first, so this is one pass.
        _rootOf = new int[_n];
        var above = new double[_n];
        var longest = 0.0;
        for (var i = 0; i < _n; i++)
        {
            var p = _parent[i];
            if (p >= i)
            {
                throw new ArgumentException("a parent comes before its node");
            }

            _rootOf[i] = p < 0 ? i : _rootOf[p];
            if (p >= 0)
            {
                // Distance from the root along the chain. Roots stay at 0.
                above[i] = above[p] + _len[i];
                longest = Math.Max(longest, above[i]);
                // NOTE: two joints in a row sharing a direction also share a
                // turn, so one of them is wasted. The limit is measured along
                // it instead: a spring there would pin the joint to the parent
                // and defeat it.
                _straight[i] = _parent[p] >= 0
                               && _dir[i * 3] == _dir[p * 3]
                               && _dir[i * 3 + 1] == _dir[p * 3 + 1]
                               && _dir[i * 3 + 2] == _dir[p * 3 + 2];
            }
        }

        var scale = spec.Scale;
        // Written as !(scale > 0) so NaN is also rejected.
        if (!(scale > 0))
        {
            throw new ArgumentException("a chain's scale must be above 0");
        }

        // Gravity as a drop per step. Example: scale 1, gravity 1, step 1/60 gives 9.81 / 3600 =
        // 0.002725.
        _gravity = G * scale * spec.Gravity * _step * _step;
        _jump = Jump * scale;
        _maxSpeed = MaxSpeed * scale;
        _bodyLimit = BodyLimit * scale;
        _swingDrag = SwingDrag / (longest * weight);
        // Damping moves geometrically from DampSlow to DampFast: 0 gives 0.04, 0.5 gives 0.2, 1
        // gives 1, each divided by weight.
        var drag = DampSlow * Math.Pow(DampFast / DampSlow, damping) / weight;
        // The share of velocity a node keeps each step. Example: drag 0.2, scale 1, longest 1,
        // step 1/60 gives exp(-2 * 0.2 * 3.132 / 60) = 0.979.
        _keep = Math.Exp(-2.0 * Math.Min(drag, 1.0) * Math.Sqrt(G * scale / longest) * _step);
        // Example: stiffness 1, step 1/60 gives bend 2. 2 * 2 = 4 is capped to BendMax 0.25, and
        // the damping of 4 is capped to 0.5 (weight 1).
        var bend = BendRate * stiffness * stiffness * _step;
        _bend = Math.Min(bend * bend / weight, BendMax);
        _bendDamp = Math.Min(2.0 * bend * stiffness * stiffness / weight, BendDampMax);
        // Example: Restore 1, step 1/60 gives 1.5, and 1.5 * 1.5 = 2.25 is capped to 0.5.
        var restore = RestoreRate * spec.Restore * _step;
        _restore = Math.Min(restore * restore / weight, RestoreMax);
        _carry = 1.0 - spec.Inertia;
        // NOTE: how quickly the motion of the body is learned. Not a rate a
        // device asked for, so it stays in frames at the rate they are read.
        _follow = 1.0 - Math.Exp(-_step / Smooth);
        _upright = spec.Upright;
        Array.Copy(shape.BoundTurn, _bound, 4);
        _collide = spec.Collide;
        _margin = spec.Radius * scale * 2;
        // Degrees to radians. Negative becomes 0, and Substep reads 0 as no limit.
        _turnLimit = Math.Max(spec.TurnLimit, 0) * Math.PI / 180.0;
        _tethered = spec.Tether > 0;
        _limitSnap = LimitSnap * scale;
        _sleepBand = SleepBand * scale;
        _sleepRange = SleepRange * scale;
        _sleepAccel = SleepAccel * scale;
        _sleepMove = SleepMove * scale;
        _calmRel = new double[_n * 3];
        _sleepRel = new double[_n * 3];

        // NOTE: how strongly a node turns with what it holds up, as against
        // moving itself, and how far from its root each one is fixed. Shared
        // out by mass it would move nothing at all: the points of a chain are
        // light as tips, the root absolutely heavy, so the root would stand and
        // the weight would be thrown at full strength onto the next point up.
        var follow = Math.Clamp(spec.RootFollow, 0, 1);
        for (var i = 0; i < _n; i++)
        {
            if (_parent[i] < 0)
            {
                continue;
            }

            // Example: with a follow of 1, a node halfway along the longest reach takes 0.75 of
            // the turn, and the farthest tip takes 0.
            var high = above[i] / longest;
            _rootShare[i] = follow * (1.0 - high * high);
            // The slack a node may have grows with its distance along the chain.
            _tether[i] = Math.Max(spec.Tether, 0) * above[i];
            _w[i] = 1.0 / shape.Mass[i];
            _bendK[i] = _bend * shape.Bend[i];
            _bendD[i] = _bendDamp * shape.Bend[i];
            // A negative radius on a node means the spec's radius is used.
            _radius[i] = (shape.Radius[i] < 0 ? spec.Radius : shape.Radius[i]) * scale;
            // With no limit of its own a node gets a cone of the spec's angle, or 180 degrees
            // (none) when that is not positive.
            var limit = shape.Limit[i] ?? ChainLimit.Cone(spec.AngleLimit > 0 ? spec.AngleLimit : 180);
            var half = Math.Min(limit.Angle, 180);
            // -2 and -1 mark a node with no limit. Limits skips any kind below 0.
            _cosLimit[i] = -2;
            _limitKind[i] = -1;
            // do/while(false) only so break can leave early.
            do
            {
                // Treated as unlimited: a cone of 180 degrees, or a spherical limit of 180 whose
                // yaw is at least 90 degrees. A hinge is always limited.
                if (limit.Kind == ChainLimitKind.Cone ? half >= 180 : limit.Kind == ChainLimitKind.Spherical && half >= 180 && limit.Yaw >= RestoreRate)
                {
                    // NOTE: unlimited, so nothing holds it back.
                    break;
                }

                _limited = true;
                // Held nodes read the pose's turn itself rather than the upright rest turn.
                _held[i] = half == 0 && (limit.Kind != ChainLimitKind.Spherical || limit.Yaw == 0);
                _cosLimit[i] = Math.Cos(half * Math.PI / 180.0);
                _sinLimit[i] = Math.Sin(half * Math.PI / 180.0);
                // The yaw allowance is capped at 90 degrees and kept in radians.
                _yawLimit[i] = Math.Min(limit.Yaw, RestoreRate) * Math.PI / 180.0;
                if (limit.Kind == ChainLimitKind.Cone && limit.OwnCentre)
                {
                    // NOTE: a cone's own shape is drawn through the joint as it
                    // swings in space.
                    _limitKind[i] = OwnCone;
                    break;
                }

                _limitKind[i] = (int)limit.Kind;
                var cx = limit.OwnCentre ? _dir[i * 3] : limit.CentreX;
                var cy = limit.OwnCentre ? _dir[i * 3 + 1] : limit.CentreY;
                var cz = limit.OwnCentre ? _dir[i * 3 + 2] : limit.CentreZ;
                var mag = Math.Sqrt(cx * cx + cy * cy + cz * cz);
                cx /= mag;
                cy /= mag;
                cz /= mag;
                var ax = limit.AxisX;
                var ay = limit.AxisY;
                var az = limit.AxisZ;
                // The axis is made perpendicular to the centre.
                var dot = ax * cx + ay * cy + az * cz;
                ax -= cx * dot;
                ay -= cy * dot;
                az -= cz * dot;
                var am = Math.Sqrt(ax * ax + ay * ay + az * az);
                if (am < 1e-9)
                {
                    if (limit.Kind != ChainLimitKind.Cone)
                    {
                        throw new ArgumentException("a hinge or spherical limit's axis lies along its centre");
                    }

                    // NOTE: a cone defaults its axis to one of its own when the
                    // caller gives none.
                    ax = Math.Abs(cx) < 0.9 ? 1 : 0;
                    ay = 1 - ax;
                    az = 0;
                    dot = ax * cx + ay * cy;
                    ax -= cx * dot;
                    ay -= cy * dot;
                    az -= cz * dot;
                    am = Math.Sqrt(ax * ax + ay * ay + az * az);
                }

                // Six numbers per node: the unit centre, then the unit axis.
                var o = i * 6;
                _limitFrame[o] = cx;
                _limitFrame[o + 1] = cy;
                _limitFrame[o + 2] = cz;
                _limitFrame[o + 3] = ax / am;
                _limitFrame[o + 4] = ay / am;
                _limitFrame[o + 5] = az / am;
            }
            while (false);
        }

        // _side holds pairs of node indices, and each pair keeps the distance it has at rest.
        _sideLen = new double[_side.Length / 2];
        var offset = new double[_n * 3];
        for (var i = 0; i < _n; i++)
        {
            var o = i * 3;
            var p = _parent[i] * 3;
            for (var k = 0; k < 3; k++)
            {
                // Rest-frame offsets. A root's offset is its direction alone, not scaled by a
                // length.
                offset[o + k] = p < 0 ? _dir[o + k] : offset[p + k] + _dir[o + k] * _len[i];
            }
        }

        for (var j = 0; j < _sideLen.Length; j++)
        {
            var b = _side[j * 2] * 3;
            var c = _side[j * 2 + 1] * 3;
            var dx = offset[c] - offset[b];
            var dy = offset[c + 1] - offset[b + 1];
            var dz = offset[c + 2] - offset[b + 2];
            _sideLen[j] = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>Node positions, three numbers each, roots first.</summary>
    public double[] Nodes => _shown;

    public int Count => _n;

    public int Boxes => _boxes;

    /// <summary>Where the root ended the last step.</summary>
    public double[] Anchor => _cur;

    /// <summary>
    /// Adds a box, as it is placed on the body's frame, with the side it has in
    /// each of the frame's three directions.
    /// </summary>
    public void AddBox(double[] anchor, double[] body, double[] min, double[] max)
    {
        // Each box takes 15 numbers in the anchor's frame: centre, three unit axes and three half
        // sizes.
        var at = _boxes * 15;
        if (_box.Length < at + 15)
        {
            Array.Resize(ref _box, at + 15);
            Array.Resize(ref _world, at + 15);
        }

        Pose(anchor, _sub);
        var cx = (min[0] + max[0]) / 2.0;
        var cy = (min[1] + max[1]) / 2.0;
        var cz = (min[2] + max[2]) / 2.0;
        // The body matrix is read as a column-major transform with its position in 12-14, as in
        // Pose.
        var tx = body[0] * cx + body[4] * cy + body[8] * cz + body[12] - _sub[0];
        var ty = body[1] * cx + body[5] * cy + body[9] * cz + body[13] - _sub[1];
        var tz = body[2] * cx + body[6] * cy + body[10] * cz + body[14] - _sub[2];
        Rotate(-_sub[3], -_sub[4], -_sub[5], _sub[6], tx, ty, tz, _box, at);
        for (var j = 0; j < 3; j++)
        {
            var ax = body[j * 4];
            var ay = body[j * 4 + 1];
            var az = body[j * 4 + 2];
            var mag = Math.Sqrt(ax * ax + ay * ay + az * az);
            // Half sizes are scaled by the axis length, so a scaled body gives the box its drawn
            // size.
            _box[at + 12 + j] = (max[j] - min[j]) / 2.0 * mag;
            // A zero-length axis is left as zero.
            if (mag > 0)
            {
                ax /= mag;
                ay /= mag;
                az /= mag;
            }

            Rotate(-_sub[3], -_sub[4], -_sub[5], _sub[6], ax, ay, az, _box, at + 3 + j * 3);
        }

        // NOTE: the face it lies nearest, whose side the points of the chain
        // may not come through. A face nothing near faces has no wall.
        var face = -1;
        var nearest = double.MaxValue;
        for (var j = 0; j < 3; j++)
        {
            // The anchor's coordinate along axis j, measured from the box centre.
            var dot = -(_box[at] * _box[at + 3 + j * 3]
                        + _box[at + 1] * _box[at + 4 + j * 3]
                        + _box[at + 2] * _box[at + 5 + j * 3]);
            var clear = _box[at + 12 + j] - Math.Abs(dot);
            // The anchor lies outside the box, so it is kept whole.
            if (clear <= 0)
            {
                _boxes++;
                return;
            }

            if (clear < nearest)
            {
                nearest = clear;
                face = j;
            }
        }

        // NOTE: the thickness of the wall between the limit the chain is held
        // at and the face it lies against, which the box is shrunk by so the
        // chain rests against it rather than going through it. A box too thin
        // for that is left out.
        var side = -(_box[at] * _box[at + 3 + face * 3]
                     + _box[at + 1] * _box[at + 4 + face * 3]
                     + _box[at + 2] * _box[at + 5 + face * 3]);
        var thick = _box[at + 12 + face];
        // The box is cut down along that axis to end _margin short of the anchor, on the side away
        // from it. Example: half size 1, anchor at 0.4, margin 0.1 gives a span of -1 to 0.3, so
        // the centre moves by -0.35 and the half size becomes 0.65.
        double lower = side >= 0 ? -thick : side + _margin;
        double upper = side >= 0 ? side - _margin : thick;
        if (upper <= lower)
        {
            // The slot is not counted, so the next AddBox writes over it.
            return;
        }

        var middle = (lower + upper) / 2.0;
        _box[at] += _box[at + 3 + face * 3] * middle;
        _box[at + 1] += _box[at + 4 + face * 3] * middle;
        _box[at + 2] += _box[at + 5 + face * 3] * middle;
        _box[at + 12 + face] = (upper - lower) / 2.0;
        _boxes++;
    }

    public int Capsules
    {
        get => _capsules;
        set
        {
            // Negative counts become zero. The arrays only grow, so shrinking keeps the old
            // storage.
            _capsules = Math.Max(value, 0);
            if (_cap.Length >= _capsules * 7)
            {
                return;
            }

            Array.Resize(ref _cap, _capsules * 7);
            Array.Resize(ref _capFrom, _capsules * 7);
            Array.Resize(ref _capSub, _capsules * 7);
            Array.Resize(ref _capSleep, _capsules * 7);
            Array.Resize(ref _capNear, _capsules);
            var from = _fit.Length;
            Array.Resize(ref _fit, _capsules);
            // NaN marks a capsule not yet fitted. Once fitted it stays fitted, because Fit only
            // fills NaN entries.
            Array.Fill(_fit, double.NaN, from, _capsules - from);
        }
    }

    public void SetCapsule(int i, double ax, double ay, double az, double bx, double by, double bz, double radius)
    {
        var o = i * 7;
        _cap[o] = ax;
        _cap[o + 1] = ay;
        _cap[o + 2] = az;
        _cap[o + 3] = bx;
        _cap[o + 4] = by;
        _cap[o + 5] = bz;

        // NOTE: never more than the chain can be pushed out of, so a surface
        // end-on to it does not grow to fill the whole space around it.
        _cap[o + 6] = double.IsNaN(_fit[i]) ? radius : Math.Min(radius, _fit[i]);
    }

    /// <summary>Put the chain at rest along the pose it is held at.</summary>
    public void Rest(double[] anchor)
    {
        // _p and _q are set equal, so the chain starts with no velocity.
        Pose(anchor, _cur);
        RestTurn(_cur);
        for (var i = 0; i < _n; i++)
        {
            var o = i * 3;
            var p = _parent[i] * 3;
            if (p < 0)
            {
                Rotate(_cur[3], _cur[4], _cur[5], _cur[6], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
                _p[o] = _q[o] = _cur[0] + _t[0];
                _p[o + 1] = _q[o + 1] = _cur[1] + _t[1];
                _p[o + 2] = _q[o + 2] = _cur[2] + _t[2];
                continue;
            }

            var turn = TurnOf(i);
            Rotate(turn[0], turn[1], turn[2], turn[3], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
            _p[o] = _q[o] = _p[p] + _t[0] * _len[i];
            _p[o + 1] = _q[o + 1] = _p[p + 1] + _t[1] * _len[i];
            _p[o + 2] = _q[o + 2] = _p[p + 2] + _t[2] * _len[i];
        }

        // The next Update interpolates from this pose.
        Array.Copy(_cur, _from, 7);
        Array.Copy(_cur, _last, 7);

        // NOTE: where it already is, however it was last driven, so the body
        // does not jump into place the first time it is seen.
        Fit();
        Array.Copy(_cap, _capFrom, _capsules * 7);
        // NaN here makes the body test in Update fail on the next call, so that call rests again
        // and seeds all twelve body values.
        Array.Fill(_body, double.NaN);
        // Track's first sample then takes full weight.
        _seeded = false;
        _acc = 0;
        _started = true;
        _settle = 0;
        _calm = 0;
        _asleep = false;
        Array.Copy(_p, _shown, _p.Length);
    }

    /// <summary>Let it begin again at rest the next time it is driven.</summary>
    public void Restart() => _started = false;

    public bool Asleep => _asleep;

    /// <summary>How far the farthest node has strayed from where it would hang at rest.</summary>
    public double Strayed()
    {
        RestTurn(_cur);
        // Allocates each call. Roots never count towards the result.
        var rest = new double[_n * 3];
        var farthest = 0.0;
        for (var i = 0; i < _n; i++)
        {
            var o = i * 3;
            var p = _parent[i] * 3;
            if (p < 0)
            {
                Rotate(_cur[3], _cur[4], _cur[5], _cur[6], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
                rest[o] = _cur[0] + _t[0];
                rest[o + 1] = _cur[1] + _t[1];
                rest[o + 2] = _cur[2] + _t[2];
                continue;
            }

            var turn = TurnOf(i);
            Rotate(turn[0], turn[1], turn[2], turn[3], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
            rest[o] = rest[p] + _t[0] * _len[i];
            rest[o + 1] = rest[p + 1] + _t[1] * _len[i];
            rest[o + 2] = rest[p + 2] + _t[2] * _len[i];
            var dx = _shown[o] - rest[o];
            var dy = _shown[o + 1] - rest[o + 1];
            var dz = _shown[o + 2] - rest[o + 2];
            farthest = Math.Max(farthest, Math.Sqrt(dx * dx + dy * dy + dz * dz));
        }

        return farthest;
    }

    public (double, double) CapsuleState(int c) => (_cap[c * 7 + 6], _fit[c]);

    /// <summary>Moves the chain towards where the pose and body have come to rest.</summary>
    public void Update(double time, double[] anchor, double[] body)
    {
        var bodies = _body;
        Pose(anchor, _cur);
        var t = time - _time;
        var mx = _cur[0] - _from[0];
        var my = _cur[1] - _from[1];
        var mz = _cur[2] - _from[2];
        var bx = body[0] - bodies[0];
        var by = body[1] - bodies[1];
        var bz = body[2] - bodies[2];
        var dot = Math.Abs(_cur[3] * _from[3] + _cur[4] * _from[4] + _cur[5] * _from[5] + _cur[6] * _from[6]);
        // The chain is put back at rest instead of simulated in any of these cases: it was never
        // started, more than Gap (0.25 s) has passed, time ran backwards, the anchor or the body
        // jumped further than Jump * scale, or the turn changed by more than 90 degrees. A |dot|
        // of 0.7071 is a turn of 2 * acos(0.7071) = 90 degrees. The tests are written as !(a <= b)
        // so a NaN also forces the reset.
        if (!_started || t > Gap || t < 0 || !(mx * mx + my * my + mz * mz <= _jump * _jump)
                      || !(bx * bx + by * by + bz * bz <= _jump * _jump) || dot < TurnJump)
        {
            _time = time;
            Rest(anchor);
            for (var b = 0; b < 12; b++)
            {
                bodies[b] = body[b % 3];
            }

            return;
        }

        // _body holds the body position at the last Update (0-2), at this one (3-5), interpolated
        // to this step (6-8), and at the previous step (9-11).
        bodies[3] = body[0];
        bodies[4] = body[1];
        bodies[5] = body[2];
        _time = time;
        _acc += t;
        // Whole fixed steps only. The remainder is kept for the next call. Example: step 1/60 and
        // 0.02 s elapsed gives 1 step with 0.00333 s left over.
        var steps = (int)Math.Floor(_acc / _step);
        _acc -= steps * _step;
        // With more than MaxSteps whole steps due, the earliest are dropped. The first one kept (s
        // == skip) only carries the chain along with the pose. Example: 30 steps gives skip 6, so
        // s runs 6..30 and step 6 is carried without physics. With 24 or fewer, skip is 0 and the
        // loop starts at 1, so every step is simulated.
        var skip = Math.Max(0, steps - MaxSteps);
        for (var s = Math.Max(skip, 1); s <= steps; s++)
        {
            // f is how far from _from to _cur the pose is at the end of step s. The last step ends
            // short of _cur by the leftover _acc. Example: t 0.02, step 1/60, leftover 0.00333
            // gives f = 1 - 0.00333 / 0.02 = 0.833. The loop only runs when t > 0, because a whole
            // step needs new time added.
            var f = 1.0 - (_acc + (steps - s) * _step) / t;
            _f = f;
            _sub[0] = _from[0] + (_cur[0] - _from[0]) * f;
            _sub[1] = _from[1] + (_cur[1] - _from[1]) * f;
            _sub[2] = _from[2] + (_cur[2] - _from[2]) * f;
            Slerp(_from, _cur, f, _sub);
            for (var a = 0; a < 3; a++)
            {
                bodies[6 + a] = bodies[a] + (bodies[3 + a] - bodies[a]) * f;
            }

            if (s == skip)
            {
                if (_asleep)
                {
                    Sleeping();
                }
                else
                {
                    Follow();
                }
            }
            else
            {
                Track();
                if (_asleep && !Woken())
                {
                    Sleeping();
                }
                else
                {
                    Substep();
                }
            }

            // _last is always the pose at the end of the previous step. Follow, Substep,
            // TurnAbout, Carried and Show turn points about it.
            Array.Copy(_sub, _last, 7);
            bodies[9] = bodies[6];
            bodies[10] = bodies[7];
            bodies[11] = bodies[8];
        }

        Array.Copy(_cur, _from, 7);
        Array.Copy(_cap, _capFrom, _capsules * 7);
        bodies[0] = bodies[3];
        bodies[1] = bodies[4];
        bodies[2] = bodies[5];
        // Simulation stops at the last whole step, at pose _last rather than _cur. The shown
        // points are carried rigidly from one to the other, and _p keeps the simulated positions.
        Show();
    }

    /// <summary>
    /// Offsets the points accumulated since the pose they were accumulated at,
    /// so they sit in the space they are drawn in.
    /// </summary>
    private void Show()
    {
        var ax = _last[3];
        var ay = _last[4];
        var az = _last[5];
        var aw = _last[6];
        var bx = _cur[3];
        var by = _cur[4];
        var bz = _cur[5];
        var bw = _cur[6];
        var hx = bw * -ax + bx * aw + by * -az - bz * -ay;
        var hy = bw * -ay - bx * -az + by * aw + bz * -ax;
        var hz = bw * -az + bx * -ay - by * -ax + bz * aw;
        var hw = bw * aw - bx * -ax - by * -ay - bz * -az;
        for (var i = 0; i < _n * 3; i += 3)
        {
            // The turn from _last to _cur, about _last's position.
            Rotate(hx, hy, hz, hw, _p[i] - _last[0], _p[i + 1] - _last[1], _p[i + 2] - _last[2], _t, 0);
            _shown[i] = _cur[0] + _t[0];
            _shown[i + 1] = _cur[1] + _t[1];
            _shown[i + 2] = _cur[2] + _t[2];
        }
    }

    private bool Woken()
    {
        RestTurn(_sub);
        var moved = _accel > _wakeAccel || Turn(_last, _sub) > _wakeSpin * _step
                    || Turn(_sleepAt, _sub) > WakeMargin * SleepTurn || Away(_sleepAt) > _sleepRange;
        for (var c = 0; !moved && c < _capsules * 7; c += 7)
        {
            // A capsule the chain lay close to wakes it on a move of SleepBand * scale, any other
            // on SleepMove * scale.
            var threshold = _capNear[c / 7] ? _sleepBand : _sleepMove;
            for (var a = 0; !moved && a < 6; a += 3)
            {
                InChain(_cap, c + a);
                var ux = _t[0] - _capSleep[c + a];
                var uy = _t[1] - _capSleep[c + a + 1];
                var uz = _t[2] - _capSleep[c + a + 2];
                moved = ux * ux + uy * uy + uz * uz > threshold * threshold;
            }
        }

        if (_collide && !moved)
        {
            // Capsules are interpolated to this step before the overlap test. _f was set for this
            // step by Update.
            for (var c = 0; c < _capsules * 7; c++)
            {
                _capSub[c] = _capFrom[c] + (_cap[c] - _capFrom[c]) * _f;
            }

            for (var c = 0; c < _capsules && !moved; c++)
            {
                moved = Inside(c * 7, _sleepBand);
            }
        }

        if (!moved)
        {
            return false;
        }

        // _calm restarts, so the chain has to stay still for SleepTime again before sleeping.
        _asleep = false;
        _calm = 0;
        return true;
    }

    private void Sleeping()
    {
        RestTurn(_sub);
        for (var i = 0; i < _n; i++)
        {
            var o = i * 3;
            if (_parent[i] < 0)
            {
                RootAt(o);
                _p[o] = _q[o] = _t[0];
                _p[o + 1] = _q[o + 1] = _t[1];
                _p[o + 2] = _q[o + 2] = _t[2];
                continue;
            }

            var r = _rootOf[i] * 3;
            var turn = TurnOf(_rootOf[i]);
            Rotate(turn[0], turn[1], turn[2], turn[3], _sleepRel[r], _sleepRel[r + 1], _sleepRel[r + 2], _t, 0);
            // Subtracting the root's turned offset from the root's new place gives where the pose
            // puts the chain. Each node is then set at its own recorded offset from there.
            var fx = _p[r] - _t[0];
            var fy = _p[r + 1] - _t[1];
            var fz = _p[r + 2] - _t[2];
            turn = TurnOf(i);
            Rotate(turn[0], turn[1], turn[2], turn[3], _sleepRel[o], _sleepRel[o + 1], _sleepRel[o + 2], _t, 0);
            // The previous position takes the node's old place, so this carried move reads as
            // velocity if it wakes.
            _q[o] = _p[o];
            _q[o + 1] = _p[o + 1];
            _q[o + 2] = _p[o + 2];
            _p[o] = fx + _t[0];
            _p[o + 1] = fy + _t[1];
            _p[o + 2] = fz + _t[2];
        }
    }

    /// <summary>The pose a piece of chain records itself against.</summary>
    private void InChain(int i, int o)
    {
        var t = TurnOf(i);
        // The node's offset from the pose, in the frame of its turn.
        Rotate(-t[0], -t[1], -t[2], t[3], _p[o] - _sub[0], _p[o + 1] - _sub[1], _p[o + 2] - _sub[2], _t, 0);
    }

    private double Away(double[] a) => Math.Sqrt((_sub[0] - a[0]) * (_sub[0] - a[0])
                                                 + (_sub[1] - a[1]) * (_sub[1] - a[1])
                                                 + (_sub[2] - a[2]) * (_sub[2] - a[2]));

    private static double Turn(double[] a, double[] b) => Turn(a, 3, b, 3);

    private static double Turn(double[] a, int i, double[] b, int j) =>
        2.0 * Math.Acos(Math.Min(Math.Abs(a[i] * b[j] + a[i + 1] * b[j + 1] + a[i + 2] * b[j + 2] + a[i + 3] * b[j + 3]), 1.0));

    /// <summary>A pose moves what it records itself against, so its offsets move with it.</summary>
    private void InChain(double[] x, int o)
    {
        Rotate(-_rq[0], -_rq[1], -_rq[2], _rq[3], x[o] - _sub[0], x[o + 1] - _sub[1], x[o + 2] - _sub[2], _t, 0);
    }

    private void Track()
    {
        var bodies = _body;
        var b = _vel;
        var px = _sub[0] - _last[0];
        var py = _sub[1] - _last[1];
        var pz = _sub[2] - _last[2];
        var rx = bodies[6] - bodies[9];
        var ry = bodies[7] - bodies[10];
        var rz = bodies[8] - bodies[11];
        // The first step after a rest takes the raw values and reports no acceleration.
        var w = _seeded ? _follow : 1.0;
        _velLast[0] = b[0];
        _velLast[1] = b[1];
        _velLast[2] = b[2];
        b[6] += (px / _step - b[6]) * w;
        b[7] += (py / _step - b[7]) * w;
        b[8] += (pz / _step - b[8]) * w;
        b[9] += (rx / _step - b[9]) * w;
        b[10] += (ry / _step - b[10]) * w;
        b[11] += (rz / _step - b[11]) * w;
        for (var i = 0; i < 6; i++)
        {
            // A second smoothing stage, after the one above.
            b[i] += (b[i + 6] - b[i]) * w;
        }

        // NOTE: judged on the motion the body is being given, beneath the
        // smoothing that joints it up to the events that carry it. Feet driving
        // the body with spring forces give it nothing that data can see.
        var ax = b[0] - _velLast[0];
        var ay = b[1] - _velLast[1];
        var az = b[2] - _velLast[2];
        _accel = _seeded ? Math.Sqrt(ax * ax + ay * ay + az * az) / _step : 0;
        _seeded = true;
    }

    /// <summary>Where a point held at a piece of the chain ends up at the pose's root.</summary>
    private void RootAt(int o)
    {
        // A root's direction is an offset from the pose, turned by the pose's own turn rather than
        // the rest turn.
        Rotate(_sub[3], _sub[4], _sub[5], _sub[6], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
        _t[0] += _sub[0];
        _t[1] += _sub[1];
        _t[2] += _sub[2];
    }

    /// <summary>
    /// Parts move with the pose, and their speed is still learned from how the
    /// body moves, so they can be taken straight from the pose every step.
    /// Anything acting on its own (spring sway, an object hanging from it) is
    /// free until it settles, which is what keeps a body from being flung out
    /// the frame the pose jumps by more than a tether will hold it for.
    /// </summary>
    private void Follow()
    {
        var x = _last[3];
        var y = _last[4];
        var z = _last[5];
        var w = _last[6];
        var cx = _sub[3];
        var cy = _sub[4];
        var cz = _sub[5];
        var cw = _sub[6];
        var hx = cw * -x + cx * w + cy * -z - cz * -y;
        var hy = cw * -y - cx * -z + cy * w + cz * -x;
        var hz = cw * -z + cx * -y - cy * -x + cz * w;
        var hw = cw * w - cx * -x - cy * -y - cz * -z;
        for (var i = 0; i < _n; i++)
        {
            var o = i * 3;
            if (_parent[i] < 0)
            {
                RootAt(o);
                _p[o] = _q[o] = _t[0];
                _p[o + 1] = _q[o + 1] = _t[1];
                _p[o + 2] = _q[o + 2] = _t[2];
                continue;
            }

            // Both positions are carried rigidly, so no velocity is gained while steps are
            // skipped.
            Carried(_p, o, hx, hy, hz, hw);
            Carried(_q, o, hx, hy, hz, hw);
        }
    }

    private void Substep()
    {
        var b = _vel;
        var px = _sub[0] - _last[0];
        var py = _sub[1] - _last[1];
        var pz = _sub[2] - _last[2];
        // keep is the share of the body's velocity the chain is carried with. Above BodyLimit it
        // is raised towards 1. Example: keep 0 and a speed of 20 against a limit of 10 gives keep
        // = 0.5.
        var keep = _carry;
        var speed = Math.Sqrt(b[3] * b[3] + b[4] * b[4] + b[5] * b[5]);
        if (speed > _bodyLimit)
        {
            keep += (1.0 - keep) * (1.0 - _bodyLimit / speed);
        }

        // The accepted motion this step is the pose's own move, plus the body's velocity scaled by
        // keep, less the pose's smoothed velocity, over one step.
        var tx = (b[3] * keep - b[0]) * _step + px;
        var ty = (b[4] * keep - b[1]) * _step + py;
        var tz = (b[5] * keep - b[2]) * _step + pz;

        // NOTE: eased from zero over SETTLE seconds rather than arriving at
        // full rate the instant the body is seen, or the chain kicks in.
        var calm = _settle;
        _settle = Math.Min(_settle + _step / Settle, 1.0);
        tx = px + (tx - px) * calm;
        ty = py + (ty - py) * calm;
        tz = pz + (tz - pz) * calm;
        // r is what the pose moved beyond the accepted motion. Nodes are given it as displacement,
        // and Move reads it from _m.
        var rx = px - tx;
        var ry = py - ty;
        var rz = pz - tz;
        _m[0] = rx;
        _m[1] = ry;
        _m[2] = rz;
        // Per-step speed cap. Example: MaxSpeed 5, scale 1, step 1/60 gives 0.0833 per step.
        var cap = _maxSpeed * _step;
        var x = _last[3];
        var y = _last[4];
        var z = _last[5];
        var w = _last[6];
        var cx = _sub[3];
        var cy = _sub[4];
        var cz = _sub[5];
        var cw = _sub[6];
        // The relative turn from _last to _sub. Its scalar part is hw, flipped to be non-negative
        // so angle is the short way round.
        var hx = cw * -x + cx * w + cy * -z - cz * -y;
        var hy = cw * -y - cx * -z + cy * w + cz * -x;
        var hz = cw * -z + cx * -y - cy * -x + cz * w;
        var hw = cw * w - cx * -x - cy * -y - cz * -z;
        if (hw < 0)
        {
            hx = -hx;
            hy = -hy;
            hz = -hz;
            hw = -hw;
        }

        var angle = 2.0 * Math.Acos(Math.Min(hw, 1.0));
        // When the pose turns faster than _turnLimit per second, slow is the share of this step's
        // turn the chain follows outright. Example: a limit of pi (180 degrees a second), step
        // 1/60 and a turn of 0.2 rad gives 1 - 0.05236 / 0.2 = 0.738. It is 0 when there is no
        // limit or the turn is under it.
        var slow = _turnLimit > 0 && angle > _turnLimit * _step ? 1.0 - _turnLimit * _step / angle : 0.0;

        // NOTE: eased in over the same time as the translation above, or the
        // whole chain winds round all at once.
        slow = 1.0 - (1.0 - slow) * calm;
        for (var k = 0; k < _n; k++)
        {
            var i = k * 3;
            if (_parent[k] < 0)
            {
                // NOTE: the root sits where the pose does, and what it moved
                // beyond the accepted motion is kept for its children to pull
                // against.
                RootAt(i);
                _rm[i] = _t[0] - _p[i] - tx;
                _rm[i + 1] = _t[1] - _p[i + 1] - ty;
                _rm[i + 2] = _t[2] - _p[i + 2] - tz;
                _p[i] = _q[i] = _t[0];
                _p[i + 1] = _q[i + 1] = _t[1];
                _p[i + 2] = _q[i + 2] = _t[2];
                continue;
            }

            _o[i] = _p[i];
            _o[i + 1] = _p[i + 1];
            _o[i + 2] = _p[i + 2];

            // NOTE: how much of the turn is given to a point, by its distance
            // from the root.
            var fix = slow + (1.0 - slow) * _rootShare[k];
            if (fix > 0 && angle > 1e-12)
            {
                var ax = hx * fix;
                var ay = hy * fix;
                var az = hz * fix;
                // A blend between no turn and the full relative turn by fix, renormalised. fix 1
                // gives the whole turn, 0 gives none.
                var aw = 1.0 - fix + hw * fix;
                var len = Math.Sqrt(ax * ax + ay * ay + az * az + aw * aw);
                ax /= len;
                ay /= len;
                az /= len;
                aw /= len;
                // Both the current and previous positions are turned, so the turn itself adds no
                // velocity.
                TurnAbout(_p, i, ax, ay, az, aw);
                TurnAbout(_q, i, ax, ay, az, aw);
            }

            // The node's own velocity, less the pose's unaccepted motion. Faster swings lose more:
            // with mag 0.05 and a drag of 0.5 it is scaled by exp(-0.025) = 0.975 on top of _keep.
            // It is scaled again by (1 - slow), so a node the turn carries outright keeps none.
            var dx = _p[i] - _q[i] - rx;
            var dy = _p[i + 1] - _q[i + 1] - ry;
            var dz = _p[i + 2] - _q[i + 2] - rz;
            var mag = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            var scale = _keep * Math.Exp(-_swingDrag * mag) * (1.0 - slow);
            dx *= scale;
            dy *= scale;
            dz *= scale;
            mag *= scale;
            if (mag > cap)
            {
                var clip = cap / mag;
                dx *= clip;
                dy *= clip;
                dz *= clip;
            }

            // The node moves with the accepted motion first, and that spot becomes its previous
            // position. r, the kept velocity and gravity are then added, so only those count as
            // motion in the corrections below. Gravity always acts along -Y.
            _p[i] += tx;
            _p[i + 1] += ty;
            _p[i + 2] += tz;
            _q[i] = _p[i];
            _q[i + 1] = _p[i + 1];
            _q[i + 2] = _p[i + 2];
            _p[i] += rx + dx;
            _p[i + 1] += ry + dy - _gravity;
            _p[i + 2] += rz + dz;
        }

        // Cleared every step. Collisions set it, and Tether leaves touching nodes alone.
        Array.Clear(_touch, 0, _n);
        for (var box = 0; box < _boxes; box++)
        {
            var at = box * 15;
            Rotate(_sub[3], _sub[4], _sub[5], _sub[6], _box[at], _box[at + 1], _box[at + 2], _world, at);
            _world[at] += _sub[0];
            _world[at + 1] += _sub[1];
            _world[at + 2] += _sub[2];
            for (var a = 0; a < 3; a++)
            {
                Rotate(_sub[3], _sub[4], _sub[5], _sub[6], _box[at + 3 + a * 3], _box[at + 4 + a * 3],
                    _box[at + 5 + a * 3], _world, at + 3 + a * 3);
            }

            _world[at + 12] = _box[at + 12];
            _world[at + 13] = _box[at + 13];
            _world[at + 14] = _box[at + 14];
        }

        for (var k = 0; k < _capsules * 7; k++)
        {
            _capSub[k] = _capFrom[k] + (_cap[k] - _capFrom[k]) * _f;
        }

        if (_bend > 0 || _restore > 0 || _limited || _tethered)
        {
            RestTurn(_sub);
        }

        if (_bend > 0 || _restore > 0)
        {
            Bend(rx, ry, rz);
        }

        // In each iteration: limits, lengths (_passes times), side links at half stiffness, limits
        // again, then collisions. Limits come on both sides of the length holding so neither
        // leaves the other undone for long.
        for (var pass = 0; pass < _iterations; pass++)
        {
            if (_limited)
            {
                Limits();
            }

            for (var reach = 0; reach < _passes; reach++)
            {
                for (var k = 0; k < _n; k++)
                {
                    if (_parent[k] >= 0)
                    {
                        // A root's weight is always 0, so Hold never moves it.
                        Hold(_parent[k] * 3, k * 3, _len[k], _w[_parent[k]], _w[k], 1.0);
                    }
                }
            }

            for (var s = 0; s < _sideLen.Length; s++)
            {
                Hold(_side[s * 2] * 3, _side[s * 2 + 1] * 3, _sideLen[s], _w[_side[s * 2]], _w[_side[s * 2 + 1]],
                    SideStiffness);
            }

            if (_limited)
            {
                Limits();
            }

            if (_collide)
            {
                for (var e = 0; e < _boxes; e++)
                {
                    PushOutOfBox(e * 15);
                }

                for (var e = 0; e < _capsules; e++)
                {
                    PushOutOfCapsule(e * 7);
                }
            }
        }

        if (_tethered)
        {
            Tether();
        }

        // NOTE: two opposing limits pulling against each other can stretch a
        // link past its length, which a rope may hang under but a chain held
        // rigid may not, so this restores it after the pulls above.
        for (var k = 0; k < _n; k++)
        {
            if (_parent[k] >= 0)
            {
                var i = k * 3;
                var p = _parent[k] * 3;
                var max = _len[k];
                var dx = _p[i] - _p[p];
                var dy = _p[i + 1] - _p[p + 1];
                var dz = _p[i + 2] - _p[p + 2];
                var mag = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (mag < 1e-9 || (mag <= max && !_rigid[k]))
                {
                    continue;
                }

                var clip = max / mag;
                Move(i, _p[p] + dx * clip - _p[i], _p[p + 1] + dy * clip - _p[i + 1], _p[p + 2] + dz * clip - _p[i + 2],
                    CalmLength);
            }
        }

        // NOTE: once more after the last limit in case it reached past a
        // surface a link is otherwise resting against.
        if (_collide)
        {
            for (var e = 0; e < _capsules; e++)
            {
                PushOutOfCapsule(e * 7);
            }
        }

        Rested(angle);
    }

    /// <summary>
    /// Lets the chain fall asleep once it has stayed still long enough, and
    /// records what it needs to be woken again.
    /// </summary>
    private void Rested(double turn)
    {
        if (_settle < 1.0)
        {
            // NOTE: not yet eased in, so what it settles into is not yet
            // meant to stand.
            _calm = 0;
            return;
        }

        RestTurn(_sub);
        // On the first calm step the reference offsets, acceleration, spin and pose are recorded.
        // Nothing is judged until the next step.
        if (_calm == 0)
        {
            for (var i = 0; i < _n; i++)
            {
                if (_parent[i] >= 0)
                {
                    var o = i * 3;
                    InChain(i, o);
                    _calmRel[o] = _t[0];
                    _calmRel[o + 1] = _t[1];
                    _calmRel[o + 2] = _t[2];
                }
            }

            _calm = _step;
            _calmAccel = _accel;
            _calmSpin = turn / _step;
            _calmTurn = _calmMove = 0;
            Array.Copy(_sub, _calmAt, 7);
            Array.Copy(_rq, _calmRq, 4);
            return;
        }

        // NOTE: the pose being followed is judged by whether it has moved, not
        // by where it is.
        var moved = Away(_calmAt);
        if (moved > _sleepRange || Turn(_calmAt, _sub) > SleepTurn)
        {
            _calm = 0;
            return;
        }

        _calmMove = Math.Max(_calmMove, moved);
        _calmTurn = Math.Max(_calmTurn, Turn(_calmRq, 0, _rq, 0));
        for (var i = 0; i < _n; i++)
        {
            if (_parent[i] < 0)
            {
                continue;
            }

            var o = i * 3;
            InChain(i, o);
            var ux = _t[0] - _calmRel[o];
            var uy = _t[1] - _calmRel[o + 1];
            var uz = _t[2] - _calmRel[o + 2];
            var dst = Math.Sqrt(_calmRel[o] * _calmRel[o] + _calmRel[o + 1] * _calmRel[o + 1] + _calmRel[o + 2] * _calmRel[o + 2]);
            // The allowed drift grows with how far the pose has moved and turned while calm.
            // Example: band 0.002, move 0.01, a turn of 0.02 rad and a node 0.5 out gives 0.002 +
            // 0.01 + 0.02 * 0.5 = 0.022.
            var sag = _sleepBand + _calmMove + _calmTurn * dst;
            if (ux * ux + uy * uy + uz * uz > sag * sag)
            {
                _calm = 0;
                return;
            }
        }

        _calm += _step;
        _calmAccel = Math.Max(_calmAccel, _accel);
        _calmSpin = Math.Max(_calmSpin, turn / _step);
        // It must stay calm for SleepTime, 0.3 s, which is 18 steps at 1/60.
        if (_calm < SleepTime)
        {
            return;
        }

        _asleep = true;

        // The wake thresholds are 1.5 times the most seen while settling, and never below the base
        // values.
        _wakeAccel = Math.Max(_sleepAccel, WakeMargin * _calmAccel);
        _wakeSpin = Math.Max(SleepSpin, WakeMargin * _calmSpin);
        // Zero velocity for the whole chain the moment it falls asleep.
        Array.Copy(_p, _q, _n * 3);
        Array.Copy(_sub, _sleepAt, 7);
        // Roots are recorded too. Sleeping subtracts a root's offset to find where the pose puts
        // the chain.
        for (var i = 0; i < _n; i++)
        {
            var o = i * 3;
            InChain(i, o);
            _sleepRel[o] = _t[0];
            _sleepRel[o + 1] = _t[1];
            _sleepRel[o + 2] = _t[2];
        }

        // NOTE: where each capsule sits against the pose, and whether the
        // chain is already resting close against it.
        for (var c = 0; c < _capsules * 7; c += 7)
        {
            for (var a = 0; a < 6; a += 3)
            {
                InChain(_cap, c + a);
                _capSleep[c + a] = _t[0];
                _capSleep[c + a + 1] = _t[1];
                _capSleep[c + a + 2] = _t[2];
            }

            // Inside with a negative depth widens the test by the band. A capsule already close to
            // the chain is then watched with the tighter threshold in Woken.
            _capNear[c / 7] = _collide && Inside(c, -_sleepBand);
        }
    }

    /// <summary>
    /// Keeps each node inside a bound around where it sits straight out from its
    /// parent, pulling it back only by the part of its slack beyond the tether.
    /// </summary>
    private void Tether()
    {
        for (var i = 0; i < _n; i++)
        {
            var o = i * 3;
            var p = _parent[i] * 3;
            if (p < 0)
            {
                // Roots use where they actually are.
                _b[o] = _p[o];
                _b[o + 1] = _p[o + 1];
                _b[o + 2] = _p[o + 2];
                continue;
            }

            var turn = TurnOf(i);
            Rotate(turn[0], turn[1], turn[2], turn[3], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
            _b[o] = _b[p] + _t[0] * _len[i];
            _b[o + 1] = _b[p + 1] + _t[1] * _len[i];
            _b[o + 2] = _b[p + 2] + _t[2] * _len[i];

            // NOTE: one that has come to rest against a surface is a contact,
            // not a swing, so it is left where it is.
            if (_touch[i])
            {
                continue;
            }

            // Measured horizontally from the pose's vertical line. down is how far the node sits
            // above its rest spot.
            var rx = _p[o] - _sub[0];
            var rz = _p[o + 2] - _sub[2];
            var ax = _b[o] - _sub[0];
            var az = _b[o + 2] - _sub[2];
            var dst = Math.Sqrt(rx * rx + rz * rz);
            var across = Math.Max(dst - Math.Sqrt(ax * ax + az * az), 0.0);
            var down = Math.Max(_p[o + 1] - _b[o + 1], 0.0);
            var slack = Math.Sqrt(across * across + down * down);
            var drop = slack - _tether[i];
            if (drop <= 0)
            {
                continue;
            }

            // 40 percent of the excess is pulled back. Example: tether 0.1 and slack 0.3 gives a
            // drop of 0.2 and a move of 0.08 along the slack.
            var clip = drop * TetherPull / slack;
            var inward = dst > 1e-9 ? -across * clip / dst : 0.0;
            Move(o, rx * inward, -down * clip, rz * inward, CalmTether);
        }
    }

    private void Move(int o, double x, double y, double z, double calm)
    {
        // Part of each shift is also given to the previous position, so only the rest of it
        // becomes velocity. slow is how fast the node was already moving against the shift,
        // measured beyond the pose's unaccepted motion in _m. Up to the size of the shift, that
        // part is left out of _q so it is cancelled. Example: calm 0.6, a shift of 0.01 and a node
        // not moving against it gives _q a move of 0.006, and 0.004 becomes velocity. The same
        // node moving 0.004 against the shift gives _q a move of 0.6 * 0.006 = 0.0036. A calm of 0
        // leaves _q alone, so the whole shift becomes velocity.
        var mag = x * x + y * y + z * z;
        // Shifts shorter than 1e-12 move _p only.
        if (calm > 0 && mag > 1e-24)
        {
            var m = Math.Sqrt(mag);
            var slow = -((_p[o] - _q[o] - _m[0]) * x + (_p[o + 1] - _q[o + 1] - _m[1]) * y
                         + (_p[o + 2] - _q[o + 2] - _m[2]) * z) / m;
            var size = calm * (m - Math.Clamp(slow, 0.0, m)) / m;
            _q[o] += x * size;
            _q[o + 1] += y * size;
            _q[o + 2] += z * size;
        }

        _p[o] += x;
        _p[o + 1] += y;
        _p[o + 2] += z;
    }

    /// <summary>Like Rotate, but about the last pose's position rather than the origin.</summary>
    private void TurnAbout(double[] x, int o, double hx, double hy, double hz, double hw)
    {
        Rotate(hx, hy, hz, hw, x[o] - _last[0], x[o + 1] - _last[1], x[o + 2] - _last[2], _t, 0);
        x[o] = _last[0] + _t[0];
        x[o + 1] = _last[1] + _t[1];
        x[o + 2] = _last[2] + _t[2];
    }

    /// <summary>
    /// For a node hung from a root, the aim is its rest direction. Otherwise it is the parent's
    /// actual direction, bent by the rest angle between the two unless straight. It is false when
    /// parent and grandparent meet.
    /// </summary>
    private bool Aim(int i, int a, int o, int g, out double tx, out double ty, out double tz)
    {
        if (g < 0)
        {
            var turn = TurnOf(i);
            Rotate(turn[0], turn[1], turn[2], turn[3], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
            tx = _t[0];
            ty = _t[1];
            tz = _t[2];
            return true;
        }

        tx = _p[a] - _p[g];
        ty = _p[a + 1] - _p[g + 1];
        tz = _p[a + 2] - _p[g + 2];
        var mag = Math.Sqrt(tx * tx + ty * ty + tz * tz);
        if (mag < 1e-9)
        {
            return false;
        }

        tx /= mag;
        ty /= mag;
        tz /= mag;
        if (!_straight[i])
        {
            TurnedLike(a, o, ref tx, ref ty, ref tz);
        }

        return true;
    }

    /// <summary>
    /// Turns each node towards its parent's direction and back towards the
    /// direction it was made in. Each of the pair is moved by its share of the
    /// weight, so the heavier of the two is barely moved by the other.
    /// </summary>
    private void Bend(double mx, double my, double mz)
    {
        for (var i = 0; i < _n; i++)
        {
            var j = _parent[i];
            if (j < 0)
            {
                continue;
            }

            var o = i * 3;
            var p = _parent[j];
            var y = j * 3;
            var g = p < 0 ? -1 : p * 3;
            if (!Aim(i, y, o, g, out var tx, out var ty, out var tz))
            {
                continue;
            }

            var turn = TurnOf(i);
            var rest = _len[i];
            var k = _bendK[i];
            var d = _bendD[i];
            if (k > 0 || d > 0)
            {
                // NOTE: the parent's motion is its position against where it was
                // at the end of the last step; for the root it is what it was
                // moved by this step.
                var mxp = p < 0 ? _rm[y] : _p[y] - _q[y];
                // The root gets the same fall the nodes were given, so the fall itself is not
                // damped away.
                var myp = p < 0 ? _rm[y + 1] - _gravity : _p[y + 1] - _q[y + 1];
                var mzp = p < 0 ? _rm[y + 2] : _p[y + 2] - _q[y + 2];
                Share(y, o, (_p[y] + tx * rest - _p[o]) * k - (_p[o] - _q[o] - mxp) * d,
                    (_p[y + 1] + ty * rest - _p[o + 1]) * k - (_p[o + 1] - _q[o + 1] - myp) * d,
                    (_p[y + 2] + tz * rest - _p[o + 2]) * k - (_p[o + 2] - _q[o + 2] - mzp) * d, CalmBend);
            }

            // NOTE: held straight on what it holds up, only when that is held
            // up: a node hung from the root keeps the direction it is made in.
            if (_restore > 0 && p >= 0)
            {
                Rotate(turn[0], turn[1], turn[2], turn[3], _dir[o], _dir[o + 1], _dir[o + 2], _t, 0);
                Share(y, o, (_p[y] + _t[0] * rest - _p[o]) * _restore, (_p[y + 1] + _t[1] * rest - _p[o + 1]) * _restore,
                    (_p[y + 2] + _t[2] * rest - _p[o + 2]) * _restore, 0);
            }
        }
    }

    /// <summary>Corrects each node held against its limit, whatever else has moved.</summary>
    private void Limits()
    {
        for (var i = 0; i < _n; i++)
        {
            var a = _parent[i];
            if (a < 0 || _limitKind[i] < 0)
            {
                continue;
            }

            var o = i * 3;
            var p = _parent[a];
            var y = a * 3;
            var g = p < 0 ? -1 : p * 3;
            if (_limitKind[i] == OwnCone)
            {
                if (Aim(i, y, o, g, out var tx, out var ty, out var tz))
                {
                    Limit(y, o, _cosLimit[i], _sinLimit[i], tx, ty, tz);
                }

                continue;
            }

            Shaped(i, y, o, g);
        }
    }

    /// <summary>The turn a node is read beneath, kept upright about the bind's up when asked.</summary>
    private void RestTurn(double[] pose)
    {
        var x = pose[3];
        var y = pose[4];
        var z = pose[5];
        var w = pose[6];
        _fq[0] = x;
        _fq[1] = y;
        _fq[2] = z;
        _fq[3] = w;
        if (_upright)
        {
            // NOTE: the turn from the bind about its own up, which the body's
            // turn is brought to have at all times.
            var gx = -_bound[0];
            var gy = -_bound[1];
            var gz = -_bound[2];
            var gw = _bound[3];
            // Keeps only the part of the pose's turn from the bind about Y, and applies that to
            // the bind. A turn with none about Y gives the bind unchanged.
            var hx = w * gy + y * gw + z * gx - x * gz;
            var hy = w * gw - x * gx - y * gy - z * gz;
            var dst = Math.Sqrt(hx * hx + hy * hy);
            if (dst < 1e-9)
            {
                hx = 0;
                hy = 1;
            }
            else
            {
                hx /= dst;
                hy /= dst;
            }

            var fx = _bound[0];
            var fy = _bound[1];
            var fz = _bound[2];
            var fw = _bound[3];
            x = hy * fx + hx * fz;
            y = hy * fy + hx * fw;
            z = hy * fz - hx * fx;
            w = hy * fw - hx * fy;
        }

        _rq[0] = x;
        _rq[1] = y;
        _rq[2] = z;
        _rq[3] = w;
    }

    /// <summary>Which is the turn a node is read to sit beneath.</summary>
    private double[] TurnOf(int i) => _held[i] ? _fq : _rq;

    /// <summary>
    /// Moves a node and its parent in proportion to their weights, so the pair
    /// keeps the space between them however heavy either of them is.
    /// </summary>
    private void Share(int a, int o, double x, double y, double z, double calm)
    {
        var wo = _w[o / 3];
        var wa = _w[a / 3];
        // A parent of weight 0, such as a root, is never moved.
        var mo = wo / (wo + wa);
        var ma = wa / (wo + wa);
        Move(o, x * mo, y * mo, z * mo, calm);
        if (ma > 0)
        {
            Move(a, -x * ma, -y * ma, -z * ma, calm);
        }
    }

    private void TurnedLike(int a, int o, ref double tx, ref double ty, ref double tz)
    {
        var turn = TurnOf(o / 3);
        Rotate(turn[0], turn[1], turn[2], turn[3], _dir[a], _dir[a + 1], _dir[a + 2], _t, 3);
        Rotate(turn[0], turn[1], turn[2], turn[3], _dir[o], _dir[o + 1], _dir[o + 2], _t, 6);
        var px = _t[6];
        var py = _t[7];
        var pz = _t[8];
        if (!Arc(_t[3], _t[4], _t[5], tx, ty, tz, ref px, ref py, ref pz))
        {
            return;
        }

        tx = px;
        ty = py;
        tz = pz;
    }

    /// <summary>
    /// Rotates what it is given by whatever turns one direction onto another,
    /// the shortest way round.
    /// </summary>
    private static bool Arc(double rx, double ry, double rz, double tx, double ty, double tz, ref double vx, ref double vy, ref double vz)
    {
        // r and t must be unit length. Opposite directions have no single shortest turn, so false
        // is returned and nothing is turned.
        var cos = rx * tx + ry * ty + rz * tz;
        if (cos < -0.999999)
        {
            return false;
        }

        var cx = ry * tz - rz * ty;
        var cy = rz * tx - rx * tz;
        var cz = rx * ty - ry * tx;
        var h = (cx * vx + cy * vy + cz * vz) / (1.0 + cos);
        var nx = vx * cos + (cy * vz - cz * vy) + cx * h;
        var ny = vy * cos + (cz * vx - cx * vz) + cy * h;
        var nz = vz * cos + (cx * vy - cy * vx) + cz * h;
        vx = nx;
        vy = ny;
        vz = nz;
        return true;
    }

    /// <summary>
    /// Pulls a node back within its limit. A cone keeps its direction within
    /// the limit's angle of the centre; a hinge keeps it in the plane across
    /// the axis, turned from the centre by no more than the limit; a spherical
    /// limit holds its yaw about the axis and its tilt towards the axis each
    /// within their own angle.
    /// </summary>
    private void Shaped(int i, int a, int o, int g)
    {
        var ux = _p[o] - _p[a];
        var uy = _p[o + 1] - _p[a + 1];
        var uz = _p[o + 2] - _p[a + 2];
        var len = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        if (len < 1e-9)
        {
            return;
        }

        ux /= len;
        uy /= len;
        uz /= len;
        var ri = i * 6;
        var turn = TurnOf(i);
        Rotate(turn[0], turn[1], turn[2], turn[3], _limitFrame[ri], _limitFrame[ri + 1], _limitFrame[ri + 2], _t, 9);
        Rotate(turn[0], turn[1], turn[2], turn[3], _limitFrame[ri + 3], _limitFrame[ri + 4], _limitFrame[ri + 5], _t, 12);
        var cen1 = _t[9];
        var cen2 = _t[10];
        var cen3 = _t[11];
        var axis1 = _t[12];
        var axis2 = _t[13];
        var axis3 = _t[14];
        if (g >= 0)
        {
            // NOTE: the limit's frame follows the parent as it is actually
            // aimed, not only as the pose turns it.
            var fx = _p[a] - _p[g];
            var fy = _p[a + 1] - _p[g + 1];
            var fz = _p[a + 2] - _p[g + 2];
            var fmag = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            if (fmag > 1e-9)
            {
                // Both frame vectors get the same arc, so one succeeds only when the other does.
                Rotate(turn[0], turn[1], turn[2], turn[3], _dir[a], _dir[a + 1], _dir[a + 2], _t, 3);
                if (Arc(_t[3], _t[4], _t[5], fx / fmag, fy / fmag, fz / fmag, ref cen1, ref cen2, ref cen3))
                {
                    Arc(_t[3], _t[4], _t[5], fx / fmag, fy / fmag, fz / fmag, ref axis1, ref axis2, ref axis3);
                }
            }
        }

        // The third frame direction, axis cross centre.
        var side1 = axis2 * cen3 - axis3 * cen2;
        var side2 = axis3 * cen1 - axis1 * cen3;
        var side3 = axis1 * cen2 - axis2 * cen1;
        var dot = ux * axis1 + uy * axis2 + uz * axis3;
        var along1 = ux * cen1 + uy * cen2 + uz * cen3;
        var along2 = ux * side1 + uy * side2 + uz * side3;
        var cos = _cosLimit[i];
        var sin = _sinLimit[i];
        switch ((ChainLimitKind)_limitKind[i])
        {
            case ChainLimitKind.Cone:
                if (along1 >= cos)
                {
                    return;
                }

                var mag = Math.Sqrt(dot * dot + along2 * along2);
                if (mag < 1e-9)
                {
                    dot = 0;
                    along2 = 1;
                    mag = 1;
                }

                // NOTE: the point on the rim nearest where it already is.
                dot = dot / mag * sin;
                along2 = along2 / mag * sin;
                along1 = cos;
                break;
            case ChainLimitKind.Hinge:
                var mag1 = Math.Sqrt(along1 * along1 + along2 * along2);
                if (mag1 < 1e-9)
                {
                    along1 = 1;
                    along2 = 0;
                }
                else
                {
                    along1 /= mag1;
                    along2 /= mag1;
                }

                // A hinge always drops the part along its axis, even within its angle.
                dot = 0;
                if (along1 < cos)
                {
                    along1 = cos;
                    along2 = along2 < 0 ? -sin : sin;
                }

                break;
            default:
                var yaw = along1 * along1 + along2 * along2 < 1e-18 ? 0.0 : Math.Atan2(along2, along1);
                var twist = Math.Asin(Math.Clamp(dot, -1.0, 1.0));
                // The spherical limit's half angle, in radians.
                var limit = Math.Acos(cos);
                if (Math.Abs(yaw) <= limit && Math.Abs(twist) <= _yawLimit[i])
                {
                    return;
                }

                // NOTE: how far round the cone the yaw is allowed to go, and
                // how far it may tilt towards the axis.
                yaw = Math.Clamp(yaw, -limit, limit);
                twist = Math.Clamp(twist, -_yawLimit[i], _yawLimit[i]);
                dot = Math.Sin(twist);
                along1 = Math.Cos(twist) * Math.Cos(yaw);
                along2 = Math.Cos(twist) * Math.Sin(yaw);
                break;
        }

        Pull(a, o, len, ux, uy, uz, axis1 * dot + cen1 * along1 + side1 * along2,
            axis2 * dot + cen2 * along1 + side2 * along2,
            axis3 * dot + cen3 * along1 + side3 * along2);
    }

    /// <summary>
    /// Works out where the node has got round to, and how far from its limit,
    /// then pulls it towards that limit.
    /// </summary>
    private void Limit(int a, int o, double cos, double sin, double tx, double ty, double tz)
    {
        var ux = _p[o] - _p[a];
        var uy = _p[o + 1] - _p[a + 1];
        var uz = _p[o + 2] - _p[a + 2];
        var len = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        if (len < 1e-9)
        {
            return;
        }

        var along = (ux * tx + uy * ty + uz * tz) / len;
        if (along >= cos)
        {
            return;
        }

        var rx = ux / len - tx * along;
        var ry = uy / len - ty * along;
        var rz = uz / len - tz * along;
        var rim = Math.Sqrt(rx * rx + ry * ry + rz * rz);
        if (rim < 1e-9)
        {
            // NOTE: already aimed straight against the limit's centre, which
            // makes no side more liable than another - settle it sideways.
            rx = ty;
            // Perpendicular to the aim in the XY plane, or X when the aim lies along Z.
            ry = -tx;
            rz = 0;
            rim = Math.Sqrt(rx * rx + ry * ry);
            if (rim < 1e-9)
            {
                rx = 1;
                rim = 1;
            }
        }

        rx /= rim;
        ry /= rim;
        rz /= rim;
        Pull(a, o, len, ux / len, uy / len, uz / len, tx * cos + rx * sin, ty * cos + ry * sin,
            tz * cos + rz * sin);
    }

    /// <summary>
    /// Turns a limb from where it is aimed part of the way towards the aim it
    /// is given, keeping its length.
    /// </summary>
    private void Pull(int a, int o, double len, double ux, double uy, double uz, double nx, double ny, double nz)
    {
        // NOTE: how far the limb is from where it is aimed, before anything
        // is pulled.
        var along = Math.Clamp(ux * nx + uy * ny + uz * nz, -1.0, 1.0);
        var rx = ux - nx * along;
        var ry = uy - ny * along;
        var rz = uz - nz * along;
        var span = Math.Sqrt(rx * rx + ry * ry + rz * rz);

        // NOTE: what the limb is left turned from its aim after this pull.
        var angle = span < 1e-9 ? 0.0 : Math.Min(Math.Max(Math.Acos(along) - _limitSnap / len, 0.0) * (1.0 - LimitPull), LimitGive);
        // angle is how far outside the rim the node is left. Errors under _limitSnap / len go all
        // the way to the rim, and larger ones keep 20 percent of the error, at most LimitGive.
        // Example: 0.1 rad out, snap 0.002, len 0.5 leaves (0.1 - 0.004) * 0.2 = 0.0192 rad. 1 rad
        // out leaves 0.03.
        var scale = span < 1e-9 ? 0.0 : Math.Sin(angle) / span;
        var fall = Math.Cos(angle);
        // The target keeps the limb's length len from the parent.
        Share(a, o, _p[a] + (nx * fall + rx * scale) * len - _p[o],
            _p[a + 1] + (ny * fall + ry * scale) * len - _p[o + 1],
            _p[a + 2] + (nz * fall + rz * scale) * len - _p[o + 2], CalmLimit);
    }

    /// <summary>
    /// Moves two nodes in proportion to their weights so the space between them
    /// comes to the length it should be.
    /// </summary>
    private void Hold(int a, int b, double rest, double wa, double wb, double stiffness)
    {
        var dx = _p[b] - _p[a];
        var dy = _p[b + 1] - _p[a + 1];
        var dz = _p[b + 2] - _p[a + 2];
        var mag = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        var total = wa + wb;
        // Two weightless ends, or ends at the same point, are left.
        if (mag < 1e-9 || total <= 0)
        {
            return;
        }

        // Example: rest 1, stretched to 1.2, both weights 1 gives corr = 0.2 / 2.4 = 0.0833. Each
        // end moves 0.1, back to a length of 1. With wa 0 only b moves, by the whole 0.2.
        var corr = (mag - rest) / (mag * total);
        if (stiffness != 1.0)
        {
            corr *= stiffness;
        }

        if (wa > 0)
        {
            Move(a, dx * corr * wa, dy * corr * wa, dz * corr * wa, CalmLength);
        }

        Move(b, -dx * corr * wb, -dy * corr * wb, -dz * corr * wb, CalmLength);
    }

    private void PushOutOfBox(int o)
    {
        for (var i = 0; i < _n; i++)
        {
            if (_parent[i] < 0)
            {
                continue;
            }

            var p = i * 3;
            var radius = _radius[i];
            var ox = _p[p] - _world[o];
            var oy = _p[p + 1] - _world[o + 1];
            var oz = _p[p + 2] - _world[o + 2];
            var edge = -1;
            var nearest = double.MaxValue;
            var push = 0.0;
            for (var j = 0; j < 3; j++)
            {
                var dot = ox * _world[o + 3 + j * 3] + oy * _world[o + 4 + j * 3] + oz * _world[o + 5 + j * 3];
                var clear = _world[o + 12 + j] + radius;
                var gap = clear - Math.Abs(dot);
                // Clear of the box on any one axis means no contact at all.
                if (gap <= 0)
                {
                    edge = -1;
                    break;
                }

                if (gap < nearest)
                {
                    nearest = gap;
                    edge = j;
                    // The push takes the node out through the face it is least deep behind.
                    // Example: half size 0.5, radius 0.1, 0.5 along that axis gives clear 0.6 and
                    // a push of 0.1 outwards.
                    push = (dot >= 0 ? clear : -clear) - dot;
                }
            }

            if (edge < 0)
            {
                continue;
            }

            _touch[i] = true;
            Move(p, _world[o + 3 + edge * 3] * push, _world[o + 4 + edge * 3] * push, _world[o + 5 + edge * 3] * push,
                CalmCollide);
        }
    }

    /// <summary>
    /// Works out how fat each capsule may be drawn for the chain at rest in it.
    /// </summary>
    private void Fit()
    {
        for (var i = 0; i < _capsules; i++)
        {
            if (!double.IsNaN(_fit[i]))
            {
                continue;
            }

            var o = i * 7;
            var ax = _cap[o];
            var ay = _cap[o + 1];
            var az = _cap[o + 2];
            var bx = _cap[o + 3] - ax;
            var by = _cap[o + 4] - ay;
            var bz = _cap[o + 5] - az;
            var ln = bx * bx + by * by + bz * bz;
            var least = double.MaxValue;
            for (var k = 0; k < _n; k++)
            {
                if (_parent[k] < 0)
                {
                    continue;
                }

                var p = k * 3;
                var dx = _p[p] - ax;
                var dy = _p[p + 1] - ay;
                var dz = _p[p + 2] - az;
                // A capsule whose ends meet is treated as a sphere at its first end.
                var t = ln > 1e-18 ? Math.Clamp((dx * bx + dy * by + dz * bz) / ln, 0.0, 1.0) : 0.0;
                var ex = dx - bx * t;
                var ey = dy - by * t;
                var ez = dz - bz * t;
                // Distance to the node's surface, which is negative when a node lies inside the
                // segment's line.
                least = Math.Min(least, Math.Sqrt(ex * ex + ey * ey + ez * ez) - _radius[k]);
            }

            _fit[i] = least;
            // Fit runs from Rest only, and only for capsules not yet fitted. The chain at rest is
            // then never pushed by it.
            _cap[o + 6] = Math.Min(_cap[o + 6], least);
        }
    }

    /// <summary>Whether any node lies within a capsule as it is this step.</summary>
    private bool Inside(int o, double depth)
    {
        var ax = _capSub[o];
        var ay = _capSub[o + 1];
        var az = _capSub[o + 2];
        var bx = _capSub[o + 3] - ax;
        var by = _capSub[o + 4] - ay;
        var bz = _capSub[o + 5] - az;
        var ln = bx * bx + by * by + bz * bz;
        for (var i = 0; i < _n; i++)
        {
            if (_parent[i] < 0)
            {
                continue;
            }

            var p = i * 3;
            var dx = _p[p] - ax;
            var dy = _p[p + 1] - ay;
            var dz = _p[p + 2] - az;
            // A positive depth shrinks the test by that much, and a negative one widens it.
            var t = ln > 1e-18 ? Math.Clamp((dx * bx + dy * by + dz * bz) / ln, 0.0, 1.0) : 0.0;
            var ex = dx - bx * t;
            var ey = dy - by * t;
            var ez = dz - bz * t;
            // A zero or negative reach means no overlap is counted.
            var edge = _capSub[o + 6] + _radius[i] - depth;
            if (edge > 0 && ex * ex + ey * ey + ez * ez < edge * edge)
            {
                return true;
            }
        }

        return false;
    }

    private void PushOutOfCapsule(int o)
    {
        var ax = _capSub[o];
        var ay = _capSub[o + 1];
        var az = _capSub[o + 2];
        var bx = _capSub[o + 3] - ax;
        var by = _capSub[o + 4] - ay;
        var bz = _capSub[o + 5] - az;
        var ln = bx * bx + by * by + bz * bz;
        for (var i = 0; i < _n; i++)
        {
            if (_parent[i] < 0)
            {
                continue;
            }

            var p = i * 3;
            var dx = _p[p] - ax;
            var dy = _p[p + 1] - ay;
            var dz = _p[p + 2] - az;
            var t = ln > 1e-18 ? Math.Clamp((dx * bx + dy * by + dz * bz) / ln, 0.0, 1.0) : 0.0;
            var ex = dx - bx * t;
            var ey = dy - by * t;
            var ez = dz - bz * t;
            var reach = ex * ex + ey * ey + ez * ez;
            var gap = _capSub[o + 6] + _radius[i];
            // A node exactly on the capsule's axis has no direction to be pushed, so it is left.
            if (gap <= 0 || reach >= gap * gap || reach < 1e-18)
            {
                continue;
            }

            var distance = Math.Sqrt(reach);
            // Scales the offset from the axis so the node ends gap from it.
            var clear = (gap - distance) / distance;
            _touch[i] = true;
            Move(p, ex * clear, ey * clear, ez * clear, CalmCollide);
        }
    }

    /// <summary>
    /// Brings a point held at a piece of the chain by its held pose to the
    /// point the new step holds it at, keeping its offset from the root.
    /// </summary>
    private void Carried(double[] x, int o, double dx, double dy, double dz, double dw)
    {
        // Like TurnAbout, but the point lands relative to this step's position, so it moves as
        // well as turns.
        Rotate(dx, dy, dz, dw, x[o] - _last[0], x[o + 1] - _last[1], x[o + 2] - _last[2], _t, 0);
        x[o] = _sub[0] + _t[0];
        x[o + 1] = _sub[1] + _t[1];
        x[o + 2] = _sub[2] + _t[2];
    }

    /// <summary>The pose a matrix holds, as a position and a turn.</summary>
    public static void Pose(double[] m, double[] pose)
    {
        pose[0] = m[12];
        pose[1] = m[13];
        pose[2] = m[14];
        // Column lengths are divided out, so a scaled matrix gives a pure turn.
        var x = Math.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]);
        var y = Math.Sqrt(m[4] * m[4] + m[5] * m[5] + m[6] * m[6]);
        var z = Math.Sqrt(m[8] * m[8] + m[9] * m[9] + m[10] * m[10]);
        var m00 = m[0] / x;
        var m01 = m[1] / x;
        var m02 = m[2] / x;
        var m10 = m[4] / y;
        var m11 = m[5] / y;
        var m12 = m[6] / y;
        var m20 = m[8] / z;
        var m21 = m[9] / z;
        var m22 = m[10] / z;
        var trace = m00 + m11 + m22;
        double qx, qy, qz, qw;
        if (trace > 0)
        {
            var s = 0.5 / Math.Sqrt(trace + 1.0);
            qw = 0.25 / s;
            qx = (m12 - m21) * s;
            qy = (m20 - m02) * s;
            qz = (m01 - m10) * s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            var s = 2.0 * Math.Sqrt(1.0 + m00 - m11 - m22);
            qw = (m12 - m21) / s;
            qx = 0.25 * s;
            qy = (m10 + m01) / s;
            qz = (m20 + m02) / s;
        }
        else if (m11 > m22)
        {
            var s = 2.0 * Math.Sqrt(1.0 + m11 - m00 - m22);
            qw = (m20 - m02) / s;
            qx = (m10 + m01) / s;
            qy = 0.25 * s;
            qz = (m21 + m12) / s;
        }
        else
        {
            var s = 2.0 * Math.Sqrt(1.0 + m22 - m00 - m11);
            qw = (m01 - m10) / s;
            qx = (m20 + m02) / s;
            qy = (m21 + m12) / s;
            qz = 0.25 * s;
        }

        // Renormalised so rounding leaves a unit turn.
        var len = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        pose[3] = qx / len;
        pose[4] = qy / len;
        pose[5] = qz / len;
        pose[6] = qw / len;
    }

    /// <summary>
    /// Turns a vector by a turn given as its vector part and its scalar part,
    /// the same as multiplying by it and its inverse.
    /// </summary>
    public static void Rotate(double x, double y, double z, double w, double vx, double vy, double vz, double[] o, int at)
    {
        var tx = y * vz - z * vy;
        var ty = z * vx - x * vz;
        var tz = x * vy - y * vx;
        var cx = y * tz - z * ty;
        var cy = z * tx - x * tz;
        var cz = x * ty - y * tx;
        // v + 2w(q x v) + 2q x (q x v) for a unit quaternion. Negating x, y and z gives the
        // inverse turn.
        o[at] = vx + 2.0 * (w * tx + cx);
        o[at + 1] = vy + 2.0 * (w * ty + cy);
        o[at + 2] = vz + 2.0 * (w * tz + cz);
    }

    /// <summary>
    /// Turns the way from one pose towards another by part of the way, along
    /// the shortest arc.
    /// </summary>
    private static void Slerp(double[] a, double[] b, double f, double[] o)
    {
        // Only the turn is written. The caller blends the position.
        var x = b[3];
        var y = b[4];
        var z = b[5];
        var w = b[6];
        var cos = a[3] * x + a[4] * y + a[5] * z + a[6] * w;
        // q and -q are the same turn, so the short way is taken.
        if (cos < 0)
        {
            cos = -cos;
            x = -x;
            y = -y;
            z = -z;
            w = -w;
        }

        double ka, kb;
        if (cos > 0.9995)
        {
            // NOTE: the chord, which has nothing to divide by.
            ka = 1.0 - f;
            kb = f;
        }
        else
        {
            var omega = Math.Acos(cos);
            var sin = Math.Sin(omega);
            ka = Math.Sin((1.0 - f) * omega) / sin;
            kb = Math.Sin(f * omega) / sin;
        }

        var qx = a[3] * ka + x * kb;
        var qy = a[4] * ka + y * kb;
        var qz = a[5] * ka + z * kb;
        var qw = a[6] * ka + w * kb;
        var len = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
        o[3] = qx / len;
        o[4] = qy / len;
        o[5] = qz / len;
        o[6] = qw / len;
    }
}

using System.Numerics;

namespace ForgeVisual;

/// <summary>One of a playback's evaluated skeletons, seen from a player's own body.</summary>
internal static class JointRetarget
{
    /// <summary>The widest wrist bend (60 degrees) a bare hand's rest reading keeps; past it the hand follows its forearm alone.</summary>
    private const float MaxWristBend = 1.0471976f;

    /// <summary>
    /// The clip joints' swings off the rest body: each present joint turned so its heading toward a present child meets the clip's, a hand by its palm where
    /// its fingers are present and by its forearm's bend where not, and a leaf by its parent's turn.
    /// </summary>
    internal static Quaternion[] Aligned(bool[] present, Vector3[] restPosition, Quaternion[] restRotation)
    {
        // Returned: each joint's alignment composed with its rest rotation.
        var swing = new Quaternion[ClipRig.Count];
        // Alignment alone. Leaves and bare hands read their parent's entry, so a parent must come
        // before its child in index order.
        var align = new Quaternion[ClipRig.Count];

        for (int i = 0; i < ClipRig.Count; i++)
        {
            // An absent joint stays at identity in both arrays.
            align[i] = Quaternion.Identity;
            swing[i] = Quaternion.Identity;
            if (!present[i])
            {
                continue;
            }

            // The hands (13 and 17 in JointMask.Joints) take a palm frame when their fingers allow
            // it, and BareHand otherwise.
            if (i == 13 || i == 17)
            {
                var (tip, root, knuckles) = Palm(i, present);
                if (tip >= 0)
                {
                    // Turns the rest body's palm frame onto the clip rig's, normalized to shed
                    // rounding drift.
                    align[i] = Quaternion.Normalize(
                        PalmFrame(ClipRig.RestPoint(tip) - ClipRig.RestPoint(i), ClipRig.RestPoint(root) - ClipRig.RestPoint(knuckles))
                        * Quaternion.Inverse(PalmFrame(restPosition[tip] - restPosition[i], restPosition[root] - restPosition[knuckles])));
                }
                else
                {
                    align[i] = BareHand(i, align[ClipRig.Parent[i]], restPosition, restRotation);
                }
            }
            else if (Toward[i].Length == 0)
            {
                // A leaf without a parent keeps identity.
                if (ClipRig.Parent[i] >= 0)
                {
                    align[i] = align[ClipRig.Parent[i]];
                }
            }
            else
            {
                // The first present child wins: joint 7 aims at 8, else 9, else 18. With none
                // present, the joint stays at identity.
                foreach (int child in Toward[i])
                {
                    if (present[child])
                    {
                        align[i] = BodyMath.FromTo(restPosition[child] - restPosition[i], ClipRig.RestDirection(i, child));
                        break;
                    }
                }
            }

            // The alignment is applied after the rest rotation.
            swing[i] = align[i] * restRotation[i];
        }

        return swing;
    }

    /// <summary>A hand without its fingers: stacked on its forearm's swing, with the wrist's own bend kept.</summary>
    private static Quaternion BareHand(int hand, Quaternion forearmSwing, Vector3[] restPosition, Quaternion[] restRotation)
    {
        int parent = ClipRig.Parent[hand];
        var rest = Vector3.Normalize(restPosition[hand] - restPosition[parent]);

        // The rest reading is the hand's own heading through the parent's REST rotation, so the forearm's rest twist is unwound: the bend alone is what this
        // answers. A bend larger than a wrist's own is dropped, and the hand keeps its forearm's swing.
        Vector3 reading = Vector3.Transform(Vector3.Transform(rest, Quaternion.Inverse(restRotation[parent])), restRotation[hand]);
        // Both vectors are unit length, so this compares against cos 60° = 0.5. A reading more
        // than 60° off the rest heading is dropped.
        if (Vector3.Dot(reading, rest) < MathF.Cos(MaxWristBend))
        {
            reading = rest;
        }

        // Aims at the finger joint six past the hand's first: 26 for the left hand, 41 for the
        // right.
        int tip = (hand == 13 ? 20 : 35) + 6;

        return Quaternion.Normalize(BodyMath.FromTo(Vector3.Transform(reading, forearmSwing), ClipRig.RestDirection(hand, tip)) * forearmSwing);
    }

    /// <summary>The finger joints a hand's palm is read from, or all -1 when any of them is missing.</summary>
    private static (int Tip, int Root, int Knuckles) Palm(int hand, bool[] present)
    {
        int first = hand == 13 ? 20 : 35;
        int root = first + 3;
        int tip = first + 6;
        int knuckles = first + 12;

        return present[root] && present[tip] && present[knuckles] ? (tip, root, knuckles) : (-1, -1, -1);
    }

    /// <summary>The rotation of a right-handed frame whose y is the aim, x the knuckle line made square to it, and z their cross product.</summary>
    private static Quaternion PalmFrame(Vector3 aim, Vector3 knuckles)
    {
        var y = Vector3.Normalize(aim);
        // The aim's component is removed from the knuckle line so x is perpendicular to y.
        var x = Vector3.Normalize(knuckles - y * Vector3.Dot(knuckles, y));
        var z = Vector3.Cross(x, y);
        // x, y and z are the matrix rows, System.Numerics' row-vector layout.
        return Quaternion.CreateFromRotationMatrix(new Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1));
    }

    /// <summary>Per clip joint, the children whose heading it takes, the first present one winning; empty for a leaf.</summary>
    internal static readonly int[][] Toward =
    {
        new[] { 7 }, new[] { 2 }, new[] { 3 }, Array.Empty<int>(),
        new[] { 5 }, new[] { 6 }, Array.Empty<int>(), new[] { 8, 9, 18 },
        new[] { 9, 18 }, new[] { 18 }, new[] { 11 }, new[] { 12 }, new[] { 13 }, Array.Empty<int>(),
        new[] { 15 }, new[] { 16 }, new[] { 17 }, Array.Empty<int>(),
        new[] { 19 }, Array.Empty<int>(),
        new[] { 21 }, new[] { 22 }, Array.Empty<int>(),
        new[] { 24 }, new[] { 25 }, Array.Empty<int>(),
        new[] { 27 }, new[] { 28 }, Array.Empty<int>(),
        new[] { 30 }, new[] { 31 }, Array.Empty<int>(),
        new[] { 33 }, new[] { 34 }, Array.Empty<int>(),
        new[] { 36 }, new[] { 37 }, Array.Empty<int>(),
        new[] { 39 }, new[] { 40 }, Array.Empty<int>(),
        new[] { 42 }, new[] { 43 }, Array.Empty<int>(),
        new[] { 45 }, new[] { 46 }, Array.Empty<int>(),
        new[] { 48 }, new[] { 49 }, Array.Empty<int>(),
    };
}

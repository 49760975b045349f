using System;
using ForgeCore;
using UnityEngine;
using NVector3 = System.Numerics.Vector3;

namespace ForgeVisual;

/// <summary>Two bones bent toward a target point.</summary>
public static class LimbReach
{
    /// <summary>Bend the two bones toward <paramref name="target"/>, the end there.</summary>
    /// <param name="bend">the direction the <i>middle</i> joint hangs toward</param>
    /// <exception cref="ArgumentException">if a bone is destroyed</exception>
    /// <exception cref="InvalidOperationException">if the native calls could not be resolved</exception>
    public static void Bend(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 bend)
    {
        // Destroyed bones are rejected here, before their Pointer is read.
        if (NativeObjects.Gone(upper) || NativeObjects.Gone(lower) || NativeObjects.Gone(end))
        {
            throw new ArgumentException("a limb bone is destroyed");
        }

        // The engine calls are resolved before any pointer-based call runs.
        if (!EngineCalls.Prepare(out var missing))
        {
            throw new InvalidOperationException("an engine call is missing (" + missing + ")");
        }

        Bend(upper.Pointer, lower.Pointer, end.Pointer, BodyConvert.N(target), BodyConvert.N(bend));
    }

    /// <summary>The bend, on component pointers and numeric vectors (the testable part).</summary>
    internal static void Bend(IntPtr upper, IntPtr lower, IntPtr end, NVector3 target, NVector3 bend)
    {
        var shoulder = BodyConvert.Position(upper);
        var elbow = BodyConvert.Position(lower);
        var wrist = BodyConvert.Position(end);

        // Both bones keep their lengths.
        var after = PoseSolver.Elbow(shoulder, target,
            NVector3.Distance(shoulder, elbow), NVector3.Distance(elbow, wrist), bend, out var reached);

        // The upper bone first. Rotating it carries the whole chain below it, the
        // wrist with it — so the lower bone is measured *after* the turn.
        var turn = BodyMath.FromTo(elbow - shoulder, after - shoulder);
        // The turn is multiplied on the left, so it applies after the bone's current rotation.
        EngineCalls.SetRotation(upper, BodyConvert.U(turn * BodyConvert.N(EngineCalls.Rotation(upper))));
        // The wrist is moved by the same turn about the shoulder, so its new position is known
        // without reading it back from the engine.
        wrist = shoulder + NVector3.Transform(wrist - shoulder, turn);

        // The lower bone turns from the moved wrist direction toward the reached point, both taken
        // about the new elbow.
        EngineCalls.SetRotation(lower, BodyConvert.U(BodyMath.FromTo(wrist - after, reached - after) * BodyConvert.N(EngineCalls.Rotation(lower))));
    }
}

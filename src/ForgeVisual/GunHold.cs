using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// The hold of a gun model, solved in the holder's space: the scale it is shown at, where its
/// origin goes so its right grip meets the donor's right hand node, and the hand targets; and the
/// checks made on it (reach, shown length, fields of view).
/// </summary>
public static class GunHold
{
    /// <summary>Seats the model: shown at <see cref="GunHoldRules.ShownScale"/>, its right grip on
    /// the donor's right hand, the hand targets at its grips moved by the grip table.</summary>
    public static GunHoldResult Solve(GunHoldInput input, GunHoldRules rules)
    {
        var scale = rules.ShownScale;
        // A model point p (measured unscaled at the holder's origin) stands at Origin + scale · p.
        var origin = input.NativeRight - input.ModelRight.Position * scale;
        var rightRotation = input.ModelRight.Rotation ?? input.NativeRightRotation;
        var leftRotation = input.ModelLeft.Rotation ?? input.NativeLeftRotation;
        var leftTouch = origin + input.ModelLeft.Position * scale + input.LeftAdjust;
        return new GunHoldResult
        {
            Scale = scale,
            Origin = origin,
            Right = new GunFrame(input.NativeRight + input.RightAdjust, rightRotation),
            // The left target is the wrist, back from where the palm touches the gun.
            Left = new GunFrame(leftTouch + WristFromTouch(rules.LeftPalm, leftRotation), leftRotation),
            ShownLength = input.ModelLength * scale,
        };
    }

    /// <summary>
    /// A left grip for a model without one: the donor's left hand kept where it stands against the
    /// donor's right, turned as the model's right grip is turned against the donor's, in the
    /// model's unscaled measure, at the palm's touch point.
    /// </summary>
    public static GunGrip LeftGrip(GunGrip modelRight, Vector3 nativeRight, Quaternion nativeRightRotation,
        Vector3 nativeLeft, Quaternion nativeLeftRotation, GunHoldRules rules)
    {
        var turn = modelRight.Rotation.HasValue
            ? Quaternion.Normalize(modelRight.Rotation.GetValueOrDefault() * Quaternion.Inverse(nativeRightRotation))
            : Quaternion.Identity;
        var leftRotation = Quaternion.Normalize(turn * nativeLeftRotation);
        // The donor's left node is the wrist; Solve adds the wrist back onto the touch point.
        var touch = nativeLeft - WristFromTouch(rules.LeftPalm, nativeLeftRotation);
        var offset = Vector3.Transform(touch - nativeRight, turn) / rules.ShownScale;
        return new GunGrip(modelRight.Position + offset,
            modelRight.Rotation.HasValue ? leftRotation : null);
    }

    /// <summary>From where the palm touches to the wrist, for a hand turned by
    /// <paramref name="rotation"/>: the palm offset turned and reversed.</summary>
    public static Vector3 WristFromTouch(Vector3 palm, Quaternion rotation) =>
        -Vector3.Transform(palm, rotation);

    /// <summary>Whether an arm whose shoulder stands <paramref name="distance"/> metres from its
    /// target reaches it.</summary>
    public static GunReach Reach(float distance, GunHoldRules rules) =>
        distance > rules.MaxReach ? GunReach.Out : GunReach.Within;

    /// <summary>
    /// The target pulled back along the gun (against <paramref name="along"/>) until it lies
    /// <see cref="GunHoldRules.MaxReach"/> from the shoulder. A target in reach, or one that
    /// pulling back along the gun never brings into reach, stays where it is.
    /// </summary>
    public static Vector3 IntoReach(Vector3 shoulder, Vector3 target, Vector3 along, GunHoldRules rules)
    {
        var reach = rules.MaxReach;
        var away = target - shoulder;
        if (away.LengthSquared() <= reach * reach || !(along.LengthSquared() > 1e-12f)) return target;
        var back = Vector3.Normalize(along);
        // |away - t·back| = reach: t² - 2t(away·back) + |away|² - reach² = 0, the nearer root.
        var b = Vector3.Dot(away, back);
        var disc = b * b - away.LengthSquared() + reach * reach;
        if (disc < 0f) return target;
        var t = b - MathF.Sqrt(disc);
        return t > 0f ? target - back * t : target;
    }

    /// <summary>The field of view a sight of this magnification is looked through at, in whole
    /// degrees; 0 (no change) for no magnification.</summary>
    public static int SightLookFov(float magnification, GunHoldRules rules)
    {
        if (!(magnification > 0f)) return 0;
        var half = rules.SightFov * MathF.PI / 360f;
        return (int)MathF.Round(MathF.Atan(MathF.Tan(half) / magnification) * 360f / MathF.PI);
    }

    /// <summary>The item camera's field of view at the hip while a model is held.</summary>
    public static int HipItemFov(int original, GunHoldRules rules) =>
        (int)MathF.Round(original + rules.HipFovChange);

    /// <summary>Whether a shown length lies within the game's own guns' lengths.</summary>
    public static bool LengthInRange(float length, GunHoldRules rules) =>
        length >= rules.LengthMin && length <= rules.LengthMax;
}

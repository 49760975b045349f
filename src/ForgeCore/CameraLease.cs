using UnityEngine;

namespace ForgeCore;

// A view's claim on the local player's first-person camera. While a claim owns the view it writes where the camera is each frame and culling follows that look;
// claims can also lift the eye and set the near clip plane. Every claim is released when the local player goes down.
public sealed partial class CameraLease : System.IDisposable
{
    private static readonly CameraLeaseBook Book = new();

    private static bool _watchingDown;
    private static Vector3 _writtenTarget;
    private static float _appliedLift;
    private static float _gameNear;
    private static bool _nearApplied;

    private const float OrbitRadius = 0.2f;
    private bool _orbiting;
    private float _orbitOut;
    private Quaternion _orbitFromRotation;

    private const float CullMoveSquared   = 1f;
    private const float CullEverySeconds  = 0.25f;
    private const float CullFloorReach = 40f;   // how far straight down to look for a node under the eye
    private static CullingSystem.C_Node? _cullNode;
    private static Vector3 _cullAt;
    private static Vector3 _cullPointAt;
    private static bool _cullMoved;
    private static float _cullNext;

    private readonly CameraLeaseBook.Entry? _entry;

    private CameraLease(CameraLeaseBook.Entry entry)
    {
        _entry = entry;
    }

    /// <summary>Claims the local player's first-person camera for a view; dispose to let go.</summary>
    public static CameraLease Take(string modId)
    {
        // Subscribes to the down event once per process, on the first claim.
        WatchDown();
        var agent = Players.Local;
        var fpsCamera = agent == null || agent.WasCollected ? null : agent.FPSCamera;
        // Only the first claim adopts the camera's target; later claims keep the lift bookkeeping
        // the first one set up.
        if (Book.Count == 0 && fpsCamera != null && !fpsCamera.WasCollected)
        {
            // ApplyLift compares against this to tell the game's own new targets from the ones
            // written here.
            _writtenTarget = fpsCamera.m_posOffsetTarget; // adopt the camera's current target, whatever it is
        }

        return new CameraLease(Book.Take(modId));
    }

    /// <summary>The mod this claim was taken for (a view's own mod id).</summary>
    public string Owner => _entry.Owner;

    /// <summary>True while the claim is still held.</summary>
    public bool IsHeld => Book.Holds(_entry);

    /// <summary>True while this claim decides where the camera is.</summary>
    public bool OwnsView => Book.Owns(_entry);

    /// <summary>Raises the eye by <paramref name="meters"/> straight up (0 puts it back where it was).</summary>
    public void Lift(float meters)
    {
        _entry.Lift = meters;
        Apply();
    }

    /// <summary>The camera's near clip plane while this claim is out, whatever the game's player settings say; null puts it back.</summary>
    public void NearClip(float? plane)
    {
        // NaN marks "no near clip" in the entry; ApplyNear treats it as restore.
        _entry.NearClip = plane ?? float.NaN;
        Apply();
    }

    /// <summary>Writes where the camera is for this frame (a view calls it every frame it holds the claim), carrying the flashlight along with the eye.
    /// <paramref name="room"/>, if given, is where to look for the culling node when the eye itself is in none. False when this claim does not own the view or there is no camera.</summary>
    public bool Look(Vector3 position, Quaternion rotation, Vector3? room = null)
    {
        if (!OwnsView)
        {
            return false;
        }

        var agent = Players.Local;
        var fpsCamera = agent == null || agent.WasCollected ? null : agent.FPSCamera;
        if (fpsCamera == null || fpsCamera.WasCollected)
        {
            return false;
        }

        var cameraTr = fpsCamera.transform;
        CullFrom(agent!, position, room);

        var beam = agent!.Inventory != null ? agent.Inventory.m_flashlight : null;
        if (beam == null || beam.WasCollected)
        {
            cameraTr.SetPositionAndRotation(position, rotation);
            fpsCamera.OverridePositionAndRotation(position, rotation);
            return true;
        }

        var beamTr = beam.transform;
        // The flashlight's offset is taken in the camera's old local frame before the camera
        // moves, then re-attached in the new frame, so it keeps its place by the eye.
        var invRot = Quaternion.Inverse(cameraTr.rotation);
        var beamPos = invRot * (beamTr.position - cameraTr.position);
        var beamRot = invRot * beamTr.rotation;
        cameraTr.SetPositionAndRotation(position, rotation);
        fpsCamera.OverridePositionAndRotation(position, rotation);
        // Carried along only when the flashlight sits within 1 m of the eye; one farther off is
        // treated as detached and left where it is.
        if (Vec.SqrLength(beamPos) <= CullMoveSquared)
        {
            beamTr.SetPositionAndRotation(position + rotation * beamPos, rotation * beamRot);
        }

        return true;
    }

    /// <summary>Orbits the camera around <paramref name="focus"/>, blending in from the eye (or back out while <paramref name="leaving"/>) and pulled in before walls.
    /// Returns how far the blend is.</summary>
    public float Orbit(Vector3 focus, float yaw, float pitch, float distance, float shoulder, float blendSeconds, bool leaving = false)
    {
        var agent = Players.Local;
        var fpsCamera = agent == null || agent.WasCollected ? null : agent.FPSCamera;
        if (fpsCamera == null || fpsCamera.WasCollected)
        {
            return 0f;
        }

        // The first orbit call of a run records the starting rotation, so the blend starts from
        // where the player was looking.
        if (!_orbiting)
        {
            _orbiting = true;
            _orbitOut = 0f;
            _orbitFromRotation = fpsCamera.transform.rotation;
        }

        _orbitOut = OrbitMath.Blend(_orbitOut, !leaving, Time.deltaTime, blendSeconds);
        var rot = Quaternion.Euler(pitch, yaw, 0f);
        var probe = rot * new Vector3(shoulder, 0f, -distance);
        var probeLength = Vec.Length(probe);
        var reach = probeLength;
        // Sweeping a 0.2 m sphere pulls the camera in before walls; a near-zero probe skips the
        // cast and leaves the camera at the focus.
        if (probeLength > 1e-3f && Physics.SphereCast(focus, OrbitRadius, probe / probeLength, out var wallHit, probeLength, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
        {
            reach = OrbitMath.Pulled(wallHit.distance, probeLength, OrbitRadius);
        }

        var orbitPos = focus + (probeLength > 1e-3f ? probe / probeLength * reach : Vec.Zero);
        var t = OrbitMath.Eased(_orbitOut);
        Look(Vector3.Lerp(agent!.EyePosition, orbitPos, t), Quaternion.Slerp(_orbitFromRotation, rot, t));
        // The orbit run ends only once the blend is fully back out, so the next Orbit call records
        // a fresh start.
        if (leaving && _orbitOut <= 0f)
        {
            _orbiting = false;
        }

        return _orbitOut;
    }

    /// <summary>Lets go of the claim; if it owned the view, the camera and culling go back to the player.</summary>
    public void Dispose()
    {
        // Read before release: once the entry is gone, OwnsView can no longer say whether this
        // claim had the view.
        var owned = OwnsView;
        // A claim already released, by ReleaseAll or an earlier Dispose, leaves the camera as it
        // is.
        if (!Book.Release(_entry))
        {
            return;
        }

        Apply();
        if (!owned)
        {
            return;
        }

        var agent = Players.Local;
        var fpsCamera = agent == null || agent.WasCollected ? null : agent.FPSCamera;
        if (fpsCamera != null && !fpsCamera.WasCollected)
        {
            fpsCamera.m_hasPositionOverride = false;
            fpsCamera.m_hasRotationOverride = false;
        }

        CullFromPlayer();
    }

    /// <summary>Releases every claim (a framework's cleanup, after the player's camera has been given back).</summary>
    internal static void ReleaseAll()
    {
        Book.ReleaseAll();
        Apply();
        // Guarded because this also runs from the down event, where a throw would reach the game's
        // handler.
        try
        {
            CullFromPlayer();
        }
        catch (System.Exception e)
        {
            Log.For("ForgeCore").ErrorOnce("core-views-culling-could-not-go-back",
                $"The view's culling could not go back to the player: {e.Message}");
        }
    }

    private static void WatchDown()
    {
        if (_watchingDown)
        {
            return;
        }

        GameEvents.LocalPlayerDown += () => ReleaseAll();
        _watchingDown = true;
    }

    private static void Apply()
    {
        var agent = Players.Local;
        var fpsCamera = agent == null || agent.WasCollected ? null : agent.FPSCamera;
        // With no camera, the applied lift and near clip are forgotten: a new camera starts from
        // its own values and has none of ours on it.
        if (fpsCamera == null || fpsCamera.WasCollected)
        {
            _appliedLift = 0f;
            _nearApplied = false;
            return;
        }

        if (Book.Count == 0)
        {
            fpsCamera.m_hasPositionOverride = false;
            fpsCamera.m_hasRotationOverride = false;
        }

        ApplyLift(fpsCamera, Book.Lift);
        ApplyNear(fpsCamera, Book.NearClip);
    }

    private static void ApplyLift(FPSCamera camera, float lift)
    {
        var target = camera.m_posOffsetTarget;
        // The game retargeted since our last write; the lift already applied is put on the new
        // target too, or the eye would drop back by it.
        if (target != _writtenTarget)
        {
            // the game picked a new target: carry the lift already applied onto it
            target += Vec.Up * _appliedLift;
            camera.m_posOffsetTarget = target;
            _writtenTarget = target;
        }

        // Changes under 0.0001 m are ignored, so float noise does not keep writing to the camera.
        if (System.Math.Abs(lift - _appliedLift) < 0.0001f)
        {
            return;
        }

        var step = Vec.Up * (lift - _appliedLift);
        _appliedLift = lift;
        // Shifting offset, start and target together moves the eye without the game's blend easing
        // the lift in or back out.
        camera.m_posOffset += step;
        camera.m_posOffsetStart += step;
        camera.m_posOffsetTarget += step;
        _writtenTarget = camera.m_posOffsetTarget;
    }

    private static void ApplyNear(FPSCamera camera, float plane)
    {
        var lens = camera.m_camera;
        if (lens == null || lens.WasCollected)
        {
            return;
        }

        if (float.IsNaN(plane))
        {
            if (!_nearApplied)
            {
                return;
            }

            _nearApplied = false;
            lens.nearClipPlane = _gameNear;
            return;
        }

        // Saves the game's own near plane only once, on the first override, so repeated overrides
        // never store our own value as the game's.
        if (!_nearApplied)
        {
            _gameNear = lens.nearClipPlane;
            _nearApplied = true;
        }

        lens.nearClipPlane = plane;
    }

    private static void CullFrom(Player.PlayerAgent agent, Vector3 position, Vector3? room)
    {
        var cull = CullingSystem.C_Camera.Current != null ? CullingSystem.C_Camera.Current.m_cullAgent : null;
        if (cull == null || cull.WasCollected)
        {
            return;
        }

        var point = room ?? position;
        var now = Frame.UnscaledTime;
        // The node is searched for again only after a 1 m move of eye or room point, or every 0.25
        // s; the first call always searches.
        if (!_cullMoved
            || Vec.SqrLength(position - _cullAt) >= CullMoveSquared
            || Vec.SqrLength(point - _cullPointAt) >= CullMoveSquared
            || now >= _cullNext)
        {
            _cullMoved = true;
            _cullAt = position;
            _cullPointAt = point;
            _cullNext = now + CullEverySeconds;
            var found = RoomAt(position);
            if (found == null)
            {
                found = room.HasValue ? RoomAt(room.Value) : null;
            }

            // When no node is found, the last one is kept rather than culling from nothing.
            if (found != null)
            {
                _cullNode = found;
            }
        }

        Put(cull!, _cullNode, position);
    }

    private static CullingSystem.C_Node? RoomAt(Vector3 at)
    {
        if (LevelGeneration.Dimension.TryGetCourseNodeFromPos(at, out var inside) && inside is { m_cullNode: { } node })
        {
            return node;
        }

        if (Physics.Raycast(at, Vec.Down, out var floor, CullFloorReach, LayerManager.MASK_WORLD)
            && LevelGeneration.Dimension.TryGetCourseNodeFromPos(floor.point + Vec.Up * 0.3f, out var close) && close != null)
        {
            return close.m_cullNode;
        }

        return null;
    }

    // Stands the camera's culling agent at the position, in the node when one is known; without one
    // the agent keeps the node it has.
    private static void Put(CullingSystem.C_MovingCuller cull, CullingSystem.C_Node? node, Vector3 position)
    {
        cull.transform.position = position;
        if (node != null)
        {
            cull.CurrentNode = node;
        }
    }

    // Puts culling back on the local player's own position once a view has moved it.
    private static void CullFromPlayer()
    {
        // Nothing to restore unless a view moved culling, so a release with no Look leaves culling
        // alone.
        if (!_cullMoved)
        {
            return;
        }

        _cullMoved = false;
        _cullNode = null;
        var agent = Players.Local;
        var cur = CullingSystem.C_Camera.Current;
        var cull = cur != null && !cur.WasCollected ? cur.m_cullAgent : null;
        if (agent == null || agent.WasCollected || cull == null || cull.WasCollected)
        {
            return;
        }

        Put(cull, RoomAt(agent.Position), agent.Position);
        cull.UpdatePosition(agent.DimensionIndex, agent.Position);
        cull.RefreshNode(agent.DimensionIndex);
    }
}

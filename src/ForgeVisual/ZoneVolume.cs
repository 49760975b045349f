using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// One translucent sizeable volume. Geometry and saved gameplay values live in
/// ForgeVisual's behaviour components; this file owns the transparent Unity
/// rendering.
/// </summary>
public sealed class ZoneVolume : IDisposable
{
    /// <summary>
    /// A fixed width in metres. Resize scales the points the lines pass through but never the
    /// thickness of the lines.
    /// </summary>
    public const float LineWidth = 0.04f;
    public const float GlowCeiling = 4f;
    /// <summary>
    /// This is the fraction of the opacity that a sensor's body keeps, while the ground disc keeps
    /// the full value. With an opacity of 0.8 the body draws at 0.2.
    /// </summary>
    public const float SensorBodyShare = 0.25f;

    // Whether loading the zone shader was already tried. A failure is
    // remembered, so later zones fail at once rather than rereading the same
    // asset.
    private static bool _shaderTried;
    private static Shader _shader;

    private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
    private static readonly int GlowId = Shader.PropertyToID("_Glow");
    private static readonly int PulseId = Shader.PropertyToID("_Pulse");

    private readonly ZoneShape _shape;
    private readonly GameObject _root;
    private readonly GameObject _body;
    private readonly Transform _rootTransform;
    private readonly Transform _bodyTransform;
    private readonly GameObject _discObject;
    private readonly Material _material;
    private readonly Material _discMaterial;
    private readonly ZoneMesh _volume;
    private readonly ZoneMesh _disc;

    // A sensor's body is drawn faintly, with a disc on the floor beneath it
    // saying where it is.
    private readonly bool _sensor;
    private readonly List<(LineRenderer Line, Point[] Points)> _lines = new();

    // The last pose written down. A behaviour reruns its placement every frame
    // whether or not anything moved, and an unchanged movement through Unity
    // costs a native call to look up and apply.
    private Vector3 _position;
    private Quaternion _rotation;
    private bool _poseKnown;
    private bool _shown;

    // The current edge geometry. float.NaN invalidates the first comparison, so
    // an unset zone and one resized to NaN both rebuild rather than short-circuit.
    private float _x = float.NaN, _y, _z;

    private ZoneVolume(string name, ZoneShape shape, ZoneLook? look)
    {
        _shape = shape;
        _root = new GameObject(name);
        try
        {
            _body = new GameObject("appearance");
            _body.transform.SetParent(_root.transform, false);
            _rootTransform = _root.transform;
            _bodyTransform = _body.transform;

            if (look is { } appearance)
            {
                // A material of its own per zone, so each zone keeps its own tint.
                _material = new Material(LoadShader())
                {
                    name = "ForgeVisual zone appearance",
                    color = new Color(appearance.Red, appearance.Green, appearance.Blue, 1f),
                };
                // Opacity is clamped to 0..1 and glow to 0..GlowCeiling, so values outside those
                // ranges are pinned rather than rejected.
                var opacity = Math.Clamp(appearance.Opacity, 0f, 1f);
                _material.SetFloat(OpacityId, opacity);
                _material.SetFloat(GlowId, Math.Clamp(appearance.Glow, 0f, GlowCeiling));
                // Full pulse by default. Only Pulse changes it, and only for sensors, so every
                // other style keeps this value.
                _material.SetFloat(PulseId, 1f);

                _sensor = appearance.Style == ZoneStyle.Sensor;
                if (appearance.Style == ZoneStyle.WireTubes)
                {
                    // Wire tubes get no mesh, so _volume stays null and Resize skips it. Only this
                    // style fills _lines.
                    BuildLines();
                }
                else
                {
                    // Triangles come from an explicit mesh rather than a primitive.
                    _volume = ZoneMesh.Create(shape, disc: false);
                    _body.AddComponent<MeshFilter>().sharedMesh = _volume.Mesh;
                    if (_sensor)
                    {
                        // The material holding the clamped opacity becomes the disc's, and the
                        // body gets a copy at a quarter of that opacity, so both keep the same
                        // tint and glow.
                        _discMaterial = _material;
                        _material = new Material(_discMaterial)
                        {
                            name = "ForgeVisual zone body",
                        };
                        _material.SetFloat(OpacityId, opacity * SensorBodyShare);
                    }

                    var renderer = _body.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = _material;
                    if (_sensor)
                    {
                        _disc = ZoneMesh.Create(shape, disc: true);
                        _discObject = new GameObject("ground disc");
                        _discObject.transform.SetParent(_root.transform, false);
                        // Just above the floor, clear of its surface.
                        _discObject.transform.localPosition = new Vector3(0, 0.01f, 0);
                        _discObject.AddComponent<MeshFilter>().sharedMesh = _disc.Mesh;
                        _discObject.AddComponent<MeshRenderer>().sharedMaterial = _discMaterial;
                    }
                }

            }

            // The zone starts hidden to match _shown's false default, so the first SetShown(true)
            // is what activates it.
            _body.SetActive(false);
            _discObject?.SetActive(false);
        }
        catch
        {
            // This undoes whatever the try built before the failure, then rethrows. Destroying the
            // root also takes the body, disc and outline objects with it.
            _volume?.Dispose();
            _disc?.Dispose();
            if (_material != null)
                UnityEngine.Object.Destroy(_material);
            if (_discMaterial != null)
                UnityEngine.Object.Destroy(_discMaterial);
            UnityEngine.Object.Destroy(_root);
            throw;
        }
    }

    public static ZoneVolume Create(string name, ZoneShape shape, ZoneLook? look)
    {
        return new ZoneVolume(name, shape, look);
    }

    /// <summary>What a behaviour parents the zone's size source under, so
    /// moving the source moves the zone with it.</summary>
    public Transform Root => _rootTransform;

    /// <summary>
    /// Position goes to the root and rotation to the body, so what hangs under Root follows the
    /// zone's position but not its rotation.
    /// </summary>
    public void SetPose(Vector3 position, Quaternion rotation)
    {
        if (Destroyed())
            return;

        // Each write is a native trip, and none of them moves anything when it
        // is repeated unchanged.
        if (!_poseKnown || !Same(_position, position))
        {
            _rootTransform.position = position;
            _position = position;
        }

        if (!_poseKnown || !Same(_rotation, rotation))
        {
            _bodyTransform.rotation = rotation;
            _rotation = rotation;
        }

        _poseKnown = true;
    }

    public void SetShown(bool shown)
    {
        // Bringing a volume back needs only the body and, for a sensor, the
        // disc: the edge lines are the body's children.
        if (_shown == shown)
            return;

        _body.SetActive(shown);
        _discObject?.SetActive(shown);

        _shown = shown;
    }

    /// <summary>Sizes the volume and its edge lines, in metres along each
    /// axis.</summary>
    public void Resize(float sizeX, float sizeY, float sizeZ)
    {
        // An unchanged size skips every SetPosition call on the lines.
        if (_x == sizeX && _y == sizeY && _z == sizeZ)
            return;
        _x = sizeX;
        _y = sizeY;
        _z = sizeZ;
        _volume?.Resize(sizeX, sizeY, sizeZ);
        _disc?.Resize(sizeX, sizeY, sizeZ);

        float height, depth, spine;
        switch (_shape)
        {
        // A capsule's circles sit at either end of its straight middle, which
        // is the height left over once the two half-sphere caps are taken off.
        case ZoneShape.Sphere:
            height = sizeX;
            depth = sizeX;
            spine = 0;
            break;
        case ZoneShape.Capsule:
            height = sizeX;
            depth = sizeX;
            // For example, sizeX 1 and sizeY 3 give a spine of 1. The end circles then sit at ±1,
            // and the caps' half-metre radius reaches ±1.5, the full height. A capsule shorter
            // than it is wide clamps to 0 and draws as a sphere.
            spine = Math.Max((sizeY - sizeX) / 2f, 0f);
            break;
        default:
            height = sizeY;
            // A cylinder's round section uses sizeX for both horizontal axes, so its circles stay
            // round and sizeZ has no effect on its lines.
            depth = _shape == ZoneShape.Cube ? sizeZ : sizeX;
            spine = 0;
            break;
        }

        foreach (var (line, points) in _lines)
        {
            for (var index = 0; index < points.Length; index++)
            {
                var point = points[index];
                // Points are in unit space, ±0.5 on each axis, so multiplying by the size gives
                // metres from the centre.
                line.SetPosition(index, new Vector3(
                    point.X * sizeX,
                    (point.Y * height) + (point.Spine * spine),
                    point.Z * depth));
            }
        }
    }

    /// <summary>
    /// Pulses a sensor's opacity once a second.
    /// </summary>
    public void Pulse(double seconds)
    {
        // Only sensors have a disc material, so every other zone keeps the pulse of 1 it was
        // created with.
        if (!_sensor || _material == null || _discMaterial == null)
            return;

        // 50% to 100%.
        var pulse = (float)(0.75 + (0.25 * Math.Sin(seconds * Math.PI * 2)));
        _material.SetFloat(PulseId, pulse);
        _discMaterial.SetFloat(PulseId, pulse);
    }

    public void Dispose()
    {
        // The meshes and materials are separate assets that destroying the root does not reach, so
        // each is freed on its own.
        UnityEngine.Object.Destroy(_root);

        _volume?.Dispose();
        _disc?.Dispose();
        if (_material != null)
            UnityEngine.Object.Destroy(_material);
        if (_discMaterial != null)
            UnityEngine.Object.Destroy(_discMaterial);
    }

    private bool Destroyed()
    {
        // Both destroyed-checks together: a component whose object is gone
        // reads as null, and one whose wrapper was collected is gone as well.
        return _root == null || _root.WasCollected
            || _rootTransform == null || _rootTransform.WasCollected
            || _bodyTransform == null || _bodyTransform.WasCollected;
    }

    private void BuildLines()
    {
        if (_shape == ZoneShape.Cube)
        {
            // Four down the bottom and four up the top, and one up each corner
            // to tie them together.
            foreach (var y in new float[] { -0.5f, 0.5f })
            {
                AddLine(new Point[]
                {
                    new(-0.5f, y, -0.5f), new(0.5f, y, -0.5f),
                    new(0.5f, y, 0.5f), new(-0.5f, y, 0.5f),
                });
            }

            foreach (var x in new float[] { -0.5f, 0.5f })
            {
                foreach (var z in new float[] { -0.5f, 0.5f })
                    AddLine(new Point[] { new(x, -0.5f, z), new(x, 0.5f, z) }, closed: false);
            }
            return;
        }

        if (_shape == ZoneShape.Cylinder)
        {
            Ring(plane: 0, height: -0.5f); // Bottom.
            Ring(plane: 0, height: 0.5f); // Top.

            // Four up the side at a quarter turn apart, so the four seams are
            // what says cylinder rather than square.
            for (var side = 0; side < 4; side++)
            {
                // The seams sit at 0, 90, 180 and 270 degrees, on the same half-unit radius as the
                // rings.
                var angle = side * MathF.PI / 2;
                var x = MathF.Cos(angle) / 2;
                var z = MathF.Sin(angle) / 2;
                AddLine(new Point[] { new(x, -0.5f, z), new(x, 0.5f, z) }, closed: false);
            }
            return;
        }

        if (_shape == ZoneShape.Capsule)
        {
            // A circle at each end of the straight middle, and two outlines
            // around its length that take in both caps.
            Ring(plane: 0, spine: 1); // Top cap.
            Ring(plane: 0, spine: -1); // Bottom cap.
            Ring(plane: 1); // Side outline, facing away.
            Ring(plane: 2); // Side outline, facing sideways.
            return;
        }

        // A sphere is three rings, one in each plane, so it reads as round from
        // every side and above rather than only from the one it drew its edge in.
        Ring(plane: 0);
        Ring(plane: 1);
        Ring(plane: 2);
        return;
    }

    private static Shader LoadShader()
    {
        // A wrapper whose native shader is gone is not returned.
        if (_shader != null && !_shader.WasCollected)
            return _shader;

        if (_shader is not null)
        {
            _shader = null;
            _shaderTried = false;
        }
        if (_shaderTried)
            throw new InvalidOperationException("ForgeVisual's zone shader could not be loaded earlier.");
        // This is set before any step that can throw, so one failure makes every later call throw
        // at once.
        _shaderTried = true;

        var bundle = ForgeCore.Assets.LoadBytes("EvtaNix.ForgeCore", "forgevisual-zone-shader", ZoneShaderBytes.Read())
            ?? throw new InvalidOperationException("ForgeVisual's zone shader bundle cannot be loaded.");
        var shader = ForgeCore.Assets.Get<Shader>("EvtaNix.ForgeCore", bundle, "Assets/TriggerZone.shader");
        if (shader is null)
            throw new InvalidOperationException("ForgeVisual's zone shader asset is missing.");
        if (!shader.isSupported)
            throw new InvalidOperationException("ForgeVisual's zone shader is not supported on this device.");

        _shader = shader;
        return shader;
    }

    private static bool Same(Vector3 left, Vector3 right)
    {
        return left.x == right.x && left.y == right.y && left.z == right.z;
    }

    private static bool Same(Quaternion left, Quaternion right)
    {
        return left.x == right.x && left.y == right.y && left.z == right.z && left.w == right.w;
    }

    private void AddLine(Point[] points, bool closed = true)
    {
        var outline = new GameObject("outline");
        // Outlines are children of the body, so they hide and rotate with it.
        outline.transform.SetParent(_body.transform, false);
        var line = outline.AddComponent<LineRenderer>();
        // With local positions, the points follow the body's rotation and the root's position.
        line.useWorldSpace = false;
        line.loop = closed;
        line.sharedMaterial = _material;
        line.startColor = line.endColor = new Color(1f, 1f, 1f, 1f);
        line.startWidth = line.endWidth = LineWidth;
        // The count is fixed here from the point array. Resize writes exactly this many positions
        // and never changes the count.
        line.positionCount = points.Length;
        _lines.Add((line, points));
    }

    private void Ring(int plane, float height = 0f, float spine = 0f)
    {
        // The 48 points are 7.5 degrees apart at a half-unit radius, so scaling by the size gives
        // the full diameter.
        var points = new Point[48];
        for (var index = 0; index < points.Length; index++)
        {
            var angle = index * MathF.PI * 2f / points.Length;
            var cos = MathF.Cos(angle) / 2f;
            var sin = MathF.Sin(angle) / 2f;
            // Plane 0 is horizontal (X and Z), plane 1 is upright in X and Y, and plane 2 is
            // upright in Y and Z.
            points[index] = plane switch
            {
                0 => new Point(cos, height, sin, spine),
                1 => new Point(cos, sin, 0f),
                _ => new Point(0f, sin, cos),
            };

            // A capsule's upright outlines follow the cap above or below the
            // middle, whichever half of the circle they are on.
            if (_shape == ZoneShape.Capsule && plane != 0)
                points[index] = points[index] with { Spine = sin >= 0f ? 1 : -1 };
        }

        AddLine(points);
    }

    private readonly record struct Point(float X, float Y, float Z, float Spine = 0f);
}

// Stand-in for Unity's Camera, written from ForgeCore's callers: it projects with its matrices (Unity's conventions:
// the view looks down -z, an OpenGL-style projection, viewport (0,0) bottom-left), keeps its settings, and renders
// by running its callbacks and clearing its target. Nothing is drawn.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Camera : Behaviour
{
    private List<(CameraEvent When, CommandBuffer Buffer)> _buffers = new();

    static Camera() => EngineLoop.Rendering += RunFrameCallbacks;

    public Camera(nint pointer) : base(pointer)
    {
    }

    public Camera() : base(0)
    {
    }

    /// <summary>Runs before any enabled camera culls: once a frame for each, and on Render.</summary>
    public static CameraCallback onPreCull { get; set; }

    /// <summary>Runs before any enabled camera renders: once a frame for each, and on Render.</summary>
    public static CameraCallback onPreRender { get; set; }

    /// <summary>The first enabled camera tagged MainCamera.</summary>
    public static Camera main
    {
        get
        {
            foreach (var camera in Enabled())
                if (camera.gameObject.tag == "MainCamera")
                    return camera;
            return null;
        }
    }

    /// <summary>The enabled cameras on active objects.</summary>
    public static Il2CppReferenceArray<Camera> allCameras => new(Enabled().ToArray());

    public int cullingMask { get; set; } = -1;

    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);

    public bool orthographic { get; set; }

    public float orthographicSize { get; set; } = 5f;

    public float fieldOfView { get; set; } = 60f;

    public float nearClipPlane { get; set; } = 0.3f;

    public float farClipPlane { get; set; } = 1000f;

    public float depth { get; set; }

    public bool allowHDR { get; set; } = true;

    public bool allowMSAA { get; set; } = true;

    public bool useOcclusionCulling { get; set; } = true;

    public DepthTextureMode depthTextureMode { get; set; }

    public RenderingPath actualRenderingPath => RenderingPath.Forward;

    public RenderTexture targetTexture { get; set; }

    /// <summary>The target texture's size, else the screen's.</summary>
    public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

    public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

    /// <summary>Width over height of the pixels.</summary>
    public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

    /// <summary>World to camera space: the transform's inverse (without scale), z flipped so the camera looks down -z.</summary>
    public Matrix4x4 worldToCameraMatrix
    {
        get
        {
            var view = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            view.m20 = -view.m20;
            view.m21 = -view.m21;
            view.m22 = -view.m22;
            view.m23 = -view.m23;
            return view;
        }
    }

    /// <summary>OpenGL-style: the view's -z depth from near to far maps to -1 to 1.</summary>
    public Matrix4x4 projectionMatrix
    {
        get
        {
            float near = nearClipPlane, far = farClipPlane, depth = far - near;
            if (orthographic)
                return new Matrix4x4
                {
                    m00 = 1f / (orthographicSize * aspect), m11 = 1f / orthographicSize,
                    m22 = -2f / depth, m23 = -(far + near) / depth, m33 = 1f,
                };
            var f = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Matrix4x4
            {
                m00 = f / aspect, m11 = f, m22 = -(far + near) / depth, m23 = -2f * far * near / depth, m32 = -1f,
            };
        }
    }

    /// <summary>x and y from 0 to 1 across the view, z the distance in front of the camera.</summary>
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var view = worldToCameraMatrix.MultiplyPoint3x4(position);
        var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
        var w = clip.w == 0f ? 1e-6f : clip.w;
        return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
    }

    /// <summary>The world point at viewport (x, y), z in front of the camera.</summary>
    public Vector3 ViewportToWorldPoint(Vector3 position)
    {
        // Solves projection * (x, y, zv, 1) for x and y at view depth zv = -z and the wanted NDC x and y.
        var p = projectionMatrix;
        float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f, zv = -position.z;
        float wz = p.m32 * zv + p.m33;
        float a = p.m00 - nx * p.m30, b = p.m01 - nx * p.m31, e = nx * wz - p.m02 * zv - p.m03;
        float c = p.m10 - ny * p.m30, d = p.m11 - ny * p.m31, f = ny * wz - p.m12 * zv - p.m13;
        var det = a * d - b * c;
        var view = det == 0f ? new Vector3(0f, 0f, zv) : new Vector3((e * d - b * f) / det, (a * f - e * c) / det, zv);
        return worldToCameraMatrix.inverse.MultiplyPoint3x4(view);
    }

    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var viewport = WorldToViewportPoint(position);
        return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
    }

    public Vector3 ScreenToWorldPoint(Vector3 position) =>
        ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

    /// <summary>From the near plane through the viewport point.</summary>
    public Ray ViewportPointToRay(Vector3 position)
    {
        var near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
        var further = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
        return new Ray(near, (further - near).normalized);
    }

    public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => _buffers.Add((evt, buffer));

    internal override Object Copy()
    {
        var copy = (Camera)base.Copy();
        copy._buffers = new List<(CameraEvent When, CommandBuffer Buffer)>(_buffers);
        return copy;
    }

    /// <summary>Renders now, enabled or not: the pre-cull and pre-render callbacks run, the target is cleared as the
    /// clear flags say, and the command buffers run. Nothing is drawn.</summary>
    public void Render()
    {
        onPreCull?.Invoke(this);
        onPreRender?.Invoke(this);
        if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
            targetTexture.Fill(backgroundColor);
        foreach (var (_, buffer) in _buffers.ToArray())
            buffer.Execute(targetTexture);
    }

    /// <summary>The frame's camera pass: the callbacks run for each enabled camera, in depth order.</summary>
    internal static void RunFrameCallbacks()
    {
        foreach (var camera in Enabled().OrderBy(c => c.depth).ToArray())
        {
            if (camera.WasCollected)
                continue;
            onPreCull?.Invoke(camera);
            onPreRender?.Invoke(camera);
        }
    }

    private static List<Camera> Enabled() =>
        LiveObjects().OfType<Camera>().Where(c => c.isActiveAndEnabled).ToList();

    /// <summary>Unity's camera callback delegate.</summary>
    public sealed class CameraCallback : Il2CppSystem.MulticastDelegate
    {
        public CameraCallback(nint pointer) : base(pointer)
        {
        }

        public void Invoke(Camera cam) => DynamicInvoke(cam);

        public static implicit operator CameraCallback(Action<Camera> managed) =>
            managed == null ? null : DelegateSupport.ConvertDelegate<CameraCallback>(managed);
    }
}

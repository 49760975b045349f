/*
 * Turns an imported model's descriptor and its raw mesh and texture bytes into engine meshes,
 * colliders and materials, and caches the result under the descriptor key. Prepare is meant to be
 * polled: it queues textures on the image service and starts a background read that also computes
 * sorted bone weights and smoothed outline normals. Once that read completes, Prepare queues one
 * Unity-thread step for each still, facing and collision mesh, and counts them down in Waiting.
 * Create uses the staged meshes when every step has finished; otherwise it cancels them and builds
 * serially, and both paths end in Build, which makes the materials. Every object made goes into
 * one owned list, so a failure or Dispose can destroy it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ForgeCore;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// Imported models built from descriptor data: textures go through the shared image service, mesh data is read on a background task, and the
/// meshes, colliders and materials are made on the Unity thread. A failed model is refused and logged.
public sealed class ImportedModels : IDisposable
{
    /// One model in flight on the background read and the queued Unity-thread steps. Owned collects every object made so far so a failure can
    /// destroy it.
    private sealed class Staged
    {
        /// <summary>
        /// Result of the background read: mesh data (null on failure), the failure reason, and bone
        /// weights and outline normals, which are filled only when the mesh has bone indices.
        /// </summary>
        public Task<(ImportedMesh, ImportedModelFailure, BoneWeight[], float[])> Read;
        public Mesh Still;
        /// <summary>
        /// Rest matrices from StillMesh; null for a model without bones.
        /// </summary>
        public Matrix4x4[] Rest;
        /// <summary>
        /// Both arrays are sized when the steps are queued and filled by index as each step runs.
        /// </summary>
        public ImportedModelPart[] Facing = Array.Empty<ImportedModelPart>();
        public Mesh[] Collision = Array.Empty<Mesh>();
        public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Handles returned by Images.QueueStep, kept so Drop can cancel steps that have not run.
        /// </summary>
        public readonly List<ImageJob> Jobs = new List<ImageJob>();
        /// <summary>
        /// -1 means no steps are queued yet; after that it holds the number of pending steps, and 0
        /// means all have reported back. A model with 2 facing parts and 3 collision pieces starts
        /// at 1 + 2 + 3 = 6.
        /// </summary>
        public int Waiting = -1;
        /// <summary>
        /// Empty means no step threw; Create rethrows a non-empty message so its catch destroys and
        /// refuses the model.
        /// </summary>
        public string Thrown = "";
    }

    private readonly ImageTextures _images;
    /// <summary>
    /// When true, every object made is also handed to Assets.Keep.
    /// </summary>
    private readonly bool _keep;
    /// <summary>
    /// All three maps use the descriptor key with ordinal comparison: built models, refused keys
    /// (answered without a retry until Dispose), and work in progress.
    /// </summary>
    private readonly Dictionary<string, ImportedModel> _models = new Dictionary<string, ImportedModel>(StringComparer.Ordinal);
    private readonly Dictionary<string, ImportedModelFailure> _failures = new Dictionary<string, ImportedModelFailure>(StringComparer.Ordinal);
    private readonly Dictionary<string, Staged> _staged = new Dictionary<string, Staged>(StringComparer.Ordinal);

    /// <summary>
    /// A budget of 0 turns the budget check in Create off.
    /// </summary>
    public ImportedModels(long budgetBytes = 0, bool keep = false) { BudgetBytes = budgetBytes; _keep = keep; _images = new ImageTextures(true, keep); }

    public long BudgetBytes { get; set; }
    /// <summary>
    /// Sum of EstimatedBytes over built models; only Dispose resets it.
    /// </summary>
    public long ResidentBytes { get; private set; }
    public int Count => _models.Count;
    /// <summary>
    /// Largest time of a single queued step, or of a staged assembly in Create; it is never
    /// lowered.
    /// </summary>
    public double LongestStepMs { get; private set; }

    /// Start a model's secondary products and return whether both parts are ready; pictures go to the shared image service, mesh records to a
    /// background reader. Safe to call every frame; a record already resident or already refused returns immediately.
    public bool Prepare(ImportedModelDescriptor descriptor, IReadOnlyList<byte[]> textures) => Prepare(descriptor, null, textures);

    public bool Prepare(ImportedModelDescriptor descriptor, byte[] mesh, IReadOnlyList<byte[]> textures)
    {
        // A texture list whose count differs from the descriptor's also answers true without
        // queuing anything.
        if (_models.ContainsKey(descriptor.Key) || _failures.ContainsKey(descriptor.Key) || textures.Count != descriptor.Textures.Count) return true;
        // Pictures runs before the mesh check so textures are queued even while the mesh is not
        // ready; placing it inside the && would skip it.
        bool pictures = Pictures(descriptor, textures);
        // With no mesh bytes only the pictures decide readiness.
        return (mesh == null || Meshes(descriptor, mesh, textures)) && pictures;
    }

    private bool Pictures(ImportedModelDescriptor descriptor, IReadOnlyList<byte[]> textures)
    {
        // Colour and emissive images are requested as sRGB and metal and normal images as linear,
        // the same flags Build later passes to TryGet. Glass is skipped because Build makes glass
        // from its base colour alone.
        bool ready = true;
        void queue(int index, bool linear, bool normal = false)
        {
            ImportedTexture texture = descriptor.Textures[index];
            // &= keeps queuing the remaining textures after one reports not ready.
            ready &= _images.Prepare(texture.Sha256, textures[index], texture.Width, texture.Height, linear, normal);
        }
        foreach (ImportedMaterial material in descriptor.Materials)
        {
            if (material.Glass) continue;
            if (material.Texture >= 0) queue(material.Texture, false);
            if (material.MetalTexture >= 0) queue(material.MetalTexture, true);
            if (material.NormalTexture >= 0) queue(material.NormalTexture, true, true);
            if (material.Emissive && material.EmissiveTexture >= 0) queue(material.EmissiveTexture, false);
        }
        return ready;
    }

    /// Read one model's mesh data on a background task, then queue its Unity-thread meshes one step each. The first call starts the read; later
    /// calls queue the steps once it has completed, and the answer is true once every step has finished (or the read has failed).
    private bool Meshes(ImportedModelDescriptor d, byte[] mesh, IReadOnlyList<byte[]> textures)
    {
        // Staged state is made once per key; the task captures the descriptor and byte arrays and
        // runs ReadFiles off the Unity thread.
        if (!_staged.TryGetValue(d.Key, out Staged s)) _staged[d.Key] = s = new Staged
        {
            Read = Task.Run(() =>
            {
                ImportedMesh data = d.ReadFiles(mesh, textures, out ImportedModelFailure failure);
                return (data, failure, data?.BoneIndices == null ? null : Weights(data), data?.BoneIndices == null ? null : OutlineNormals.Smooth(data.Positions, data.Normals));
            })
        };
        if (!s.Read.IsCompleted) return false;
        // A faulted or empty read answers true so the caller moves on to Create, which turns it
        // into a refusal.
        if (s.Read.IsFaulted || s.Read.Result.Item1 == null) return true;
        // Steps are queued only on the first poll after the read completes; later polls only check
        // the count.
        if (s.Waiting < 0)
        {
            ImportedMesh data = s.Read.Result.Item1;
            float[] outline = s.Read.Result.Item4;
            BoneWeight[] weights = s.Read.Result.Item3;
            s.Facing = new ImportedModelPart[d.Facing.Count];
            s.Collision = new Mesh[data.Collision.Length];
            s.Waiting = 1 + s.Facing.Length + s.Collision.Length;
            // Kept records each mesh in Owned as soon as it exists, so Drop can still destroy it
            // if a later step fails.
            Step(s, () => s.Still = Kept(s, StillMesh(d, data, weights, outline, out s.Rest)));
            // index is a per-iteration copy because the lambdas run later; capturing f would give
            // every step the loop's final value.
            for (int f = 0; f < s.Facing.Length; ++f) { int index = f; Step(s, () => { s.Facing[index] = FacingPart(d, data, index); Kept(s, s.Facing[index].Mesh); }); }
            for (int i = 0; i < s.Collision.Length; ++i) { int index = i; Step(s, () => s.Collision[index] = Kept(s, CollisionMesh(d, data, index))); }
        }
        return s.Waiting == 0;
    }

    /// Queue one mesh on the shared image service; the first message it throws stays with the model.
    private void Step(Staged s, Action make) => s.Jobs.Add(Images.QueueStep(() =>
    {
        // Each step is timed on its own so LongestStepMs shows the worst single frame cost.
        Stopwatch step = Stopwatch.StartNew();
        make();
        LongestStepMs = Math.Max(LongestStepMs, step.Elapsed.TotalMilliseconds);
    }, thrown => { s.Waiting--; if (thrown.Length != 0 && s.Thrown.Length == 0) s.Thrown = thrown; }));

    private T Kept<T>(Staged s, T made) where T : UnityEngine.Object
    {
        s.Owned.Add(made);
        // _keep is applied per object here, at creation time.
        if (_keep) Assets.Keep(made);
        return made;
    }

    private static void Drop(Staged s)
    {
        // Steps not yet run are cancelled first so none can add objects after the destroy pass.
        foreach (ImageJob job in s.Jobs) job.Cancel();
        // Entries that are null or already collected are skipped.
        foreach (UnityEngine.Object owned in s.Owned) if (owned != null && !owned.WasCollected) UnityEngine.Object.Destroy(owned);
    }

    /// Build the records on the Unity thread. Every failure destroys whatever has been made so far, leaves the model refused for the session, and
    /// returns a reason. When Prepare has completed the read and the steps this only assembles them.
    public ImportedModelResult Create(ImportedModelDescriptor descriptor, byte[] mesh, IReadOnlyList<byte[]> textures)
    {
        string key = descriptor.Key;
        if (_models.TryGetValue(key, out ImportedModel existing)) return new ImportedModelResult(existing, default);
        if (_failures.TryGetValue(key, out ImportedModelFailure refused)) return new ImportedModelResult(null, refused);
        // Example: budget 100, resident 90, estimate 20 gives 110 > 100 and a refusal. It is not
        // remembered, so a later call can succeed once the budget is raised or space is freed.
        if (BudgetBytes != 0 && ResidentBytes + descriptor.EstimatedBytes > BudgetBytes)
            return Refuse(descriptor, new ImportedModelFailure("imported-model-over-budget", descriptor.EstimatedBytes + " bytes on top of " + ResidentBytes + " pass the budget of " + BudgetBytes), false);
        Stopwatch stopwatch = Stopwatch.StartNew();
        _staged.TryGetValue(key, out Staged staged);
        // Waiting is -1 when the steps were never queued and positive while some are pending; in
        // both cases the staged work cannot be used.
        if (staged != null && (staged.Waiting != 0 || !staged.Read.IsCompleted))
        {
            // Staged work is not finished: cancel it, release what it made, and build serially instead.
            Drop(staged);
            _staged.Remove(key);
            staged = null;
        }
        ImportedMesh data;
        ImportedModelFailure failure;
        if (staged != null)
        {
            if (staged.Read.IsFaulted) { failure = new ImportedModelFailure("imported-model-build-failed", staged.Read.Exception.GetBaseException().Message); data = null; }
            else (data, failure, _, _) = staged.Read.Result;
        }
        else data = descriptor.ReadFiles(mesh, textures, out failure);
        if (data == null)
        {
            if (staged != null) { Drop(staged); _staged.Remove(key); }
            return Refuse(descriptor, failure);
        }
        // This refusal is not remembered and runs before the staged entry is removed, so a later
        // Create after a level loads can still reuse the staged meshes.
        if (Shaders.Find("Cell/Player/CustomGearShader") == null)
            return Refuse(descriptor, new ImportedModelFailure("imported-model-shader-unavailable", "the game's gear shader is not loaded yet; models show once a level has been built"), false);
        _staged.Remove(key);
        // The staged Owned list is reused so the step meshes and Build's materials end up in one
        // list, which becomes the model's Owned.
        List<UnityEngine.Object> owned = staged?.Owned ?? new List<UnityEngine.Object>();
        try
        {
            if (staged?.Thrown is { Length: > 0 }) throw new InvalidOperationException(staged.Thrown);
            ImportedModel model;
            if (staged != null)
                model = Build(descriptor, data, textures, owned, staged.Still, staged.Rest, staged.Facing, staged.Collision, out failure);
            else
            {
                // The serial path computes weights and outline normals here, on the Unity thread.
                bool skinned = data.BoneIndices != null;
                Mesh still = StillMesh(descriptor, data,
                    skinned ? Weights(data) : null,
                    skinned ? OutlineNormals.Smooth(data.Positions, data.Normals) : null,
                    out Matrix4x4[] rest);
                owned.Add(still);
                ImportedModelPart[] facing = new ImportedModelPart[descriptor.Facing.Count];
                for (int f = 0; f < facing.Length; ++f) owned.Add((facing[f] = FacingPart(descriptor, data, f)).Mesh);
                Mesh[] collision = new Mesh[data.Collision.Length];
                for (int i = 0; i < collision.Length; ++i) owned.Add(collision[i] = CollisionMesh(descriptor, data, i));
                model = Build(descriptor, data, textures, owned, still, rest, facing, collision, out failure);
            }
            if (model == null)
            {
                // Build returned null: everything made so far, from either path, is destroyed
                // before the refusal is recorded.
                foreach (UnityEngine.Object made in owned) if (made != null && !made.WasCollected) UnityEngine.Object.Destroy(made);
                return Refuse(descriptor, failure);
            }
            // Applies Assets.Keep to every owned object, including the materials and flat textures
            // Build added.
            if (_keep) foreach (UnityEngine.Object made in owned) Assets.Keep(made);
            _models.Add(key, model);
            ResidentBytes += descriptor.EstimatedBytes;
            // Only the staged path records the assembly time, since the serial path's cost is not
            // one frame step.
            if (staged != null) LongestStepMs = Math.Max(LongestStepMs, stopwatch.Elapsed.TotalMilliseconds);
            return new ImportedModelResult(model, default);
        }
        catch (Exception error)
        {
            // Any exception, including a rethrown step message, destroys all owned objects and
            // remembers the refusal.
            foreach (UnityEngine.Object made in owned) if (made != null && !made.WasCollected) UnityEngine.Object.Destroy(made);
            return Refuse(descriptor, new ImportedModelFailure("imported-model-build-failed", error.Message));
        }
    }

    /// <summary>
    /// Set to 1 on materials of boned models, marking that their second UV set holds encoded
    /// outline normals.
    /// </summary>
    private static readonly int OutlineNormalsFlag = Shader.PropertyToID("_OutlineNormals");

    /// Still mesh: with outline normals they are encoded against the mesh's tangents into its second UV set; with bones it also gets bone
    /// weights and bind poses, and stays readable.
    private static Mesh StillMesh(ImportedModelDescriptor d, ImportedMesh data, BoneWeight[] weights, float[] outline, out Matrix4x4[] rest)
    {
        // The still mesh is the range starting at vertex 0 with StillVertices vertices, named
        // after the first 8 characters of the mesh hash.
        Mesh mesh = Part("Forge imported " + d.MeshSha256[..8], data, 0, d.StillVertices, d.Submeshes);
        if (outline != null)
        {
            int vertices = d.StillVertices;
            // The built mesh's tangents are flattened to x, y, z, w per vertex, as Encode takes
            // flat float arrays.
            Il2CppStructArray<Vector4> built = mesh.tangents;
            float[] tangents = new float[vertices * 4];
            for (int v = 0; v < vertices; ++v)
            {
                Vector4 tangent = built[v];
                tangents[v * 4] = tangent.x;
                tangents[v * 4 + 1] = tangent.y;
                tangents[v * 4 + 2] = tangent.z;
                tangents[v * 4 + 3] = tangent.w;
            }
            // When the normal or outline arrays cover more vertices than the still range, only the
            // first StillVertices × 3 floats are passed; for 100 vertices that is 300 floats.
            float[] packed = OutlineNormals.Encode(data.Normals.Length == vertices * 3 ? data.Normals : data.Normals[..(vertices * 3)], tangents, outline.Length == vertices * 3 ? outline : outline[..(vertices * 3)]);
            Vector2[] encoded = new Vector2[vertices];
            // Encode yields two floats per vertex, stored as one Vector2 in uv2.
            for (int v = 0; v < vertices; ++v) encoded[v] = new Vector2(packed[v * 2], packed[v * 2 + 1]);
            mesh.uv2 = new Il2CppStructArray<Vector2>(encoded);
        }
        rest = null;
        if (d.Bones != null)
        {
            rest = new Matrix4x4[d.Bones.Count];
            Matrix4x4[] poses = new Matrix4x4[rest.Length];
            for (int i = 0; i < rest.Length; ++i)
            {
                float[] values = d.Bones[i].Rest;
                // Matrix4x4's constructor takes columns, so the 16 values are read as four columns
                // of four.
                rest[i] = new Matrix4x4(new Vector4(values[0], values[1], values[2], values[3]), new Vector4(values[4], values[5], values[6], values[7]), new Vector4(values[8], values[9], values[10], values[11]), new Vector4(values[12], values[13], values[14], values[15]));
                // The bind pose of each bone is the inverse of its rest matrix.
                poses[i] = rest[i].inverse;
            }
            mesh.boneWeights = new Il2CppStructArray<BoneWeight>(weights ?? Weights(data));
            mesh.bindposes = new Il2CppStructArray<Matrix4x4>(poses);
        }
        // Meshes without bones give up their CPU copy after upload; boned meshes stay readable.
        mesh.UploadMeshData(rest == null);
        return mesh;
    }

    /// One facing part's mesh, cut from its vertex range, with its pivot and yaw.
    private static ImportedModelPart FacingPart(ImportedModelDescriptor d, ImportedMesh data, int f)
    {
        ImportedFacingPart part = d.Facing[f];
        Mesh mesh = Part("Forge imported " + d.MeshSha256[..8] + " facing " + f, data, part.VertexStart, part.VertexCount, part.Submeshes);
        mesh.UploadMeshData(true);
        // Yaw is in radians and is converted to degrees for a rotation about the up axis.
        return new ImportedModelPart(mesh, new Vector3(part.Pivot[0], part.Pivot[1], part.Pivot[2]), Quaternion.AngleAxis(part.Yaw * Mathf.Rad2Deg, Vector3.up), part.Submeshes);
    }

    /// One collider mesh for a collision piece of the model.
    private static Mesh CollisionMesh(ImportedModelDescriptor d, ImportedMesh data, int i) =>
        StaticColliders.Mesh("Forge imported collision " + d.MeshSha256[..8] + "." + i, data.Collision[i].Item1, data.Collision[i].Item2);

    /// Materials and submesh order, assembled from pictures that already uploaded.
    private ImportedModel Build(ImportedModelDescriptor d, ImportedMesh data, IReadOnlyList<byte[]> pngs, List<UnityEngine.Object> owned, Mesh mesh, Matrix4x4[] rest, ImportedModelPart[] facing, Mesh[] collision, out ImportedModelFailure failure)
    {
        failure = default;
        Material[] materials = new Material[d.Materials.Count];
        // On a TryGet failure this builds a decode failure naming the material, texture index,
        // code and any exception message, and returns null so Build stops.
        Texture2D texture(ImportedMaterial spec, int index, bool linear, out ImportedModelFailure fault, bool normal = false)
        {
            fault = default;
            ImportedTexture image = d.Textures[index];
            if (_images.TryGet(image.Sha256, pngs[index], image.Width, image.Height, out Texture2D made, out string code, out Exception error, linear, normal)) return made;
            fault = new ImportedModelFailure("imported-model-texture-decode-failed", spec.Name + ": texture " + index + " (" + code + (error == null ? "" : ", " + error.Message) + ")");
            return null;
        }
        for (int m = 0; m < materials.Length; ++m)
        {
            ImportedMaterial spec = d.Materials[m];
            if (spec.Glass)
            {
                // Glass takes its tint straight from the RGBA base colour; a null result means the
                // glass shader is not loaded.
                Material glass = LitMaterial.Glass("Forge imported " + spec.Name, new Color(spec.BaseColor[0], spec.BaseColor[1], spec.BaseColor[2], spec.BaseColor[3]));
                if (glass == null) { failure = new ImportedModelFailure("imported-model-shader-unavailable", spec.Name + ": the game's glass shader is not loaded yet"); return null; }
                owned.Add(glass);
                materials[m] = glass;
                continue;
            }
            Texture2D albedo;
            if (spec.Texture >= 0) { if ((albedo = texture(spec, spec.Texture, false, out failure)) == null) return null; }
            else { albedo = Flat(spec.Name + " colour", false, ImportedColour.LinearToSrgbByte(spec.BaseColor[0]), ImportedColour.LinearToSrgbByte(spec.BaseColor[1]), ImportedColour.LinearToSrgbByte(spec.BaseColor[2]), ImportedColour.UnitToByte(spec.BaseColor[3])); owned.Add(albedo); }
            Texture2D surface;
            if (spec.MetalTexture >= 0) { if ((surface = texture(spec, spec.MetalTexture, true, out failure)) == null) return null; }
            else { surface = Flat(spec.Name + " surface", true, ImportedColour.UnitToByte(spec.Metallic), ImportedColour.UnitToByte(1f - spec.Roughness), 255, 255); owned.Add(surface); }
            // Boned models always use clipping; the cutoff is 0 unless the material is a cutout.
            bool clip = spec.Cutout || rest != null;
            Material material = LitMaterial.Create("Forge imported " + spec.Name, albedo, surface, clip, spec.Cutout ? spec.Cutoff : 0f, out string detail);
            // The failure code is chosen by whether the material needed a cutout.
            if (material == null) { failure = new ImportedModelFailure(spec.Cutout ? "imported-model-cutout-unsupported" : "imported-model-shader-unavailable", spec.Name + ": " + detail); return null; }
            owned.Add(material);
            if (rest != null) material.SetFloat(OutlineNormalsFlag, 1f);
            if (spec.NormalTexture >= 0)
            {
                Texture2D normals = texture(spec, spec.NormalTexture, true, out failure, true);
                if (normals == null) return null;
                LitMaterial.SetRelief(material, normals);
            }
            if (spec.Emissive)
            {
                Texture2D lamp = SolidTextures.White;
                if (spec.EmissiveTexture >= 0) { if ((lamp = texture(spec, spec.EmissiveTexture, false, out failure)) == null) return null; }
                // Emissive colour is scaled by 0.01, so 100 becomes 1.0; without an emissive
                // texture the white texture is the mask.
                Glow.Write(material, new Color(spec.EmissiveColor[0] * .01f, spec.EmissiveColor[1] * .01f, spec.EmissiveColor[2] * .01f, 1f), lamp);
            }
            materials[m] = material;
        }
        Material[] slots = new Material[d.Submeshes.Count];
        // Each submesh slot takes the material its descriptor entry indexes; facing parts get
        // their own slot arrays the same way.
        for (int s = 0; s < slots.Length; ++s) slots[s] = materials[d.Submeshes[s].Material];
        foreach (ImportedModelPart part in facing)
        {
            part.Slots = new Material[part.Submeshes.Count];
            for (int s = 0; s < part.Slots.Length; ++s) part.Slots[s] = materials[part.Submeshes[s].Material];
        }
        return new ImportedModel(d, mesh, slots, owned, rest, collision, facing);
    }

    /// One vertex range as an engine mesh: the whole source is used as it is; a sub-range copies its vertices and rebases its indices to the range.
    private static Mesh Part(string name, ImportedMesh data, int first, int count, IReadOnlyList<ImportedSubmesh> runs)
    {
        // When the range starts at 0 and covers every position, the source arrays and index runs
        // are used without copying.
        if (first == 0 && count * 3 == data.Positions.Length)
        {
            (int, int)[] whole = new (int, int)[runs.Count];
            for (int i = 0; i < whole.Length; ++i) whole[i] = (runs[i].IndexStart, runs[i].IndexCount);
            return MeshArrays.Build(name, data.Positions, data.Normals, data.Uvs, tangents: null, data.Indices, whole);
        }
        float[] positions = new float[count * 3], normals = new float[count * 3], uvs = new float[count * 2];
        // Positions and normals take 3 floats per vertex and UVs take 2, so offsets are first × 3
        // and first × 2.
        Array.Copy(data.Positions, first * 3, positions, 0, positions.Length);
        Array.Copy(data.Normals, first * 3, normals, 0, normals.Length);
        Array.Copy(data.Uvs, first * 2, uvs, 0, uvs.Length);
        int total = 0;
        foreach (ImportedSubmesh run in runs) total += run.IndexCount;
        int[] indices = new int[total];
        (int, int)[] slot = new (int, int)[runs.Count];
        for (int s = 0, w = 0; s < slot.Length; ++s)
        {
            slot[s] = (w, runs[s].IndexCount);
            // Runs are packed one after another into a new index array, and each index is rebased;
            // with first 100, index 105 becomes 5.
            for (int i = 0; i < runs[s].IndexCount; ++i) indices[w++] = data.Indices[runs[s].IndexStart + i] - first;
        }
        return MeshArrays.Build(name, positions, normals, uvs, tangents: null, indices, slot);
    }

    /// The four joints per vertex ordered by weight, heaviest first. Ties keep the stream's lower index.
    private static BoneWeight[] Weights(ImportedMesh data)
    {
        int[] joints = data.BoneIndices;
        float[] weights = data.BoneWeights;
        // Each vertex has four joints and four weights, so the vertex count is the joint count
        // divided by 4.
        BoneWeight[] output = new BoneWeight[joints.Length / 4];
        Span<int> slot = stackalloc int[4];
        for (int v = 0; v < output.Length; ++v)
        {
            for (int k = 0; k < 4; ++k) slot[k] = k;
            // Insertion sort over the four slots by descending weight; the strict > leaves ties in
            // stream order. Weights 0.1, 0.6, 0.3, 0 give the order 1, 2, 0, 3.
            for (int k = 1; k < 4; ++k) for (int j = k; j > 0 && weights[v * 4 + slot[j]] > weights[v * 4 + slot[j - 1]]; --j) (slot[j], slot[j - 1]) = (slot[j - 1], slot[j]);
            output[v] = new BoneWeight { boneIndex0 = joints[v * 4 + slot[0]], weight0 = weights[v * 4 + slot[0]], boneIndex1 = joints[v * 4 + slot[1]], weight1 = weights[v * 4 + slot[1]], boneIndex2 = joints[v * 4 + slot[2]], weight2 = weights[v * 4 + slot[2]], boneIndex3 = joints[v * 4 + slot[3]], weight3 = weights[v * 4 + slot[3]] };
        }
        return output;
    }

    private static Texture2D Flat(string name, bool linear, byte r, byte g, byte b, byte a)
    {
        // A 2×2 RGBA32 texture without mipmaps; the linear flag picks the colour space.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear) { name = "Forge imported " + name };
        Color32 fill = new Color32(r, g, b, a);
        texture.SetPixels32(new Il2CppStructArray<Color32>(new[] { fill, fill, fill, fill }));
        // Apply with true for makeNoLongerReadable frees the CPU copy after upload.
        texture.Apply(false, true);
        return texture;
    }

    private ImportedModelResult Refuse(ImportedModelDescriptor descriptor, ImportedModelFailure failure, bool remember = true)
    {
        // Callers pass false for refusals that may clear up later, over budget or shader not
        // loaded, so those keys are tried again.
        if (remember) _failures[descriptor.Key] = failure;
        Plugin.Logger.ErrorOnce("visual-imported-model-not-built", "ForgeVisual imported model " + descriptor.MeshSha256[..8] + " was not built, " + failure + ".");
        return new ImportedModelResult(null, failure);
    }

    /// Cancel staged work, release every staged and resident object and the image service, and reset the budget.
    public void Dispose()
    {
        foreach (Staged staged in _staged.Values) Drop(staged);
        _staged.Clear();
        foreach (ImportedModel model in _models.Values)
        {
            // Spawned instances are destroyed before the meshes and materials they use.
            model.DestroySpawned();
            foreach (UnityEngine.Object owned in model.Owned)
                if (owned != null && !owned.WasCollected) UnityEngine.Object.Destroy(owned);
        }
        _models.Clear();
        _failures.Clear();
        ResidentBytes = 0;
        // The image service is disposed last, after every material that references its textures.
        _images.Dispose();
    }
}

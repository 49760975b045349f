/*
 * Parses an imported model's JSON descriptor into a checked, read-only description, and later
 * checks the model's mesh and texture bytes against it. Parse deserializes into the private entry
 * classes and refuses at the first broken rule. It works through mesh, collision, textures,
 * materials, submeshes, facing parts and skeleton in that order, because later checks index into
 * arrays built by earlier ones. The still part's submeshes and every facing part's go through one
 * local checker, which also sums the drawn indices. ReadFiles compares the supplied texture bytes,
 * as PNG or DDS, with the declared sizes, using Reading to choose how a DDS is decoded, and then
 * hands the mesh bytes to ImportedMesh.Read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ForgeVisual;

/// <summary>A checked descriptor of an imported model: its mesh, submeshes, materials, textures,
/// skeleton, collision shapes and facing parts.</summary>
public sealed class ImportedModelDescriptor
{
    /// <summary>
    /// Parse accepts only these two format values, and it requires SkinnedFormat exactly when the
    /// descriptor has a skin.
    /// </summary>
    public const int Format = 1;
    public const int SkinnedFormat = 2;
    /// <summary>
    /// Caps both the mesh file's byte size from ImportedMesh.Bytes and the running total of drawn
    /// indices; because the total is capped here, the final cast of drawn to int loses nothing.
    /// </summary>
    public const int MaxArray = 2147483_591;

    /// <summary>The largest width or height a texture may declare.</summary>
    public const int MaxTextureSide = 16384;
    /// <summary>
    /// A skeleton may list from 1 to this many bones.
    /// </summary>
    public const int MaxBones = 65536;

    /// <summary>
    /// The parsed document serialized again, so inputs differing only in spacing, property order,
    /// unknown properties or left-out defaulted fields give the same key.
    /// </summary>
    public string Key { get; }
    public string MeshSha256 { get; }
    /// <summary>
    /// Declared counts: at least 3 vertices, and indices a positive multiple of 3.
    /// </summary>
    public int Vertices { get; }
    public int Indices { get; }
    /// <summary>Drawn indices: every submesh's count together, the still part's and each facing
    /// part's alike.</summary>
    public int DrawnIndices { get; }
    public IReadOnlyList<ImportedSubmesh> Submeshes { get; }
    public IReadOnlyList<ImportedMaterial> Materials { get; }
    public IReadOnlyList<ImportedTexture> Textures { get; }

    /// <summary>A rough estimate of the bytes the model takes: its vertices, drawn indices, bone
    /// weights when it has a skeleton, collision shapes and textures.</summary>
    public long EstimatedBytes
    {
        get
        {
            // Every term is long because an int count times a long constant widens first; 1000
            // vertices and 3000 drawn indices without bones give 48000 + 12000 = 60000, and a
            // skeleton adds 40 bytes per vertex.
            long bytes = Vertices * 48L + DrawnIndices * 4L + (Bones == null ? 0 : Vertices * 40L);
            foreach (var shape in Collision) bytes += shape.Vertices * 12L + shape.Indices * 4L;
            // Width is cast to long before multiplying, so large sides cannot overflow; a
            // 1024x1024 texture adds 1048576 * 16 / 3 = 5592405 after integer division.
            foreach (var texture in Textures) bytes += (long)texture.Width * texture.Height * 16L / 3;
            return bytes;
        }
    }

    /// <summary>
    /// Null for a still model; under format 2 it holds 1 to MaxBones bones, each one's parent
    /// earlier in the list.
    /// </summary>
    public IReadOnlyList<ImportedBone> Bones { get; }

    /// <summary>How many vertices are the still part, ahead of the facing parts; all of them when there are none.</summary>
    public int StillVertices => Facing.Count == 0 ? Vertices : Facing[0].VertexStart;

    /// <summary>
    /// Collision and Facing are empty, not null, when the descriptor leaves them out, and Parse
    /// refuses both on a skinned model.
    /// </summary>
    public IReadOnlyList<ImportedCollisionShape> Collision { get; }
    public IReadOnlyList<ImportedFacingPart> Facing { get; }

    /// <summary>
    /// Only Parse calls this, after every check has passed, so drawn is already bounded by
    /// MaxArray.
    /// </summary>
    private ImportedModelDescriptor(string key, string meshSha256, int vertices, int indices,
        ImportedSubmesh[] submeshes, ImportedMaterial[] materials, ImportedTexture[] textures,
        ImportedBone[]? bones, ImportedCollisionShape[] collision, ImportedFacingPart[] facing, int drawn)
    {
        Key = key; Collision = collision; Facing = facing;
        Bones = bones; MeshSha256 = meshSha256; Vertices = vertices; Indices = indices;
        Submeshes = submeshes; DrawnIndices = drawn; Materials = materials; Textures = textures;
    }

    /// <summary>Parses and checks a descriptor. Its key is the canonical text of what was checked,
    /// the document written back out as it was read.</summary>
    public static ImportedModelDescriptor? Parse(string json, out ImportedModelFailure failure)
    {
        // failure stays default whenever a descriptor is returned; on every refusal it carries the
        // reason and the result is null.
        failure = default;
        Document? document;
        // Only JsonException is caught; left-out properties keep their defaults, which the checks
        // below then judge.
        try { document = JsonSerializer.Deserialize<Document>(json); }
        catch (JsonException reason)
        {
            failure = Refuse("the descriptor is not valid JSON: " + reason.Message);
            return null;
        }

        // The JSON literal null deserializes to a null document.
        if (document == null) { failure = Refuse("the descriptor is empty"); return null; }
        // A left-out format reads as 0 and is refused here.
        if (document.format != Format && document.format != SkinnedFormat)
        {
            failure = Refuse("descriptor format " + document.format + " is not " + Format + " or " + SkinnedFormat);
            return null;
        }

        // The skin must be present exactly under format 2, so a skin under format 1 and format 2
        // without a skin are both refused.
        if ((document.skin != null) != (document.format == SkinnedFormat))
        {
            failure = Refuse("a skeleton comes with format " + SkinnedFormat + " and only with it");
            return null;
        }

        // IsHash wants exactly 64 lowercase hex digits, so an uppercase digest is refused too.
        if (document.mesh == null || !IsHash(document.mesh.sha256))
        { failure = Refuse("the mesh has no SHA-256"); return null; }
        if (document.mesh.vertices < 3)
        { failure = Refuse("the mesh has " + document.mesh.vertices + " vertices (3 or more)"); return null; }
        if (document.mesh.indices < 3 || document.mesh.indices % 3 != 0)
        { failure = Refuse("the mesh has " + document.mesh.indices + " indices (a multiple of 3)"); return null; }
        // Listing collision as an empty array is refused, as is listing it on a skinned model;
        // leaving it out gives zero shapes.
        var collision = new ImportedCollisionShape[document.collision?.Length ?? 0];
        if (document.collision != null && (collision.Length < 1 || document.skin != null))
        { failure = Refuse("collision comes only with a still model and lists one shape or more"); return null; }
        for (int shape = 0; shape < collision.Length; shape++)
        {
            var entry = document.collision![shape];
            if (entry == null || entry.vertices < 3 || entry.indices < 3 || entry.indices % 3 != 0)
            { failure = Refuse("collision shape " + shape + " is not 3 or more points and whole triangles"); return null; }
            collision[shape] = new ImportedCollisionShape(entry.vertices, entry.indices);
        }
        // Collision is built first because its shapes feed the size test, which uses declared
        // counts only, before any mesh bytes are seen.
        if (ImportedMesh.Bytes(document.mesh.vertices, document.mesh.indices, document.skin != null, collision)
            > MaxArray)
        {
            failure = Refuse("the mesh file of " + document.mesh.vertices + " vertices and " + document.mesh.indices
                + " indices passes " + MaxArray + " bytes");
            return null;
        }

        // Textures are built before materials, whose texture indices are checked against this
        // array's length.
        var textures = new ImportedTexture[document.textures?.Length ?? 0];
        for (int index = 0; index < textures.Length; index++)
        {
            var entry = document.textures![index];
            if (entry == null || !IsHash(entry.sha256))
            { failure = Refuse("texture " + index + " has no SHA-256"); return null; }
            // This is the declared size only; ReadFiles later compares the supplied file's real
            // size with it.
            if (entry.width < 1 || entry.width > MaxTextureSide || entry.height < 1 || entry.height > MaxTextureSide)
            {
                failure = Refuse("texture " + index + " is " + entry.width + "x" + entry.height
                    + " (1 to " + MaxTextureSide + " a side)");
                return null;
            }
            textures[index] = new ImportedTexture(entry.sha256, entry.width, entry.height);
        }

        // A model needs at least one material, and submeshes refer to materials by index.
        var materials = new ImportedMaterial[document.materials?.Length ?? 0];
        if (materials.Length < 1)
        { failure = Refuse("the model lists no material"); return null; }
        for (int index = 0; index < materials.Length; index++)
        {
            var entry = document.materials![index];
            if (entry == null) { failure = Refuse("material " + index + " is empty"); return null; }
            // An unnamed material takes its position as its label, which serves both in messages
            // and as the stored name.
            string label = string.IsNullOrEmpty(entry.name) ? "material " + index : entry.name;
            var baseColor = entry.baseColor;
            // Unit fails on NaN because both its comparisons are false, so a NaN component is
            // refused.
            if (baseColor == null || baseColor.Length != 4 || !Unit(baseColor))
            { failure = Refuse(label + ": baseColor must be four numbers from 0 to 1"); return null; }
            if (entry.texture < -1 || entry.texture >= textures.Length)
            { failure = Refuse(label + ": texture " + entry.texture + " is not listed"); return null; }
            // The exact comparison with 1 means a textured material must be pure white in all four
            // components, the fourth included.
            if (entry.texture >= 0 && (baseColor[0] != 1 || baseColor[1] != 1 || baseColor[2] != 1 || baseColor[3] != 1))
            { failure = Refuse(label + ": a texture carries the colour, so baseColor must be white"); return null; }
            if (!Unit(entry.metallic) || !Unit(entry.roughness))
            { failure = Refuse(label + ": metallic and roughness must be from 0 to 1"); return null; }
            // A glass pane is one flat tint, so it carries no texture, map or emission.
            bool mask = entry.alpha == "mask", glass = entry.alpha == "glass";
            // Null counts as opaque; any other string stops here, before the mask and glass flags
            // worked out above are used.
            if (entry.alpha is not (null or "opaque" or "mask" or "glass"))
            { failure = Refuse(label + ": alpha '" + entry.alpha + "' is not opaque, mask or glass"); return null; }
            // Any listed emissiveColor, even all zeros, is refused for glass; only leaving it out
            // passes.
            if (glass && (entry.texture >= 0 || entry.normalTexture >= 0 || entry.metalTexture >= 0
                       || entry.emissiveColor != null || entry.emissiveTexture >= 0))
            { failure = Refuse(label + ": a glass pane is one flat tint, with no texture, map or emission"); return null; }
            // cutoff is range-checked for every material, not only for cut-outs, and reads as 0.5
            // when left out.
            if (!Unit(entry.cutoff))
            { failure = Refuse(label + ": cutoff must be from 0 to 1"); return null; }
            // Runs after the texture index check, so any texture named here is known to be listed.
            if (mask && entry.texture < 0)
            { failure = Refuse(label + ": a cut-out needs a texture to cut by"); return null; }

            // The normal map, the metal map and the emission map each name one of the file's own
            // textures, like the plain map before them.
            if (entry.normalTexture < -1 || entry.normalTexture >= textures.Length)
            { failure = Refuse(label + ": normal texture " + entry.normalTexture + " is not listed"); return null; }
            if (entry.metalTexture < -1 || entry.metalTexture >= textures.Length)
            { failure = Refuse(label + ": metal texture " + entry.metalTexture + " is not listed"); return null; }
            // A missing emissiveColor is three zeros, which is off, so an ordinary lit descriptor is
            // not refused for leaving it out; a present one must be three finite numbers of 0 or
            // more, and an emission map needs a non-zero one.
            float[] emissive = entry.emissiveColor ?? new float[3];
            // The v >= 0 test also refuses NaN, and float.IsFinite refuses infinities.
            if (emissive.Length != 3 || !Array.TrueForAll(emissive, v => v >= 0 && float.IsFinite(v)))
            { failure = Refuse(label + ": emissiveColor must be three finite numbers of 0 or more"); return null; }
            if (entry.emissiveTexture < -1 || entry.emissiveTexture >= textures.Length)
            { failure = Refuse(label + ": emissive texture " + entry.emissiveTexture + " is not listed"); return null; }
            // Negatives were refused above, so this refuses exactly an all-zero colour when an
            // emission map is named.
            if (entry.emissiveTexture >= 0 && emissive[0] <= 0 && emissive[1] <= 0 && emissive[2] <= 0)
            { failure = Refuse(label + ": an emission map needs a non-zero emissiveColor"); return null; }

            // The colour arrays are cloned, so the stored material shares no array with the parsed
            // document.
            materials[index] = new ImportedMaterial(label, (float[])baseColor.Clone(), entry.texture,
                entry.metallic, entry.roughness, mask, entry.cutoff,
                entry.normalTexture, entry.metalTexture, (float[])emissive.Clone(),
                entry.emissiveTexture, glass);
        }

        // The local Submeshes function captures both variables. drawn sums the count of every
        // submesh checked, the still part's and each facing part's, and failureDetail holds the
        // reason whenever the function returns null.
        long drawn = 0;
        string? failureDetail = null;
        // Runs after the materials are built, because each submesh's material index is checked
        // against them.
        var submeshes = Submeshes(document.submeshes, "the model");
        if (submeshes == null) { failure = Refuse(failureDetail!); return null; }

        // Facing parts follow the still part as consecutive runs of the vertex array, the last one
        // ending with the mesh. A model without them draws as before.
        var facing = new ImportedFacingPart[document.facing?.Length ?? 0];
        if (document.facing != null && (facing.Length < 1 || document.skin != null))
        { failure = Refuse("facing comes only with a still model and lists one part or more"); return null; }
        // next is -1 before the first part, so the first part may start at any vertex from 3,
        // which leaves a still part of at least 3 vertices; every later part must start where the
        // previous one ended.
        int first = 0, next = -1;
        for (int index = first; index < facing.Length; index++)
        {
            var entry = document.facing![index];
            // The end is summed in long so a huge start plus count cannot wrap. On a 100-vertex
            // mesh, parts (60, 20) then (80, 20) pass and StillVertices is 60, while (60, 20) then
            // (81, 19) fails the start test.
            if (entry == null || entry.vertexStart < 3 || entry.vertexCount < 3
                || (next >= 0 && entry.vertexStart != next)
                || (long)entry.vertexStart + entry.vertexCount > document.mesh.vertices)
            { failure = Refuse("facing part " + index + " is not the next run of 3 or more vertices after the still part"); return null; }
            var pivot = entry.pivot;
            // The pivot must be exactly three finite numbers, and the yaw must be finite too.
            if (pivot == null || pivot.Length != 3 || (!Array.TrueForAll(pivot, float.IsFinite) || !float.IsFinite(entry.yaw)))
            { failure = Refuse("facing part " + index + " needs a finite pivot and yaw"); return null; }
            // A part's submeshes go through the same checker, so their ranges are checked against
            // the whole index array, and they add to the same drawn total.
            var partSubmeshes = Submeshes(entry.submeshes, "facing part " + index);
            if (partSubmeshes == null) { failure = Refuse(failureDetail!); return null; }
            next = entry.vertexStart + entry.vertexCount;
            facing[index] = new ImportedFacingPart(entry.vertexStart, entry.vertexCount, (float[])pivot.Clone(), entry.yaw, partSubmeshes);
            // Only at the last part is the end compared with the mesh, so all the parts together
            // must reach exactly the final vertex.
            if (index == facing.Length - 1 && next != document.mesh.vertices)
            { failure = Refuse("the facing parts end at vertex " + next + ", not at the mesh's " + document.mesh.vertices); return null; }
        }

        ImportedBone[]? bones = null;
        if (document.skin != null)
        {
            var entries = document.skin.bones;
            // An empty or missing bone list is refused, as is one longer than MaxBones.
            if (entries == null || entries.Length < 1 || entries.Length > MaxBones)
            { failure = Refuse("a skeleton needs 1 to " + MaxBones + " bones"); return null; }
            bones = new ImportedBone[entries.Length];
            // Names are compared ordinally, so names that differ only in case count as different;
            // Add returning false marks a repeat.
            var named = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < entries.Length; index++)
            {
                var entry = entries[index];
                if (entry == null || string.IsNullOrEmpty(entry.name) || !named.Add(entry.name))
                { failure = Refuse("bone " + index + " has no name of its own"); return null; }
                // The parent must be -1 or an earlier index, so every parent comes before its
                // children and no loop can form.
                if (entry.parent < -1 || entry.parent >= index)
                { failure = Refuse(entry.name + ": its parent " + entry.parent + " is not an earlier bone"); return null; }
                var rest = entry.rest;
                // The rest array must hold exactly sixteen numbers, none NaN or infinite; it is
                // cloned when stored.
                if (rest == null || rest.Length != 16 || !Array.TrueForAll(rest, float.IsFinite))
                { failure = Refuse(entry.name + ": rest must be sixteen finite numbers"); return null; }
                bones[index] = new ImportedBone(entry.name, entry.parent, (float[])rest.Clone());
            }
        }

        // The key is the parsed Document serialized, with every property written at its value
        // after defaults, not the input text.
        return new ImportedModelDescriptor(JsonSerializer.Serialize(document), document.mesh.sha256,
            document.mesh.vertices, document.mesh.indices, submeshes, materials, textures, bones, collision, facing, (int)drawn);

        // A run of whole triangles inside the indices, for the still part and each facing part alike,
        // through the same checks: a range the array does not hold, an amount that is not whole
        // triangles, a material that is not there. Null with the reason in failureDetail.
        ImportedSubmesh[]? Submeshes(SubmeshEntry[]? rows, string owner)
        {
            // A null or empty row list is refused as having no submesh, for the owner named in the
            // message.
            var submeshes = new ImportedSubmesh[rows?.Length ?? 0];
            if (submeshes.Length < 1)
            { failureDetail = owner + " has no submesh"; return null; }
            for (int index = 0; index < submeshes.Length; index++)
            {
                var entry = rows![index];
                if (entry == null)
                { failureDetail = owner + " submesh " + index + " is empty"; return null; }
                // Start and count must both be multiples of 3, and the end, summed in long, must
                // fit the declared indices; with 36 indices, (30, 6) passes and (33, 6) does not.
                if (entry.start < 0 || entry.count < 3 || entry.count % 3 != 0 || entry.start % 3 != 0
                    || (long)entry.start + entry.count > document!.mesh!.indices)
                { failureDetail = owner + " submesh " + index + " (" + entry.start + ", " + entry.count
                    + ") is not whole triangles inside the " + document!.mesh!.indices + " indices"; return null; }
                if (entry.material < 0 || entry.material >= materials.Length)
                { failureDetail = owner + " submesh " + index + " names the unknown material " + entry.material; return null; }
                submeshes[index] = new ImportedSubmesh(entry.start, entry.count, entry.material);
                // drawn is shared across every call, so passing MaxArray refuses the whole model,
                // and overlapping or repeated ranges count each time.
                drawn += entry.count;
                if (drawn > MaxArray)
                { failureDetail = "the submeshes draw " + drawn + " indices in all (up to " + MaxArray + "); a range listed twice counts twice"; return null; }
            }
            return submeshes;
        }
    }

    /// <summary>
    /// Every Parse refusal shares this one code; ReadFiles uses its own codes for texture faults.
    /// </summary>
    private static ImportedModelFailure Refuse(string detail)
        => new("imported-model-descriptor-invalid", detail);

    /// <summary>
    /// The range 0 to 1 includes both ends; NaN fails.
    /// </summary>
    private static bool Unit(float value) => value >= 0 && value <= 1;

    /// <summary>
    /// An empty array passes.
    /// </summary>
    private static bool Unit(float[] values)
    {
        foreach (float value in values)
            if (!Unit(value)) return false;
        return true;
    }

    /// <summary>
    /// Only lowercase hex digits count.
    /// </summary>
    private static bool IsHash(string? text)
    {
        if (text == null || text.Length != 64) return false;
        foreach (char c in text)
            if (!(c is >= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        return true;
    }

    /// <summary>Whether the imported descriptor and its files match, reported as a reason.</summary>
    public bool CheckFiles(byte[] mesh, IReadOnlyList<byte[]> textures, out ImportedModelFailure failure)
        => ReadFiles(mesh, textures, out failure) != null;

    /// <summary>
    /// The supplied textures must match the descriptor's count and order. All of them are checked
    /// before the mesh is read, so a texture fault is reported ahead of any mesh fault.
    /// </summary>
    internal ImportedMesh? ReadFiles(byte[] mesh, IReadOnlyList<byte[]> textures, out ImportedModelFailure failure)
    {
        failure = default;
        if (textures.Count != Textures.Count)
        {
            failure = new ImportedModelFailure("imported-model-texture-count",
                "the descriptor lists " + Textures.Count + " textures, " + textures.Count + " came");
            return null;
        }
        // Every texture is checked against its declared size before the mesh is read.
        for (int index = 0; index < textures.Count; index++)
        {
            string? fault = null;
            // Bytes that are not DDS are taken as PNG, whose size from Png.TrySize must equal the
            // declared width and height.
            if (Dds.IsDds(textures[index]))
            {
                // A DDS is read one way only, so a texture whose uses ask for two readings is refused.
                var reading = Reading(index);
                if (reading is not var (linear, normal)) fault = "a DDS read two ways (colour and numbers): only a PNG is";
                else
                {
                    // The reading agreed by the materials decides how the DDS is decoded, and a
                    // decode failure's reason becomes the fault.
                    var dds = Dds.TryRead(textures[index], linear, normal, out var why);
                    if (dds == null) fault = why;
                    else if (dds.Width != Textures[index].Width || dds.Height != Textures[index].Height)
                        fault = dds.Width + "x" + dds.Height + ", not " + Textures[index].Width + "x" + Textures[index].Height;
                }
            }
            else if (!ForgeCore.Png.TrySize(textures[index], out var w, out var h)
                || w != Textures[index].Width || h != Textures[index].Height)
                fault = "not a " + Textures[index].Width + "x" + Textures[index].Height + " PNG or DDS";
            if (fault != null)
            {
                failure = new ImportedModelFailure("imported-model-texture-decode-failed", "texture " + index + ": " + fault);
                return null;
            }
        }
        // Reached only when every texture passed; the mesh's own checks, and its failure, come
        // from ImportedMesh.Read.
        return ImportedMesh.Read(mesh, this, out failure);
    }
    /// <summary>How a texture's bytes are read, when every use of it agrees; null when two uses ask
    /// for two readings.</summary>
    public (bool Linear, bool Normal)? Reading(int index)
    {
        (bool Linear, bool Normal)? use = null; bool twoWays = false;
        // Records one use of the texture asked about; uses naming another index, -1 included, are
        // ignored, and a use that disagrees with the first recorded one sets twoWays.
        void Read(int texture, bool linear, bool normal)
        {
            if (texture != index) return;
            if (use is var (foundLinear, foundNormal) && (foundLinear != linear || foundNormal != normal))
            { twoWays = true; return; }
            use = (linear, normal);
        }
        // Glass materials are skipped, since Parse gives them no textures; plain and emissive maps
        // ask for (false, false), metal maps for (true, false) and normal maps for (true, true).
        foreach (var material in Materials) if (!material.Glass)
        {
            Read(material.Texture, false, false);
            Read(material.MetalTexture, true, false);
            Read(material.NormalTexture, true, true);
            if (material.Emissive) Read(material.EmissiveTexture, false, false);
        }
        // A texture no material uses reads as (false, false). If texture 2 is one material's plain
        // map and another's normal map, the uses disagree, the result is null, and ReadFiles then
        // accepts texture 2 only as a PNG.
        return twoWays ? null : use ?? (false, false);
    }


    /// <summary>Whether the head starts with the mesh file's four magic bytes, FMSH.</summary>
    public static bool IsMeshFile(byte[] head)
        => head.Length >= 4 && BitConverter.ToUInt32(head, 0) == ImportedMesh.Magic;

    /// <summary>
    /// Lowercase property names match the descriptor's keys under the serializer's default
    /// case-sensitive matching; left-out numbers read as 0 and left-out objects or arrays as null.
    /// </summary>
    private sealed class Document
    {
        public int format { get; set; }
        public MeshEntry? mesh { get; set; }
        public SubmeshEntry[]? submeshes { get; set; }
        public MaterialEntry[]? materials { get; set; }
        public TextureEntry[]? textures { get; set; }
        public SkinEntry? skin { get; set; }
        public CollisionEntry[]? collision { get; set; }
        public FacingEntry[]? facing { get; set; }
    }
    private sealed class CollisionEntry
    {
        public int vertices { get; set; }
        public int indices { get; set; }
    }
    private sealed class FacingEntry
    {
        public int vertexStart { get; set; }
        public int vertexCount { get; set; }
        public float[]? pivot { get; set; }
        public float yaw { get; set; }
        public SubmeshEntry[]? submeshes { get; set; }
    }
    private sealed class SkinEntry
    {
        public BoneEntry[]? bones { get; set; }
    }
    private sealed class BoneEntry
    {
        public string? name { get; set; }
        public int parent { get; set; }
        public float[]? rest { get; set; }
    }
    private sealed class MeshEntry
    {
        public string? sha256 { get; set; }
        public int vertices { get; set; }
        public int indices { get; set; }
    }
    private sealed class SubmeshEntry
    {
        public int start { get; set; }
        public int count { get; set; }
        public int material { get; set; }
    }
    private sealed class TextureEntry
    {
        public string? sha256 { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
    /// <summary>
    /// When left out, the texture indices read as -1 for none, roughness as 1, cutoff as 0.5 and
    /// metallic as 0.
    /// </summary>
    private sealed class MaterialEntry
    {
        public string? name { get; set; }
        public float[]? baseColor { get; set; }
        public int texture { get; set; } = -1;
        public float metallic { get; set; }
        public float roughness { get; set; } = 1;
        public string? alpha { get; set; }
        public float cutoff { get; set; } = 0.5f;
        public int normalTexture { get; set; } = -1;
        public int metalTexture { get; set; } = -1;
        public float[]? emissiveColor { get; set; }
        public int emissiveTexture { get; set; } = -1;
    }

}

/*
 * Tests for the visual plug-in. The helpers build humanoid skeletons from ClipRig's rest points,
 * skin them with one small triangle per bone, and give them a humanoid animator. Each fact then
 * runs one feature against those bodies or against bare game objects: gun mounts, joint clips,
 * pose copies, arm and finger drives, first-person wear, hidden persons, enemy outlines and
 * hanging chains. Work that happens per frame only shows after EngineLoop.RunFrame. The outline
 * test changes the global Outlines setting and ClusteredRendering.Current, and it restores the
 * setting in a finally block.
 */
using System.Reflection;
using Enemies;
using ForgeVisual;
using Gear;
using Player;
using RootMotion.FinalIK;
using UnityEngine;
using Xunit;
using NQuaternion = System.Numerics.Quaternion;
using NVector3 = System.Numerics.Vector3;

namespace ForgeCore.Tests;

// ForgeVisual part 2, through its own code over the Unity, game and RootMotion stand-ins: gun models, joint
// clips, pose copies, arms and fingers, the first-person body, hidden persons, enemy outlines and bone chains.
// The plug-in is started once (PluginStart); frames run through the stand-in engine loop, which drives its CoreDriver.
public class VisualBodiesTests
{
    // The clip rig's first twenty joints, as the humanoid bones a body's animator names.
    private static readonly HumanBodyBones[] Human =
    {
        HumanBodyBones.Hips,
        HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
        HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
        HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
        HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        HumanBodyBones.Neck, HumanBodyBones.Head,
    };

    /// <summary>
    /// xUnit builds a new instance for every fact, so this call runs before each test, and every
    /// test relies on the plug-in already being started.
    /// </summary>
    public VisualBodiesTests() => PluginStart.Ensure();

    /// <summary>The clip rig's first twenty joints at their rest under the root, named by <paramref name="name"/>.</summary>
    private static Transform[] Skeleton(Transform root, Func<int, string> name)
    {
        // Slots are filled in index order, so a non-root joint's parent must come earlier in
        // ClipRig's order; otherwise bones[parent] would still be null when it is read.
        var bones = new Transform[20];
        for (var j = 0; j < 20; j++)
        {
            var bone = new GameObject(name(j)).transform;
            // Joints with a negative parent index hang from the root. The world position is set on
            // the next lines, so the false flag only decides the starting local values.
            bone.SetParent(ClipRig.Parent[j] < 0 ? root : bones[ClipRig.Parent[j]], false);
            var at = ClipRig.RestPoint(j);
            // RestPoint is given in the root's space and TransformPoint moves it into the world. A
            // body rooted at (10, 0, 0) therefore gets every joint shifted 10 along x.
            bone.position = root.TransformPoint(new Vector3(at.X, at.Y, at.Z));
            bones[j] = bone;
        }
        return bones;
    }

    /// <summary>A skinned mesh on the bones, bound at their rest: a small triangle on each bone, weighted to it.</summary>
    private static SkinnedMeshRenderer Skin(Transform root, Transform[] bones)
    {
        var skin = new GameObject(root.name + " skin").AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(root, false);
        // Three vertices, three weights and three triangle indices per bone, so bone i owns slots
        // 3i to 3i+2.
        var vertices = new Vector3[bones.Length * 3];
        var weights = new BoneWeight[bones.Length * 3];
        var triangles = new int[bones.Length * 3];
        var bindposes = new Matrix4x4[bones.Length];
        for (var i = 0; i < bones.Length; i++)
        {
            // The vertex is taken in the skin's local space, because mesh vertices are read
            // relative to the renderer's transform.
            var at = skin.transform.InverseTransformPoint(bones[i].position);
            vertices[i * 3] = at;
            // The other two corners sit 1 cm along x and along y, which makes a tiny triangle that
            // sits on the bone.
            vertices[i * 3 + 1] = at + new Vector3(0.01f, 0f, 0f);
            vertices[i * 3 + 2] = at + new Vector3(0f, 0.01f, 0f);
            for (var k = 0; k < 3; k++)
            {
                // Each vertex is weighted only and fully to its own bone, so moving bone i moves
                // exactly its triangle.
                weights[i * 3 + k] = new BoneWeight { boneIndex0 = i, weight0 = 1f };
                triangles[i * 3 + k] = i * 3 + k;
            }
            // The bind pose maps mesh space into bone i's space at rest. With the bones unmoved,
            // the skinned vertices stay exactly where they were placed.
            bindposes[i] = bones[i].worldToLocalMatrix * skin.transform.localToWorldMatrix;
        }
        var mesh = new Mesh { name = root.name + " mesh" };
        mesh.vertices = vertices;
        mesh.boneWeights = weights;
        mesh.triangles = triangles;
        mesh.bindposes = bindposes;
        skin.sharedMesh = mesh;
        // The bones array keeps the order used for boneIndex0 and the bind poses; reordering one
        // without the others would skin triangles to the wrong bones.
        skin.bones = bones;
        return skin;
    }

    /// <summary>A humanoid animator on the root, its bones the skeleton's.</summary>
    private static Animator Humanoid(Transform root, Transform[] bones)
    {
        var animator = root.gameObject.AddComponent<Animator>();
        // A human avatar marks the animator as humanoid, which is what the humanoid-bone lookups
        // below depend on.
        animator.avatar = new Avatar { isHuman = true };
        // Human[j] is mapped to skeleton joint j, so Skeleton's index order and the Human table
        // must match.
        for (var j = 0; j < 20; j++) animator.Bones[Human[j]] = bones[j];
        return animator;
    }

    /// <summary>A stand-in humanoid body: skeleton, skin and animator.</summary>
    private static (Animator Animator, Transform[] Bones) Body(string name, Vector3 at)
    {
        var root = new GameObject(name).transform;
        root.position = at;
        // Body joints are named after HumanBodyBones, while models in the tests below are named
        // with ClipRig.Names, so the two kinds of rig can be told apart by name.
        var bones = Skeleton(root, j => Human[j].ToString());
        Skin(root, bones);
        return (Humanoid(root, bones), bones);
    }

    /// <summary>
    /// Builds the three-bone limb solver (upper, lower, end) that the first-person body's hand IK
    /// fields expect.
    /// </summary>
    private static LimbIK Limb(GameObject on, Transform upper, Transform lower, Transform end)
    {
        var ik = on.AddComponent<LimbIK>();
        ik.solver.bone1.transform = upper;
        ik.solver.bone2.transform = lower;
        ik.solver.bone3.transform = end;
        return ik;
    }

    /// <summary>
    /// Two rotations count as the same when they differ by less than half a degree.
    /// </summary>
    private static bool Near(Quaternion a, Quaternion b) => Quaternion.Angle(a, b) < 0.5f;

    [Fact]
    public void AGunModelIsMountedOnAGunFollowsTheGripAndReleaseRestoresTheGun()
    {
        var weapon = new GameObject("test gun").AddComponent<BulletWeapon>();
        var holder = new GameObject("test gun parts").AddComponent<GearPartHolder>();
        holder.transform.SetParent(weapon.transform, false);
        Transform Node(string name, Vector3 at)
        {
            var node = new GameObject(name).transform;
            node.SetParent(holder.transform, false);
            node.localPosition = at;
            return node;
        }
        // Grip and muzzle nodes lie along the holder's z axis at 0.1, 0.4 and 0.7.
        var right = Node("right hand", new Vector3(0f, 0f, 0.1f));
        var left = Node("left hand", new Vector3(0f, 0f, 0.4f));
        var muzzle = Node("muzzle", new Vector3(0f, 0.05f, 0.7f));
        holder.m_aRightHand = right;
        holder.m_aLeftHand = left;
        holder.m_aMuzzle = muzzle;

        // The pack's model, measured by the bounds it is drawn at.
        var prefab = new GameObject("PackGun");
        // The sight table is keyed by the prefab's name "PackGun"; the Find below checks that the
        // "reflex" sight was added under the model.
        var mount = GunMount.Create(holder, prefab, new GunMountOptions
        {
            Name = "TestPack:Gun",
            DrawnBounds = new Bounds(new Vector3(0f, 0f, 0.3f), new Vector3(0.1f, 0.2f, 0.7f)),
            Sights = new() { ["PackGun"] = new GunSightFit { Sight = "reflex" } },
        });
        Assert.Same(mount, GunMount.Of(holder));
        Assert.NotNull(mount.Model.Find("ForgeVisual.Sight.reflex"));
        Assert.Same(holder.transform, mount.Model.parent);
        // The hands now hold the model's own grip nodes, on the holder and on the weapon alike.
        Assert.NotSame(right, holder.m_aRightHand);
        Assert.Same(holder.m_aRightHand, weapon.m_rightHandGripAlign);
        Assert.Same(holder.m_aLeftHand, weapon.m_leftHandGripAlign);

        // The model follows the gun's grip node.
        var before = mount.Model.position;
        // Raising the gun's own right grip node by 0.1 should carry the model up by the same 0.1
        // after one frame, which shows the model tracks that node.
        right.position += new Vector3(0f, 0.1f, 0f);
        EngineLoop.RunFrame(0.1f);
        Assert.Equal(before.y + 0.1f, mount.Model.position.y, 3);

        mount.Release();
        Assert.Null(GunMount.Of(holder));
        Assert.Same(right, holder.m_aRightHand);
        Assert.Same(left, holder.m_aLeftHand);
        Assert.Same(muzzle, holder.m_aMuzzle);
        // Unity's overloaded == reports a destroyed object as null, so this checks that Release
        // destroyed the model.
        Assert.True(mount.Model == null);
    }

    [Fact]
    public void AClipGivesItsTurnsBackAndAJointPlayerPlaysItOnARig()
    {
        // Turns are stored sample by sample, at index sample × 20 + joint; two samples of twenty
        // joints give 40 entries.
        var turns = new NQuaternion[2 * 20];
        Array.Fill(turns, NQuaternion.Identity);
        // At its second sample the head is turned 30 degrees to the side.
        turns[20 + 19] = NQuaternion.CreateFromYawPitchRoll(MathF.PI / 6f, 0f, 0f);
        var hips = new[] { NVector3.Zero, new NVector3(0f, 0f, 0.2f) };
        var clip = JointClip.FromTurns(1f, 20, turns, hips);

        // The read buffer is larger than the clip's 20 joints; only the first 20 are checked.
        var read = new NQuaternion[50];
        clip.Evaluate(1f, false, read, out var hip);
        for (var j = 0; j < 20; j++)
            Assert.True(MathF.Abs(NQuaternion.Dot(read[j], turns[20 + j])) > 0.9999f, "joint " + j);
        Assert.Equal(0.2f, hip.Z, 3);

        var (animator, bones) = Body("joint test body", new Vector3(10f, 0f, 0f));
        // On success the refusal is null; a failed bind reports its reason through refusal.
        var player = Models.BindJoints(animator, "test joints", out var refusal);
        Assert.Null(refusal);
        Assert.NotNull(player);
        var head = bones[19].localRotation;
        player.Play(clip, new JointPlayback(0.5f, loop: true));
        EngineLoop.RunFrame();
        Assert.True(player.Playing);
        // After one frame the head's local rotation must have moved by more than 5 degrees from
        // its rest.
        Assert.True(Quaternion.Angle(head, bones[19].localRotation) > 5f);
        player.Stop();
    }

    [Fact]
    public void APoseIsCopiedFromOneHumanoidToAnother()
    {
        var (animator, bodyBones) = Body("pose test body", new Vector3(20f, 0f, 0f));
        var model = new GameObject("pose test model").transform;
        model.position = new Vector3(22f, 0f, 0f);
        var modelBones = Skeleton(model, j => ClipRig.Names[j]);
        var modelSkin = Skin(model, modelBones);
        var names = new string[50];
        // Only the first 20 names are set; the other 30 stay null.
        for (var j = 0; j < 20; j++) names[j] = ClipRig.Names[j];

        var target = Models.ReadPoseTarget(model, modelSkin, HumanRig.Links(names), "test pose");
        Assert.NotNull(target);
        var copy = Models.CopyPose(animator, target, "test pose");
        Assert.NotNull(copy);

        // The body's head is turned 40 degrees about y and bone 12, the left lower arm, 30 degrees
        // about z. Apply must then match those world rotations on the model's bones.
        bodyBones[19].localRotation = Quaternion.Euler(0f, 40f, 0f);
        bodyBones[12].localRotation = Quaternion.Euler(0f, 0f, 30f);
        Assert.True(copy.Apply());
        Assert.True(Near(bodyBones[19].rotation, modelBones[19].rotation));
        Assert.True(Near(bodyBones[12].rotation, modelBones[12].rotation));
        copy.Release();
    }

    [Fact]
    public void AnArmIsBentTowardItsTargetAndTheFingerBendsAreFitted()
    {
        var (animator, bones) = Body("arm test body", new Vector3(30f, 0f, 0f));
        var arm = ArmDrive.Bind(animator, true, out var refusal);
        Assert.Null(refusal);
        // Bone 16 is the right lower arm in the Human order.
        var forearm = bones[16].localRotation;
        arm.Set(ArmJoint.Forearm, Quaternion.Euler(0f, 0f, 45f));
        arm.Apply();
        // Setting the forearm joint turns the bone 45 degrees from its rest, checked to one
        // decimal place; after Clear the next Apply must return it to rest.
        Assert.Equal(45f, Quaternion.Angle(forearm, bones[16].localRotation), 1);
        arm.Clear();
        arm.Apply();
        Assert.True(Near(forearm, bones[16].localRotation));

        // The limb bent so its end reaches a point short of its full length.
        var shoulder = bones[15].position;
        // The target lies at 80% of the shoulder-to-hand distance and is dropped by 5 cm, so it is
        // within reach and the end must land within 1 cm of it.
        var target = shoulder + (bones[17].position - shoulder) * 0.8f + new Vector3(0f, -0.05f, 0f);
        LimbReach.Bend(bones[15], bones[16], bones[17], target, Vector3.down);
        Assert.True(Vector3.Distance(bones[17].position, target) < 0.01f);

        // The finger turns of a bend read back as the same bend.
        var bend = new FingerBend(0.5f, 0.25f, 0.5f, 0.75f, 1f);
        // Fifteen turns cover five fingers of three joints each, at index finger × 3 + joint,
        // matching the layout of the joints array read back.
        var fingerTurns = new NQuaternion[15];
        ClipFingers.Turns(false, NQuaternion.Identity, bend, fingerTurns);
        var joints = new float[15];
        var splay = new float[4];
        ClipFingers.Read(false, NQuaternion.Identity, fingerTurns, joints, splay, out _, out _);
        for (var finger = 0; finger < 5; finger++)
            for (var joint = 0; joint < 3; joint++)
                Assert.Equal(bend.Joint(finger, joint), joints[finger * 3 + joint], 0.01f);
        // So do those of a hand turned from its rest.
        var turned = NQuaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, 0.5f);
        ClipFingers.Turns(false, turned, bend, fingerTurns);
        // The value Read returns is expected under 0.01 here; joints[3] is finger 1, joint 0.
        Assert.True(ClipFingers.Read(false, turned, fingerTurns, joints, splay, out _, out _) < 0.01f);
        Assert.Equal(bend.Joint(1, 0), joints[3], 0.01f);
        // A finger thinner than the reference glove's is leaned in by a gap, a thicker one out.
        Assert.True(FingerFit.Gap(1, 0.01f, FingerFit.GloveRatio(1, 0.01f)) > 0f);
        Assert.True(FingerFit.Gap(1, 0.03f, FingerFit.GloveRatio(1, 0.03f)) < 0f);
    }

    [Fact]
    public void ABodyIsWornOnTheFirstPersonBodyAndDestroyTakesItOff()
    {
        var agent = new GameObject("wear test player").AddComponent<PlayerAgent>();
        // The agent is marked as locally owned and is given a first-person holder whose FPSArms is
        // the body under test.
        agent.IsLocallyOwned = true;
        agent.FPItemHolder = new GameObject("wear test holder").AddComponent<FirstPersonItemHolder>();
        var bodyObject = new GameObject("wear test first-person body");
        var body = bodyObject.AddComponent<PlayerFPSBody>();
        agent.FPItemHolder.FPSArms = body;
        var bodyBones = Skeleton(bodyObject.transform, j => Human[j].ToString());
        Skin(bodyObject.transform, bodyBones);
        body.m_anim = Humanoid(bodyObject.transform, bodyBones);
        // Left-hand IK runs over bones 11–13 and right-hand IK over 15–17, the upper arm, lower
        // arm and hand of each side.
        body.m_leftHandIK = Limb(bodyObject, bodyBones[11], bodyBones[12], bodyBones[13]);
        body.m_rightHandIK = Limb(bodyObject, bodyBones[15], bodyBones[16], bodyBones[17]);

        var model = new GameObject("wear test model");
        Skin(model.transform, Skeleton(model.transform, j => ClipRig.Names[j]));
        // Hips is listed but not worn: with the upper arms it frames both skeletons.
        var worn = new[]
        {
            new WearBone("hip", BodyBone.Hips, worn: false),
            new WearBone("leftUpperArm", BodyBone.LeftUpperArm), new WearBone("leftLowerArm", BodyBone.LeftLowerArm),
            new WearBone("leftHand", BodyBone.LeftHand), new WearBone("rightUpperArm", BodyBone.RightUpperArm),
            new WearBone("rightLowerArm", BodyBone.RightLowerArm), new WearBone("rightHand", BodyBone.RightHand),
        };
        var wear = Models.WearFirstPerson(agent, model, new FirstPersonWearOptions { Bones = worn, Label = "test wear" });
        Assert.NotNull(wear);
        Assert.True(wear.Alive);
        // The worn renderer is placed under the first-person body object.
        Assert.True(wear.Renderer.transform.IsChildOf(bodyObject.transform));

        wear.Destroy();
        // Alive is checked only after a frame has run following Destroy.
        EngineLoop.RunFrame();
        Assert.False(wear.Alive);
    }

    [Fact]
    public void AHiddenPersonIsShownAgainOnRelease()
    {
        var agent = new GameObject("hidden test player").AddComponent<PlayerAgent>();
        var part = new GameObject("hidden test body").AddComponent<MeshRenderer>();
        part.transform.SetParent(agent.transform, false);
        // The renderer starts visible; Hide turns on forceRenderingOff for renderers under the
        // agent, and Release must turn it off again.
        Assert.False(part.forceRenderingOff);

        var hide = Persons.Hide(agent, "test hide");
        Assert.True(hide.Active);
        Assert.True(part.forceRenderingOff);

        hide.Release();
        Assert.False(hide.Active);
        Assert.False(part.forceRenderingOff);
    }

    [Fact]
    public void AnEnemyOutlineIsDrawnAndTheOutlinesSettingTakesItOff()
    {
        var view = new GameObject("outline test camera");
        var camera = view.AddComponent<Camera>();
        view.AddComponent<UI_Apply>();
        var clustered = view.AddComponent<ClusteredRendering>();
        clustered.m_camera = camera;
        // The camera carries UI_Apply and a ClusteredRendering set as the static current instance,
        // since the outline pass is checked through that camera.
        ClusteredRendering.Current = clustered;

        var enemy = new GameObject("outline test enemy").AddComponent<EnemyAgent>();
        enemy.transform.position = new Vector3(0f, 0f, 5f);
        var part = new GameObject("outline test enemy body");
        part.transform.SetParent(enemy.transform, false);
        // The enemy body gets a mesh and a material, so it has something for the outline pass to
        // draw.
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader { name = "test enemy" });

        var outline = new EnemyOutline(new EnemyOutlineStyle());
        var handle = outline.Claim(enemy.gameObject, new OutlineColor(1f, 0f, 0f));
        // Two frames are run before the check that the claimed body is drawn.
        EngineLoop.RunFrame();
        EngineLoop.RunFrame();
        Assert.True(handle.Live);
        Assert.True(Drawn());

        ForgeVisual.Plugin.Outlines.Value = false;
        try
        {
            EngineLoop.RunFrame();
            Assert.False(Drawn());
        }
        finally
        {
            // The global setting is switched back on even if an assert fails, so later tests still
            // see outlines enabled.
            ForgeVisual.Plugin.Outlines.Value = true;
            handle.Release();
        }
        Assert.False(handle.Live);

        // Whether the outline pass has the claimed body in its buffer this frame.
        static bool Drawn() => (bool)typeof(EnemyOutline).Assembly.GetType("ForgeVisual.OutlineDraw")!
            .GetField("_shown", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    }

    [Fact]
    public void AChainOfThreeLinksHangsUnderGravity()
    {
        var shape = new ChainShape();
        var root = shape.AddRoot(0, 0, 0);
        var a = shape.Add(root, 0.1, 1, 0, 0);
        var b = shape.Add(a, 0.1, 1, 0, 0);
        shape.Add(b, 0.1, 1, 0, 0);
        var chain = new ChainState(shape, ChainSpec.Charm());

        // Held level at one metre up, the links stretched out sideways.
        var anchor = new double[16];
        // A 4×4 identity matrix; in column-major order index 13 holds the y translation, so the
        // anchor sits at y = 1.
        anchor[0] = anchor[5] = anchor[10] = anchor[15] = 1;
        anchor[13] = 1;
        var body = new double[] { 0, 1, 0 };
        chain.Rest(anchor);
        // About three seconds at 60 steps per second, 181 updates in all.
        for (var t = 0.0; t <= 3.0; t += 1.0 / 60) chain.Update(t, anchor, body);

        // Nodes are flat xyz triples: index 1 is the root's y, and 9 and 10 are the x and y of
        // node 3, the end.
        var nodes = chain.Nodes;
        Assert.Equal(4, chain.Count);
        // The root stays where it is held; the end hangs nearly straight below it, three links down.
        Assert.Equal(1.0, nodes[1], 3);
        Assert.True(nodes[3 * 3 + 1] < 1.0 - 0.25, "the end hangs at " + nodes[3 * 3 + 1]);
        Assert.True(Math.Abs(nodes[3 * 3]) < 0.1, "the end swings out to " + nodes[3 * 3]);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Q = UnityEngine.Quaternion;
using Renderer = UnityEngine.Renderer;
using V3 = UnityEngine.Vector3;

namespace ForgeVisual;

/// <summary>A model worn inside the game's first-person arms.
///
/// <para>The model's listed bones are parented onto the matching bones of the player's
/// first-person body (<see cref="FirstPersonWearOptions.Bones"/>), and its mesh is cut down
/// to what those bones carry. The parts of the body it replaces are hidden while the
/// game's arms are shown, and they come back when it is taken off.</para>
///
/// <para>Where the model has finger bones on the body, its fingers are also fitted onto
/// the game's (<see cref="FitsFingers"/>).</para>
/// </summary>
public sealed class FirstPersonWear
{
	private static readonly List<FirstPersonWear> Worn = [];

	/// <summary>Re-fits the fingers after the first-person item holder ran its LateUpdate.</summary>
	internal static void SubscribeFit()
	{
		GameHooks.FirstPersonHolderLateUpdate.After((FirstPersonItemHolder _, bool _) => FitAll());
	}

	private static void FitAll()
	{
		if (FingerSkin.Off) return;

		// Backwards, like TickAll, where dropping an entry must not skip the next one.
		for (var i = Worn.Count - 1; i >= 0; i--)
		{
			var wear = Worn[i];
			if (wear.Alive && wear.shown && wear.fitLeft is not null)
			{
				wear.fitLeft.Fit(1);
				// Both hands are built together, so the right is set whenever the left is.
				wear.fitRight!.Fit(1);
			}
		}
	}

	private readonly GameObject Root;
	private readonly List<Material> Materials = [];
	private readonly UnityEngine.Transform[] WornBones;
	private readonly UnityEngine.Transform[] On;
	private readonly PlayerFPSBody Body;
	private readonly SkinnedMeshRenderer SkinRenderer;
	private readonly Mesh Mesh;
	private readonly List<Renderer> HiddenParts = [];
	private readonly List<bool> WasOff = [];
	private readonly List<GameObject> Arms = [];
	private readonly BodyParts Hide;
	private bool active, shown, held;
	private float retry;

	/// <summary>The fingers' fit onto the game's, or null when there is nothing to fit (no
	/// finger bones, or not a humanoid body) or the fit was refused. Both hands fit or
	/// neither; <see cref="FitFingers"/> builds them in one solve.</summary>
	private readonly FingerSkin.Hand? fitLeft, fitRight;
	private FirstPersonWear(GameObject root, UnityEngine.Transform[] worn, UnityEngine.Transform[] on,
		PlayerFPSBody body, SkinnedMeshRenderer renderer, Mesh mesh, BodyParts hide,
		(float[] Gap, float[] Span)? fit)
	{
		Root = root;
		WornBones = worn;
		On = on;
		Body = body;
		SkinRenderer = renderer;
		Mesh = mesh;
		Hide = hide;

		// The materials property gives this renderer its own instances. They are the ones tinted
		// by SetColor and destroyed in Destroy.
		foreach (var material in renderer.materials)
		{
			LitMaterial.SetFirstPerson(material, true);
			Materials.Add(material);
		}

		// the game's own finger bones, off the humanoid avatar: both hands or neither
		if (fit is not null)
		{
			var f = fit.Value;
			// Without a humanoid avatar no finger bones can be read, so no fit is kept and
			// FitsFingers is false.
			if (Body.m_anim != null && Body.m_anim.isHuman)
			{
				static FingerSkin.Hand Hand(int first, PlayerFPSBody body, (float[] Gap, float[] Span) f)
				{
					var bones = new UnityEngine.Transform[15];
					for (var i = 0; i < 15; i++)
						bones[i] = body.m_anim.GetBoneTransform((HumanBodyBones)(24 + first + i));
					// Gap and Span hold 30 entries, both hands in that order; this hand takes its
					// 15.
					var gap = f.Gap[first..(first + 15)];
					var span = f.Span[first..(first + 15)];
					return new FingerSkin.Hand(bones, gap, span);
				}

				fitLeft = Hand(0, Body, f);
				fitRight = Hand(15, Body, f);
			}
		}

		ReadParts();
	}

	/// <summary>Reads the game's arms and the renderers of the parts the model replaces, and
	/// draws the model like the arms.</summary>
	private void ReadParts()
	{
		Arms.Clear();
		HiddenParts.Clear();

		if (Body.m_gfxArms is not null)
			foreach (var limb in Body.m_gfxArms)
				if (limb != null) Arms.Add(limb);

		if ((Hide & BodyParts.Torso) != 0) Collect(Body.m_gfxTorso);
		if ((Hide & BodyParts.Legs) != 0) Collect(Body.m_gfxLegs);
		if ((Hide & BodyParts.Head) != 0) Collect(Body.m_gfxHead);
		if ((Hide & BodyParts.Arms) != 0) Collect(Body.m_gfxArms);

		WasOff.Clear();
		// WasOff runs parallel to HiddenParts: Hold reads WasOff[i] for HiddenParts[i], so both
		// must always have the same length.
		for (var i = 0; i < HiddenParts.Count; i++) WasOff.Add(false);

		// drawn like the game's arms
		if (Arms.Count > 0)
			DrawAs(Root, SkinRenderer, Arms[0].GetComponentInChildren<Renderer>(true), Body);
	}

	/// <summary>Copies the sample renderer's shadow settings and layer onto the model (no
	/// shadows and the body's layer without a sample).</summary>
	private static void DrawAs(GameObject root, SkinnedMeshRenderer renderer, Renderer? sample,
		Component body)
	{
		renderer.shadowCastingMode = sample != null ? sample.shadowCastingMode : ShadowCastingMode.Off;
		renderer.receiveShadows = sample != null && sample.receiveShadows;
		Models.SetLayer(root.transform, sample != null
			? sample.gameObject.layer : body.gameObject.layer);
	}

	private bool RootAlive => Root != null && !Root.WasCollected;

	public bool Alive => RootAlive && Body != null && !Body.WasCollected;

	public bool Active => active;

	/// <summary>The number of the game's renderers this wear hides.</summary>
	public int Hidden => HiddenParts.Count;

	public bool FitsFingers => fitLeft != null;

	// ---- building --------------------------------------------------------------------------

	internal static FirstPersonWear? Build(Player.PlayerAgent agent, ModelHandle look,
		FirstPersonWearOptions options)
	{
		var root = look.Make(V3.zero, Q.identity, null);
		if (root == null) return null;
		root.name = "ForgeVisual.Wear." + look.Name;
		return Build(agent, root, options, options.Label ?? look.Name);
	}

	/// <summary>Wraps a loaded container (owned by it).</summary>
	internal static FirstPersonWear? Build(Player.PlayerAgent agent, GameObject root,
		FirstPersonWearOptions options, string label)
	{
		var list = options.Bones;
		var body = agent.FPItemHolder == null ? null : agent.FPItemHolder.FPSArms;
		if (list.Count == 0 || body == null || body.WasCollected)
		{
			Error(label, list.Count == 0 ? "lists no bones"
					: "the player has no first-person body", true);
			// A container handed to Build is owned by it, so it is destroyed on every failure.
			Object.Destroy(root);
			return null;
		}

		// asleep until it is bound
		root.SetActive(false);

		// its idle animation would fight the poses the game writes each frame
		foreach (var animation in root.GetComponentsInChildren<Animation>(true))
			animation.enabled = false;

		FirstPersonWear? wear = null;
		try
		{
			wear = Bind(agent, body, root, list, options, label);
		}
		catch (Exception e)
		{
			Error(label, "building failed: " + e, true);
		}

		// Bind may have failed after the root was already destroyed.
		if (wear == null && root != null && !root.WasCollected) Object.Destroy(root);
		return wear;
	}

	/// <summary>The binding itself: null, with the reason logged, when the model does not
	/// fit the body.</summary>
	private static FirstPersonWear? Bind(Player.PlayerAgent agent, PlayerFPSBody body,
		GameObject root, IReadOnlyList<WearBone> list, FirstPersonWearOptions options, string label)
	{
		var count = list.Count;
		var model = new UnityEngine.Transform[count];
		// Every missing bone is collected before failing, so one message names them all.
		var missing = "";
		for (var i = 0; i < count; i++)
		{
			var found = Models.Find(root.transform, list[i].Model);
			if (found == null)
				missing += (missing.Length > 0 ? ", " : "") + list[i].Model;
			else
				model[i] = found;
		}

		if (missing.Length > 0)
		{
			Error(label, "the model has no bone " + missing, true);
			return null;
		}

		// the nearest listed model bone above each bone
		var parents = new int[count];
		for (var i = 0; i < count; i++)
		{
			parents[i] = -1;
			// Walks up the model's hierarchy and stops at the first listed ancestor. Bones are
			// compared by native pointer, not by wrapper.
			for (var a = model[i].parent; a != null && parents[i] < 0; a = a.parent)
				for (var j = 0; j < count; j++)
					if (j != i && model[j].Pointer == a.Pointer) { parents[i] = j; break; }
		}

		// the game's bones
		var on = new UnityEngine.Transform?[count];
		var missingGame = "";
		for (var i = 0; i < count; i++)
		{
			on[i] = Resolve(body, list[i].Body);
			if (on[i] == null)
				missingGame += (missingGame.Length > 0 ? ", " : "") + list[i].Body;
		}

		if (missingGame.Length > 0 && options.Descendants)
			Plugin.Notice("visual-first-person-wear-left-out " + label + ": the game's first-person "
				+ "body has no " + missingGame
				+ " bone, so those parts are left out (expected with Descendants: the model has more "
				+ "bones than the body)");

		// Not fatal: those parts are cut away and the rest is still worn.
		if (missingGame.Length > 0 && !options.Descendants)
			Error(label, "the game's first-person body has no " + missingGame + " bone (its "
					+ "animator " + (body.m_anim != null && body.m_anim.isHuman
						? "is humanoid" : "has no humanoid avatar")
					+ "); those parts are left out", false);

		var renderer = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
		var source = renderer == null ? null : renderer.sharedMesh;
		if (renderer == null || source == null)
		{
			Error(label, "the model has no skinned mesh", true);
			return null;
		}

		if (!source.isReadable)
		{
			Error(label, "the model's mesh is not readable (build its bundle with readable meshes)", true);
			return null;
		}

		var skin = renderer.bones;
		var bindposes = source.bindposes;
		if (bindposes == null || bindposes.Length != skin.Length)
		{
			Error(label, "the model has no bind poses for its bones", true);
			return null;
		}

		// the model's rest poses in the root's space
		var toRoot = root.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
		var modelRest = new RestPose[count];
		var skinIndex = new int[count];
		for (var i = 0; i < count; i++)
		{
			// found by pointer
			var at = -1;
			for (var j = 0; j < skin.Length; j++)
				if (skin[j] != null && skin[j].Pointer == model[i].Pointer) { at = j; break; }

			if (at < 0)
			{
				Error(label, "the model's bone " + list[i].Model
						+ " skins nothing", true);
				return null;
			}

			skinIndex[i] = at;
			var m = toRoot * bindposes[at].inverse;
			// Only x is read from the scale, so the rest pose assumes uniform scale.
			modelRest[i] = new(BodyConvert.N((V3)m.GetColumn(3)), BodyConvert.N(m.rotation), m.lossyScale.x);
		}

		// the game's first-person body at rest; its render root is the body itself
		RestPose?[] hostRest = new RestPose?[count];
		var restScope = BodyConvert.BindRest(body, body.transform);
		var missingRest = "";
		for (var i = 0; i < count; i++)
		{
			if (on[i] == null) continue;
			if (!restScope.TryGetValue(on[i]!.Pointer, out var matrix))
			{
				missingRest += (missingRest.Length > 0 ? ", " : "") + list[i].Body;
				// left out from here on
				on[i] = null;
				continue;
			}

			hostRest[i] = new(BodyConvert.N((V3)matrix.GetColumn(3)), BodyConvert.N(matrix.rotation), 1);
		}

		if (missingRest.Length > 0 && options.Descendants)
			Plugin.Notice("visual-first-person-wear-left-out " + label + ": the game's first-person "
				+ "body has no bind pose for " + missingRest
				+ ", so those parts are left out (expected with Descendants)");

		if (missingRest.Length > 0 && !options.Descendants)
			Error(label, "the game's first-person body has no bind pose for " + missingRest
					+ "; those parts are left out", false);

		// pose and size, then the fingers' fit
		var result = WearSolver.Solve(list, parents, modelRest, hostRest,
			out var poses, out var scale);

		if (result != null)
		{
			Error(label, result, true);
			return null;
		}

		var fit = FitFingers(list, parents, modelRest, scale, skinIndex, on, source, toRoot, label);

		// the bones worn on the body
		var keepBones = new bool[count];
		// Worn only when the list wears the bone and a game bone with a bind pose was found for
		// it.
		for (var i = 0; i < count; i++) keepBones[i] = on[i] != null && list[i].Worn;

		// the bones the model only aligns with
		var alignOnly = new bool[count];
		for (var i = 0; i < count; i++) alignOnly[i] = !list[i].Worn;

		// keep / re-skin / cut
		var worn = Cut(source, skin, model, keepBones, alignOnly, options);

		if (worn == null)
		{
			Error(label, "no triangle of the model is skinned to a worn bone on the game's body", true);
			return null;
		}

		renderer.sharedMesh = worn;
		// The bones now live under the game's hierarchy, so bounds are kept current every frame.
		renderer.updateWhenOffscreen = true;

		// like a game arm: the first renderer found in the game's arms
		Renderer? sample = null;
		if (body.m_gfxArms is not null)
			foreach (var arm in body.m_gfxArms)
				if (arm != null && (sample = arm.GetComponentInChildren<Renderer>(true)) != null) break;

		// under the body's own container, drawn like the limb it is worn in
		root.transform.SetParent(body.transform, false);
		DrawAs(root, renderer, sample, body);
		root.SetActive(true);

		// rendered as first-person content, as the game's own arms are
		Player.PlayerBackpackManager.SetFPSRendering(root, true);
		FPS_Content.SetEnabledForGameObject(root, true, 1);
		// Asleep again; Follow wakes it when the game's arms show.
		root.SetActive(false);

		// scale re-mapped from the model's own render scale into the body's
		var bodyScale = body.transform.lossyScale.x;
		var onBones = new List<UnityEngine.Transform>();
		var wornBones = new List<UnityEngine.Transform>();
		// worldPositionStays false: the local values are overwritten just below, so nothing from
		// the model's old placement carries over.
		for (var i = 0; i < count; i++) if (keepBones[i]) model[i].SetParent(on[i], false);
		for (var i = 0; i < count; i++)
			if (keepBones[i])
			{
				// The bone sits exactly on the game's bone, turned by the solved pose. Its scale
				// cancels the game bone's own scale.
				model[i].localPosition = V3.zero;
				model[i].localRotation = BodyConvert.U(poses[i]);
				model[i].localScale = V3.one * WearSolver.LocalScale(scale[i], bodyScale,
					modelRest[i].Scale, on[i]!.lossyScale.x);
				wornBones.Add(model[i]);
				onBones.Add(on[i]!);
			}

		var wear = new FirstPersonWear(root, [.. wornBones], [.. onBones], body,
			renderer, worn, options.Hide, fit);
		wear.DrawOnce(label);
		return wear;
	}

	/// <summary>The fingers' fit onto the game's: per finger joint of both hands its gap
	/// and its span, measured on the model's own mesh and scaled like the model. Null when
	/// no worn bone on the body is a finger joint, when the mesh cannot be read, or when
	/// the measures are refused (<see cref="FingerSkin.Say"/> names the cause).</summary>
	private static (float[], float[])? FitFingers(IReadOnlyList<WearBone> list, int[] parents,
		RestPose[] modelRest, float[] scale, int[] skinIndex, UnityEngine.Transform?[] on,
		Mesh source, Matrix4x4 toRoot, string label)
	{
		// the worn bones on the body that are finger joints
		var fingers = new List<int>();
		for (var i = 0; i < list.Count; i++)
			if (list[i].Worn && on[i] != null && FingerSkin.Joint(list[i].Body) >= 0)
				fingers.Add(i);
		// No finger joint worn on the body means nothing to fit.
		if (fingers.Count == 0) return null;

		// the skinned mesh, read once; per finger its skin index, its rest position, the
		// rest position of its child where that is a finger joint too, and its offset from
		// its parent
		var skin = FingerSkin.Read(source, toRoot, label);
		if (skin is not { } pose) return null;
		var children = WearSolver.Children(parents);
		var jointBone = new int[fingers.Count];
		var at = new System.Numerics.Vector3[fingers.Count];
		var next = new System.Numerics.Vector3[fingers.Count];
		var along = new System.Numerics.Vector3[fingers.Count];
		for (var k = 0; k < fingers.Count; k++)
		{
			var i = fingers[k];
			jointBone[k] = skinIndex[i];
			at[k] = modelRest[i].Position;
			// FingerSkin.None marks a finger without a finger-joint child to measure along.
			next[k] = children[i] >= 0 && FingerSkin.Joint(list[children[i]].Body) >= 0
				? modelRest[children[i]].Position : FingerSkin.None;
			// Zero for a bone with no listed parent.
			along[k] = parents[i] >= 0
				? modelRest[i].Position - modelRest[parents[i]].Position
				: System.Numerics.Vector3.Zero;
		}

		var radii = new float[fingers.Count];
		var lengths = new float[fingers.Count];
		FingerFit.Measure(pose.Item1, pose.Item2, jointBone, at, next, along, radii, lengths);

		// per joint of both hands, in the model's scale
		var radius = new float[30];
		var measured = new bool[30];
		var ratio = new float[30];
		var gap = new float[30];
		var span = new float[30];
		for (var k = 0; k < fingers.Count; k++)
		{
			var i = fingers[k];
			var joint = FingerSkin.Joint(list[i].Body);
			measured[joint] = true;
			// The measures are scaled like the model: a radius of 0.02 at a scale of 1.5 gives 0.03.
			radius[joint] = radii[k] * scale[i];
			span[joint] = lengths[k] * scale[i];
			// Both hands share per-joint tables, so joint 17 uses the curve of joint 2. Unmeasured
			// joints keep radius 0 and ratio 0.
			ratio[joint] = FingerFit.GloveRatio(joint % 15, radius[joint]);
		}

		if (!FingerSkin.Say(ratio, measured, label)) return null;

		for (var j = 0; j < 30; j++) gap[j] = FingerFit.Gap(j % 15, radius[j], ratio[j]);
		return (gap, span);
	}

	/// <summary>The game's first-person body bone a model bone hangs on: the arm chains off
	/// the hand IKs, the rest off the avatar's skeleton. Null without an avatar bone (a
	/// non-humanoid body).</summary>
	internal static UnityEngine.Transform? Resolve(PlayerFPSBody body, BodyBone bone)
	{
		switch (bone)
		{
			case BodyBone.LeftUpperArm: return Limb(body.m_leftHandIK, 1);
			case BodyBone.LeftLowerArm: return Limb(body.m_leftHandIK, 2);
			case BodyBone.LeftHand: return Limb(body.m_leftHandIK, 3);
			case BodyBone.RightUpperArm: return Limb(body.m_rightHandIK, 1);
			case BodyBone.RightLowerArm: return Limb(body.m_rightHandIK, 2);
			case BodyBone.RightHand: return Limb(body.m_rightHandIK, 3);
		}

		var animator = body.m_anim;
		return animator == null || !animator.isHuman ? null
				: animator.GetBoneTransform((HumanBodyBones)bone);
	}

	private static UnityEngine.Transform? Limb(RootMotion.FinalIK.LimbIK? ik, int index)
	{
		var solver = ik == null ? null : ik.solver;
		if (solver is null) return null;
		var point = index switch
		{
			2 => solver.bone2, 1 => solver.bone1, _ => solver.bone3
		};

		return point?.transform;
	}

	/// <summary>A copy of the model's mesh re-skinned onto the bones it moves with:
	/// attachments stripped, Descendants a change of which bone a triangle follows
	/// (MeshCut.KeptBones).</summary>
	private static Mesh? Cut(Mesh source, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform> skin,
		UnityEngine.Transform[] model, bool[] worn, bool[] alignOnly, FirstPersonWearOptions options)
	{
		var follow = options.FollowParent is { Count: > 0 }
			? new HashSet<string>(options.FollowParent, StringComparer.Ordinal) : null;
		var listed = new Dictionary<IntPtr, int>(model.Length);
		// A bone listed twice maps to its last index.
		for (var i = 0; i < model.Length; i++) listed[model[i].Pointer] = i;
		var skinBones = new UnityEngine.Transform[skin.Length];
		for (var i = 0; i < skin.Length; i++) skinBones[i] = skin[i];
		var keep = MeshCut.KeptBones(skinBones,
			// a bone named in FollowParent follows its parent
			bone => follow is not null && bone.parent != null && follow.Contains(bone.name)
				? bone.parent : bone,
			t => t.parent, t => listed.TryGetValue(t.Pointer, out var at) ? at : -1,
			worn, alignOnly, options.Descendants);
		var weights = Il2CppArrays.ToManaged(source.boneWeights);
		var keptWeights = weights.Select(w => new Weights4
		{
			I0 = w.boneIndex0, I1 = w.boneIndex1, I2 = w.boneIndex2, I3 = w.boneIndex3,
			W0 = w.weight0, W1 = w.weight1, W2 = w.weight2, W3 = w.weight3
		}).ToArray();
		var keepVertex = MeshCut.KeepVertices(keptWeights, keep);
		// A copy, so the loaded mesh is left as it was; the copy is the Mesh this wear destroys.
		var copy = Object.Instantiate(source);
		copy.name = source.name + ".worn";
		var any = false;
		for (var sm = 0; sm < source.subMeshCount; sm++)
		{
			// sub-meshes the options leave out keep no triangle
			int[] kept = options.LeaveOut?.Contains(sm) == true
				? []
				: MeshCut.KeepTriangles(Il2CppArrays.ToManaged(source.GetTriangles(sm)), keepVertex);

			any |= kept.Length > 0;
			copy.SetTriangles(Il2CppArrays.ToGame(kept), sm, true);
		}

		// A mesh with no kept triangle in any sub-mesh is thrown away.
		if (!any) { Object.Destroy(copy); return null; }

		// Only weights are copied back for kept vertices; bone indices stay those of the source.
		for (var i = 0; i < weights.Length; i++)
		{
			if (!keepVertex[i]) continue;
			var w = keptWeights[i];
			var b = weights[i];
			b.weight0 = w.W0;
			b.weight1 = w.W1;
			b.weight2 = w.W2;
			b.weight3 = w.W3;
			weights[i] = b;
		}

		copy.boneWeights = Il2CppArrays.ToGame(weights);
		return copy;
	}

	private static void Error(string label, string why, bool fatal = true)
		=> Plugin.Logger.ErrorOnce("visual-first-person-wear-games-own-body",
			"ForgeVisual first-person wear " + label + ": " + why
			+ (fatal ? "; the game's own body stays." : "."));

	// ---- drawing and lifecycle -------------------------------------------------------------

	/// <summary>Draws the model once offscreen, so the cost of its first drawn frame is paid
	/// ahead.</summary>
	private void DrawOnce(string label)
	{
		RenderTexture? target = null;
		var wasActive = Root.activeSelf;
		try
		{
			target = RenderTexture.GetTemporary(16, 16, 16);
			Root.SetActive(true);
			var centre = SkinRenderer.bounds.center;
			OffscreenCamera.Render(target, camera =>
			{
				// only the model's layer, seen from in front of it
				camera.cullingMask = 1 << Root.layer;
				camera.nearClipPlane = 0.05f;
				camera.farClipPlane = 20f;
				// Three units behind the centre looking along +z, inside the 0.05 to 20 clip
				// range.
				camera.transform.SetPositionAndRotation(centre - V3.forward * 3,
					Q.LookRotation(V3.forward));
			});
		}
		catch (Exception e)
		{
			Error(label, "could not be drawn ahead (the first worn frame pays for it): " + e, false);
		}
		finally
		{
			// The guard matters because the root may have been destroyed while it was being drawn.
			if (RootAlive) Root.SetActive(wasActive);
			if (target != null) RenderTexture.ReleaseTemporary(target);
		}
	}

	public void Activate()
	{
		// Activate and Deactivate are idempotent, so Worn never holds a wear twice.
		if (active) return;
		active = true;
		Hold(true);
		Worn.Add(this);
	}

	public void Deactivate()
	{
		if (!active) return;
		// shown goes back to false with the root switched off, so the next Follow after activation
		// switches it on again.
		active = shown = false;
		Hold(false);
		Worn.Remove(this);
		if (RootAlive) Root.SetActive(false);
	}

	/// <summary>Once a frame: each worn wear follows the game's arms, and those whose model
	/// or body is gone are dropped.</summary>
	internal static void TickAll()
	{
		for (var i = Worn.Count - 1; i >= 0; i--)
		{
			var wear = Worn[i];
			if (wear.Alive) wear.Follow();
			else
			{
				// The root is not touched here; it may already be gone.
				wear.active = wear.shown = false;
				wear.Hold(false);
				Worn.RemoveAt(i);
			}
		}
	}

	private void Follow()
	{
		// no arms yet: read again, at most once a second
		if (Arms.Count == 0 && Scene.Now >= retry) { retry = Scene.Now + 1; Reread(); }

		// collected arms read again
		for (var i = 0; i < Arms.Count; i++)
			if (Arms[i] == null || Arms[i].WasCollected) { Reread(); break; }

		// the hidden parts are kept off
		for (var i = 0; i < HiddenParts.Count; i++)
		{
			var one = HiddenParts[i];
			// Written only when it differs, since other code may turn a part back on each frame.
			if (one != null && !one.WasCollected && !one.forceRenderingOff) one.forceRenderingOff = true;
		}

		var armsShown = false;
		for (var i = 0; i < Arms.Count; i++)
			if (Arms[i] != null && !Arms[i].WasCollected && Arms[i].activeSelf) { armsShown = true; break; }

		// The root is switched only when the arms' visibility changes.
		if (armsShown == shown) return;
		shown = armsShown;
		Root.SetActive(armsShown);
	}

	/// <summary>Sets a colour on the model's materials that carry the given property.</summary>
	public void SetColor(string property, Color colour)
	{
		foreach (var material in Materials)
			if (material != null && !material.WasCollected && material.HasProperty(property))
				material.SetColor(property, colour);
	}

	/// <summary>Reads the parts again, holding them as they were held.</summary>
	private void Reread()
	{
		// Release the hold before ReadParts clears WasOff, so the old renderers get back the state
		// each had. Then hide the newly read ones under the same hold.
		var wasHeld = held;
		Hold(false);
		ReadParts();
		Hold(wasHeld);
	}

	/// <summary>Hides the parts the model replaces, remembering whether each was already
	/// off, or gives them back that state.</summary>
	private void Hold(bool hide)
	{
		// Hiding twice would overwrite WasOff with the already forced-off state, and the parts
		// would stay off after release.
		if (held == hide) return;
		held = hide;
		for (var i = 0; i < HiddenParts.Count; i++)
		{
			var one = HiddenParts[i];
			if (one == null || one.WasCollected) continue;
			// Whether each part was already off is recorded at hide time, so releasing restores
			// exactly that state rather than forcing the part on.
			if (hide) { WasOff[i] = HeldOff.IsOff(one); HeldOff.SetUnder(one, true); }
			else HeldOff.SetUnder(one, WasOff[i]);
		}
	}

	/// <summary>Tears it down, putting the parts back: the model's bones still under the
	/// game's bones they were placed on, its materials, its mesh and its root are
	/// destroyed.</summary>
	public void Destroy()
	{
		active = false;
		Worn.Remove(this);
		Hold(false);
		// Cleared after the release, so any later Hold touches nothing.
		HiddenParts.Clear();
		for (var i = 0; i < WornBones.Length; i++)
		{
			var transform = WornBones[i];
			var bone = On[i];
			// Only bones still hanging on the game's bone they were placed on are destroyed here.
			// After Bind they no longer sit under Root, so destroying Root would not take them. A
			// bone the game has since moved or dropped is left alone.
			if (transform == null || transform.WasCollected || bone == null
				|| bone.WasCollected || transform.parent == null
				|| transform.parent.Pointer != bone.Pointer) continue;
			Object.Destroy(transform.gameObject);
		}

		foreach (var material in Materials)
			if (material != null && !material.WasCollected) Object.Destroy(material);
		Materials.Clear();

		// Mesh is the cut copy this wear owns; the loaded source is not destroyed here.
		if (Mesh != null && !Mesh.WasCollected) Object.Destroy(Mesh);
		if (RootAlive) Object.Destroy(Root);
	}

	public static FirstPersonWear? VisibleArms(PlayerFPSBody body)
	{
		for (var i = Worn.Count - 1; i >= 0; i--)
		{
			var wear = Worn[i];
			// The most recently worn match wins.
			if (wear.Alive && wear.shown && (wear.Hide & BodyParts.Arms) != 0
				&& wear.Body.Pointer == body.Pointer) return wear;
		}

		return null;
	}

	/// <summary>The model's skinned renderer.</summary>
	public SkinnedMeshRenderer Renderer => SkinRenderer;

	private void Collect(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> group)
	{
		if (group == null) return;
		foreach (var element in group)
		{
			if (element == null) continue;
			foreach (var renderer in element.GetComponentsInChildren<Renderer>(true))
				if (renderer != null) HiddenParts.Add(renderer);
		}
	}
}

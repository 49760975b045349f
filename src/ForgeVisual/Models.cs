/*
 * Keeps a name table of model handles filled from bundles, and dresses native game objects with
 * spawned copies of those models: it hides the native mesh renderers, can stretch the copy to the
 * native length, and can copy the native layer. The remaining entry points check their arguments
 * and hand off to the wear, pose, joint, arm and body-view helpers. Bounds helpers measure
 * renderers in a root's local space or in world space. ModelHandle loads its prefab and prepares
 * it on first use, then records spawns while recording is watched. A bundle must go through Index
 * before Get can find its models, and FollowsBodies must run on a handle before
 * ReadPoseTarget(instance, model, label) can succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ForgeCore;
using Player;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeVisual
{
    public static class Models
    {
        /// <summary>
        /// Shared by Get, Names and Index. Add returns null on success and otherwise a reason why
        /// the entry was refused.
        /// </summary>
        static readonly NameTable<ModelHandle> All = new NameTable<ModelHandle>();

        /// <summary>
        /// Returns null rather than throwing for an unknown name, so callers must check the result.
        /// EffectBundle.Ensure runs before the lookup, so the table is read only after that call.
        /// </summary>
        public static ModelHandle Get(string name)
        {
            EffectBundle.Ensure(name);
            if (All.TryGet(name, out ModelHandle found))
                return found;

            // The error is logged only when Missing.First reports the first miss for this model
            // name, which keeps repeated lookups of the same missing name quiet.
            if (Missing.First("model", name))
                Plugin.Logger.ErrorOnce(
                    "visual-has-no-model-model",
                    "ForgeVisual has no model " + name + ": " +
                    Missing.Why(name, Bundles.Known, "model") + ".");
            return null;
        }

        public static IReadOnlyList<string> Names => All.Names;

        /// <summary>
        /// A refused model is logged and skipped, and indexing carries on with the rest of the
        /// bundle.
        /// </summary>
        internal static void Index(BundleHandle bundle)
        {
            foreach (ModelHandle model in bundle.AllModels)
            {
                string why = All.Add(model.Name, model);
                if (why != null)
                    Plugin.Logger.ErrorOnce("visual-model-not-added", "ForgeVisual model " + model.Name + " not added: " + why + ".");
            }
        }

        /// <summary>
        /// Throws on a null or collected native or a null look, and falls back to
        /// DressOptions.Default when options are null. Returns null when the model could not be
        /// spawned, for example because it is not Ready.
        /// </summary>
        public static Dressed Dress(GameObject native, ModelHandle look, DressOptions options)
        {
            if (native == null || native.WasCollected)
                throw new ArgumentNullException(nameof(native));
            if (look == null)
                throw new ArgumentNullException(nameof(look));
            if (options == null)
                options = DressOptions.Default;

            Transform at = native.transform;

            // The native bounds are measured before spawning because the instance becomes a child
            // of the native transform, and NativeBounds would otherwise count it too.
            Bounds nativeBounds = default(Bounds);
            bool fit = options.FitLength
                && NativeBounds(at, null, out nativeBounds);

            // The rotation option is applied relative to the native rotation, and the instance is
            // parented under the native transform.
            GameObject instance = look.Spawn(
                at.position, at.rotation * options.Rotation, at);
            if (instance == null)
                return null;

            instance.name = options.Name ?? ("ForgeVisual." + look.Name);

            float scale = 1f;
            List<Renderer> hidden = new List<Renderer>();
            // Non-mesh renderers, such as effects, stay visible, and so does anything under the
            // new instance. Every other renderer is switched off and collected into hidden, and
            // that list is handed to Dressed.
            if (options.HideNative)
                HideRenderers(at,
                    renderer => !IsMesh(renderer)
                        || renderer.transform.IsChildOf(instance.transform),
                    hidden);

            // Fitting runs only when FitLength was asked for and the native transform had
            // measurable mesh bounds. In every other case the scale stays 1.
            if (fit)
                scale = FitTo(instance, at, nativeBounds, options.MaxScale);

            if (options.Layer)
                SetLayer(instance.transform, native.layer);

            // A look dressed onto a first-person held item also gets its surfaces shown through
            // HeldSurfaces.
            if (OnFirstPersonItem(at))
                HeldSurfaces.Of(new[] { instance.transform }).Show(true);

            return new Dressed(native, instance, hidden, scale);
        }

        /// <summary>
        /// Inactive parents are included, and only the first equippable returned decides whether
        /// the item is first-person.
        /// </summary>
        public static bool OnFirstPersonItem(Transform t) =>
            t != null && t.GetComponentsInParent<ItemEquippable>(true) is var items
            && items.Length > 0 && items[0].IsFirstPerson;

        /// <summary>
        /// A null transform gives false, so a Spawn without a parent counts as not being on a game
        /// item.
        /// </summary>
        public static bool OnGameItem(Transform t) =>
            t != null && t.GetComponentsInParent<Item>(true).Length > 0;

        /// <summary>
        /// Unlike Dress, options are required here, and a null value throws rather than falling
        /// back to defaults.
        /// </summary>
        public static FirstPersonWear WearFirstPerson(
            Player.PlayerAgent agent,
            ModelHandle look,
            FirstPersonWearOptions options)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));
            if (look == null)
                throw new ArgumentNullException(nameof(look));
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            return FirstPersonWear.Build(agent, look, options);
        }

        public static FirstPersonWear WearFirstPerson(
            Player.PlayerAgent agent,
            GameObject model,
            FirstPersonWearOptions options)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));
            if (model == null || model.WasCollected)
                throw new ArgumentNullException(nameof(model));
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // The label falls back to the GameObject's name when the options carry none.
            return FirstPersonWear.Build(
                agent,
                model,
                options,
                options.Label ?? model.name);
        }

        /// <summary>
        /// Passes null as the reach, so the target is read without any reach limits.
        /// </summary>
        public static PoseTarget ReadPoseTarget(
            Transform root,
            SkinnedMeshRenderer skin,
            IReadOnlyList<PoseLink> links,
            string label)
        {
            if (root == null || root.WasCollected)
                throw new ArgumentNullException(nameof(root));
            if (skin == null || skin.WasCollected)
                throw new ArgumentNullException(nameof(skin));
            return PoseTarget.Read(root, skin, links, label, null);
        }

        /// <summary>
        /// Failures in the model itself are reported through PoseTarget.Error and return null
        /// instead of throwing. Only null or collected arguments throw.
        /// </summary>
        public static PoseTarget ReadPoseTarget(GameObject instance, ModelHandle model, string label)
        {
            if (instance == null || instance.WasCollected)
                throw new ArgumentNullException(nameof(instance));
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            IReadOnlyList<PoseLink> links = model.BodyLinks;
            // BodyLinks stays null until FollowsBodies has been called on the handle.
            if (links == null)
            {
                PoseTarget.Error(label, model.Name + " is not declared a body model (ModelHandle.FollowsBodies)");
                return null;
            }

            // Takes the first skinned renderer found under the instance, inactive ones included.
            SkinnedMeshRenderer skin = instance.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (skin == null)
            {
                PoseTarget.Error(label, "the model has no skinned renderer");
                return null;
            }

            PoseTarget target = PoseTarget.Read(instance.transform, skin, links, label, model.BodyReach);
            // Copies the holding link index, which is -1 unless FollowsBodies set another value.
            if (target != null)
                target.HoldsIn = model.BodyHolds;
            return target;
        }

        public static PoseCopy CopyPose(Animator body, PoseTarget target, string label)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            // Uses the reach stored on the target. The overload below lets a caller supply its own
            // reach instead.
            return PoseCopy.Bind(body, target, target.Reach, label);
        }

        public static PoseCopy CopyPose(Animator body, PoseTarget target, IReadOnlyList<PoseReach> reach, string label)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (reach == null)
                throw new ArgumentNullException(nameof(reach));
            return PoseCopy.Bind(body, target, reach, label);
        }

        public static PoseCopy CopyPose(
            Transform body,
            IReadOnlyList<Transform> bones,
            IReadOnlyList<Matrix4x4> rest,
            Animator animator,
            PoseTarget target,
            string label)
        {
            if (body == null || body.WasCollected)
                throw new ArgumentNullException(nameof(body));
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            return PoseCopy.Bind(body, bones, rest, animator, target, label);
        }

        public static HeldMirror MirrorHeld(Player.PlayerAgent agent, int layer, string label)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));
            return new HeldMirror(agent, null, layer, label);
        }

        public static BodyClipRig BodyClipRig(
            Transform root,
            GameObject animated,
            string rootBone,
            string label)
        {
            if (root == null || root.WasCollected)
                throw new ArgumentNullException(nameof(root));
            if (animated == null || animated.WasCollected)
                throw new ArgumentNullException(nameof(animated));
            return ForgeVisual.BodyClipRig.Create(root, animated, rootBone, label);
        }

        public static BodyClip BindBodyClip(
            Player.PlayerAgent agent,
            BodyClipRig rig,
            BodyClipOptions options)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));
            if (rig == null)
                throw new ArgumentNullException(nameof(rig));
            return BodyClip.Bind(agent, rig, options ?? new BodyClipOptions());
        }

        /// <summary>
        /// The refusal reason is discarded for players. The IK pause factory is given the agent, so
        /// pauses can apply to the bones being driven.
        /// </summary>
        public static JointPlayer BindJoints(Player.PlayerAgent agent)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));

            Animator body = agent.AnimatorBody;
            var player = JointPlayer.Bind(
                body,
                bones => IkPause.Of(agent, bones),
                "player " + agent.Owner?.Lookup,
                out _);
            // Reports is switched on only for the player and enemy overloads, not for the
            // Animator, arms or transform-map overloads.
            if (player != null)
                player.Reports = true;
            return player;
        }

        public static JointPlayer BindJoints(Enemies.EnemyAgent enemy, out string refusal)
        {
            if (enemy == null || enemy.WasCollected)
                throw new ArgumentNullException(nameof(enemy));

            Animator body = enemy.Anim;
            var player = JointPlayer.Bind(
                body,
                _ => IkPause.None,
                "enemy " + enemy.GlobalID,
                out refusal);
            if (player != null)
                player.Reports = true;
            return player;
        }

        public static JointPlayer BindJoints(Animator body, string label, out string refusal)
        {
            if (body == null || body.WasCollected)
                throw new ArgumentNullException(nameof(body));

            return JointPlayer.Bind(
                body,
                _ => IkPause.None,
                label,
                out refusal);
        }

        public static JointPlayer BindArms(Animator arms, string label, out string refusal)
        {
            if (arms == null || arms.WasCollected)
                throw new ArgumentNullException(nameof(arms));

            // Binds with RigShape.Arms. This is the only overload that passes a rig shape.
            return JointPlayer.Bind(
                arms,
                _ => IkPause.None,
                label,
                out refusal,
                RigShape.Arms);
        }

        public static FirstPersonArms BindFirstPersonArms(Player.PlayerAgent agent)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));
            return FirstPersonArms.Build(agent);
        }

        public static bool FirstPersonArmsReady(Player.PlayerAgent agent) =>
            agent != null && !agent.WasCollected && FirstPersonArms.Ready(agent);

        public static OwnBodyView ShowOwnBody(Player.PlayerAgent agent, OwnBodyOptions options = null)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));
            // Throws for any agent that is not locally owned.
            if (!agent.IsLocallyOwned)
                throw new ArgumentException("Only the local player's own body can be shown this way.", nameof(agent));

            return new OwnBodyView(agent, options ?? new OwnBodyOptions());
        }

        public static OwnBodyCut LeaveOutInFirstPerson(
            SkinnedMeshRenderer renderer,
            IReadOnlyList<Transform> leftOut)
        {
            if (renderer == null || renderer.WasCollected)
                throw new ArgumentNullException(nameof(renderer));
            return OwnBodyCut.Make(renderer, leftOut);
        }

        public static HeldHiding HideHeld(Player.PlayerAgent agent)
        {
            if (agent == null || agent.WasCollected)
                throw new ArgumentNullException(nameof(agent));

            List<Renderer> hidden = new List<Renderer>();
            // A missing inventory passes a null wielded item. The renderers collected go into a
            // list owned by the returned HeldHiding.
            HeldOff.HoldAll(agent.Inventory == null ? null : agent.Inventory.WieldedItem, hidden, true);
            return new HeldHiding(hidden);
        }

        public static JointPlayer BindJoints(Transform root, RigMap map, string label)
        {
            if (root == null || root.WasCollected)
                throw new ArgumentNullException(nameof(root));
            if (map == null)
                throw new ArgumentNullException(nameof(map));

            return JointPlayer.Bind(root, map, _ => IkPause.None, label);
        }

        /// <summary>
        /// Builds an axis-aligned box in the root's local space around every mesh renderer under
        /// the root, inactive ones included, and leaves out anything under skip. Renderers that are
        /// neither MeshRenderer nor SkinnedMeshRenderer are ignored. Returns false when no renderer
        /// contributed, and bounds then stays default.
        /// </summary>
        public static bool NativeBounds(
            Transform root,
            Transform skip,
            out Bounds bounds)
        {
            bounds = default(Bounds);
            int count = 0;
            Matrix4x4 inverse = root.worldToLocalMatrix;

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (skip != null && renderer.transform.IsChildOf(skip))
                    continue;

                var meshRenderer = renderer.TryCast<MeshRenderer>();
                if (meshRenderer != null)
                {
                    // A MeshRenderer contributes its shared mesh bounds, which are in the mesh's
                    // own space, so they are carried into world space and then into the root's
                    // local space. One without a mesh is skipped.
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                        continue;
                    Encapsulate(
                        ref bounds,
                        ref count,
                        inverse * renderer.transform.localToWorldMatrix,
                        filter.sharedMesh.bounds);
                }
                else if (renderer.TryCast<SkinnedMeshRenderer>() != null)
                    Encapsulate(ref bounds, ref count, inverse, renderer.bounds);
            }

            return count > 0;
        }

        /// <summary>
        /// The first live renderer seeds the box. Encapsulating into a default Bounds would wrongly
        /// pull the world origin into the result.
        /// </summary>
        public static bool WorldBounds(IList<Renderer> renderers, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool any = false;
            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.WasCollected)
                    continue;
                if (!any)
                {
                    bounds = renderer.bounds;
                    any = true;
                }
                else
                    bounds.Encapsulate(renderer.bounds);
            }
            return any;
        }

        /// <summary>
        /// Ignores the success flag, so an instance with no renderers gives a zero-size box at the
        /// origin.
        /// </summary>
        public static Bounds WorldBounds(GameObject instance)
        {
            WorldBounds(instance.GetComponentsInChildren<Renderer>(true), out Bounds result);
            return result;
        }

        /// <summary>
        /// Searches direct children only. A socket is a child with the given name and no MeshFilter
        /// or Renderer. Two matching children throw, and no match returns null.
        /// </summary>
        public static Transform FindSocket(Transform model, string name)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Socket name is required.", nameof(name));

            Transform found = null;
            for (int i = 0; i < model.childCount; i++)
            {
                Transform child = model.GetChild(i);
                if (child.name != name)
                    continue;
                if (child.GetComponent<MeshFilter>() != null || child.GetComponent<Renderer>() != null)
                    continue;
                if (found != null)
                    throw new InvalidDataException("Model socket is ambiguous: " + name);
                found = child;
            }
            return found;
        }

        public static Transform RequireSocket(Transform model, string name) =>
            FindSocket(model, name)
            ?? throw new InvalidDataException("Model socket missing: " + name);

        /// <summary>
        /// Depth-first and pre-order, so the root itself and then earlier children win. The object
        /// cast compares references and bypasses Unity's overloaded equality.
        /// </summary>
        public static Transform Find(Transform root, string name)
        {
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = Find(root.GetChild(i), name);
                if ((object)found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Recurses through every child, inactive ones included, because childCount counts them.
        /// </summary>
        public static void SetLayer(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
                SetLayer(root.GetChild(i), layer);
        }

        public static bool IsMesh(Renderer renderer) =>
            renderer.TryCast<MeshRenderer>() != null
            || renderer.TryCast<SkinnedMeshRenderer>() != null;

        public static bool Drawn(Renderer renderer) =>
            renderer.enabled && !renderer.forceRenderingOff;

        /// <summary>
        /// Appends to hidden without clearing it and returns how many renderers this call switched
        /// off. A null keep hides every renderer under root.
        /// </summary>
        public static int HideRenderers(Transform root, Func<Renderer, bool> keep, List<Renderer> hidden)
        {
            int count = 0;
            var all = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer renderer = all[i];
                // Renderers that HeldOff already reports as off are not taken. They never enter
                // hidden, so ShowRenderers will not switch them back on.
                if (renderer == null || HeldOff.IsOff(renderer))
                    continue;
                if (keep != null && keep(renderer))
                    continue;
                HeldOff.SetUnder(renderer, true);
                hidden.Add(renderer);
                count++;
            }

            // A recording entry is written only when something was actually hidden.
            if (count > 0 && Recording.Watched)
            {
                Recording.Model(new ShownModel(ShownModelKind.Hidden, 0, null, root, hidden));
            }
            return count;
        }

        /// <summary>
        /// The firing and scanner components are looked up once, when the predicate is built, and
        /// the predicate keeps the scanner plane and the muzzle flash, muzzle align and shell eject
        /// subtrees. When the sentry has no bullet-firing component, only the scanner is kept.
        /// </summary>
        public static Func<Renderer, bool> KeepsSentryEffects(SentryGunInstance sentry)
        {
            var firing = sentry.m_firingComp?.TryCast<SentryGunInstance_Firing_Bullets>();
            SentryScannerPlane scanner = sentry.m_visualsComp?
                .TryCast<SentryGunInstance_ScannerVisuals_Plane>()?.m_scannerPlane;
            return renderer =>
            {
                Transform t = renderer.transform;
                if (scanner != null && t.IsChildOf(scanner.transform))
                    return true;
                if (firing == null)
                    return false;
                return (firing.m_muzzleFlash != null && t.IsChildOf(firing.m_muzzleFlash.transform))
                    || (firing.MuzzleAlign != null && t.IsChildOf(firing.MuzzleAlign))
                    || (firing.ShellEjectAlign != null && t.IsChildOf(firing.ShellEjectAlign));
            };
        }

        public static int HideSentryBody(SentryGunInstance sentry, List<Renderer> hidden,
            Func<Renderer, bool> alsoKeep = null)
        {
            Func<Renderer, bool> effects = KeepsSentryEffects(sentry);
            // A renderer stays visible if it is not a mesh, belongs to a sentry effect, or passes
            // alsoKeep.
            return HideRenderers(sentry.transform,
                renderer => !IsMesh(renderer) || effects(renderer)
                    || (alsoKeep != null && alsoKeep(renderer)), hidden);
        }

        /// <summary>
        /// The reveal is recorded before the renderers are turned back on. Collected entries are
        /// skipped, and the list is cleared afterwards, so calling this again with the same list
        /// does nothing.
        /// </summary>
        public static void ShowRenderers(List<Renderer> hidden)
        {
            if (hidden.Count > 0 && Recording.Watched)
            {
                Recording.Model(new ShownModel(ShownModelKind.Shown, 0, null, null, hidden));
            }
            for (int i = 0; i < hidden.Count; i++)
                if (hidden[i] != null && !hidden[i].WasCollected)
                    HeldOff.SetUnder(hidden[i], false);
            hidden.Clear();
        }

        /// <summary>
        /// Works along the local z axis. Lengths under 0.0001 return 1 so the code never divides by
        /// zero. Example: native local z 0.5 with lossy z 2 gives 1.0 world, the look is 0.25 long,
        /// and maxScale 3 gives factor clamp(4, 1, 3) = 3. The factor is never below 1, so a look
        /// is never shrunk.
        /// </summary>
        static float FitTo(GameObject look, Transform native, Bounds nativeBounds, float maxScale)
        {
            if (nativeBounds.size.z <= 0.0001f)
                return 1f;

            Transform seen = look.transform;
            // The look is a child of the native transform, so setting its local scale to the
            // inverse of the native lossy scale cancels the native scale per axis and leaves the
            // world scale at about factor.
            Vector3 lossy = native.lossyScale;
            Vector3 inverse = new Vector3(
                SafeInverse(lossy.x),
                SafeInverse(lossy.y),
                SafeInverse(lossy.z));

            // Measured in the look's own local space, which is not affected by its scale, so the
            // length is the prefab's unscaled length.
            if (!NativeBounds(seen, null, out Bounds seenBounds)
                || seenBounds.size.z <= 0.0001f)
                return 1f;

            float nativeLength = Math.Max(
                nativeBounds.size.z * Math.Abs(lossy.z),
                seenBounds.size.z);
            float factor = Mathf.Clamp(
                nativeLength / seenBounds.size.z,
                1f,
                Math.Max(1f, maxScale));
            seen.localScale = inverse * factor;

            // This must come after the scale is set, because TransformPoint uses the new scale.
            // The look's bounds center is brought into the native's local space, where
            // localPosition is also expressed.
            Vector3 center = native.InverseTransformPoint(
                seen.TransformPoint(seenBounds.center));
            float scaledLength = seenBounds.size.z * inverse.z * factor;
            // Centers x and y on the native bounds and sets the look's rear z end onto the native
            // minimum z. Example: native min z -0.25, look center z 0.05 and scaled length 0.5 put
            // the rear at -0.2, so z shifts by -0.05.
            Vector3 offset = new Vector3(
                nativeBounds.center.x - center.x,
                nativeBounds.center.y - center.y,
                nativeBounds.min.z - (center.z - scaledLength * 0.5f));
            seen.localPosition += offset;
            return factor;
        }

        /// <summary>
        /// Transforms all eight corners of box by matrix and grows into to hold them. When count is
        /// 0, the old contents of into are ignored, which lets the caller start from
        /// default(Bounds).
        /// </summary>
        public static void Encapsulate(ref Bounds into, ref int count, Matrix4x4 matrix, Bounds box)
        {
            Vector3 center = box.center;
            Vector3 extent = box.extents;
            float minX;
            float minY;
            float minZ;
            float maxX;
            float maxY;
            float maxZ;
            if (count == 0)
            {
                minX = minY = minZ = float.PositiveInfinity;
                maxX = maxY = maxZ = float.NegativeInfinity;
            }
            else
            {
                Vector3 old = into.center;
                Vector3 oldExtent = into.extents;
                minX = old.x - oldExtent.x; minY = old.y - oldExtent.y; minZ = old.z - oldExtent.z;
                maxX = old.x + oldExtent.x; maxY = old.y + oldExtent.y; maxZ = old.z + oldExtent.z;
            }
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the minus or plus extent for x, y and z. So i=0 is the
                // all-minimum corner and i=7 is the all-maximum corner.
                float x = center.x + ((i & 1) == 0 ? -extent.x : extent.x);
                float y = center.y + ((i & 2) == 0 ? -extent.y : extent.y);
                float z = center.z + ((i & 4) == 0 ? -extent.z : extent.z);
                Vector3 point = Vec.Point(matrix, x, y, z);
                minX = Math.Min(minX, point.x); minY = Math.Min(minY, point.y); minZ = Math.Min(minZ, point.z);
                maxX = Math.Max(maxX, point.x); maxY = Math.Max(maxY, point.y); maxZ = Math.Max(maxZ, point.z);
            }
            into.center = Vec.Of((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f);
            into.extents = Vec.Of((maxX - minX) * 0.5f, (maxY - minY) * 0.5f, (maxZ - minZ) * 0.5f);
            count++;
        }

        /// <summary>
        /// Values within 0.0001 of zero give 1 instead of a huge or infinite value. So 0.5 gives 2,
        /// while 0.00005 gives 1.
        /// </summary>
        internal static float SafeInverse(float v) =>
            Math.Abs(v) < 0.0001f ? 1f : 1f / v;
    }

    /// <summary>
    /// A named model inside a bundle. It loads its prefab on first use, prepares it once through
    /// the bundle, and can carry a body-following declaration.
    /// </summary>
    public sealed class ModelHandle
    {
        readonly string _asset;
        UnityEngine.GameObject _prefab;
        bool _dressed;
        bool _failed;
        /// <summary>
        /// A recording id taken from the name once, at construction, and written into spawn
        /// records.
        /// </summary>
        internal readonly int Seen;

        /// <summary>
        /// -1 until FollowsBodies sets another index in the range of the links.
        /// </summary>
        internal int BodyHolds { get; private set; } = -1;
        /// <summary>
        /// Empty until FollowsBodies replaces it with the declared reach.
        /// </summary>
        internal IReadOnlyList<PoseReach> BodyReach { get; private set; } = Array.Empty<PoseReach>();

        internal ModelHandle(BundleHandle bundle, string name, string asset)
        {
            Bundle = bundle;
            Name = name;
            _asset = asset;
            Seen = RecordingNames.Of(name);
        }

        public BundleHandle Bundle { get; }
        public string Name { get; }

        /// <summary>
        /// Loaded on first access and cached. A missing asset throws and leaves the cache empty, so
        /// the next access tries again. The is null test checks the reference only.
        /// </summary>
        public UnityEngine.GameObject Prefab
        {
            get
            {
                if (_prefab is null)
                    _prefab = ForgeCore.Assets.Get<UnityEngine.GameObject>(
                        Bundle.ModId, Bundle.Bundle, _asset)
                        ?? throw new InvalidDataException("ForgeVisual model " + Name + " has no prefab in its bundle.");
                return _prefab;
            }
        }

        /// <summary>
        /// _dressed stays true once preparation succeeds, and _failed stays true once it throws. A
        /// false result from Bundle.Prepare marks nothing, so a later call retries.
        /// </summary>
        public bool Ready
        {
            get
            {
                if (_dressed)
                    return true;
                if (_failed || !Bundle.Prepare())
                    return false;
                try
                {
                    Bundle.Dress(_asset, Prefab);
                    _dressed = true;
                    return true;
                }
                catch (Exception error)
                {
                    // Any exception here, including a missing prefab from Prefab, stops the model
                    // from being shown for the rest of the session and is logged through the mod's
                    // own log.
                    _failed = true;
                    ForgeCore.Log.For(Bundle.ModId).ErrorOnce(
                        "visual-model-could-not-prepare-materials",
                        "ForgeVisual model " + Name + " could not be prepared; it is not shown: " + error.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// Spawns on a game item are not recorded. Make returns null while the model is not Ready,
        /// and nothing is recorded then.
        /// </summary>
        public UnityEngine.GameObject Spawn(
            UnityEngine.Vector3 position,
            UnityEngine.Quaternion rotation,
            UnityEngine.Transform parent = null)
        {
            UnityEngine.GameObject instance = Make(position, rotation, parent);
            if (instance != null && Recording.Watched
                && !Models.OnGameItem(parent))
            {
                Recording.Model(new ShownModel(
                    ShownModelKind.Spawned, Seen, instance, parent, null));
            }
            return instance;
        }

        /// <summary>
        /// Same spawning as Spawn but without the recording step. Without a parent the instance is
        /// created at the scene root.
        /// </summary>
        internal UnityEngine.GameObject Make(
            UnityEngine.Vector3 position,
            UnityEngine.Quaternion rotation,
            UnityEngine.Transform parent = null)
        {
            if (!Ready)
                return null;
            return parent == null
                ? UnityEngine.Object.Instantiate(Prefab, position, rotation)
                : UnityEngine.Object.Instantiate(
                    Prefab, position, rotation, parent);
        }

        /// <summary>
        /// All checks run before any property is assigned, so a throw leaves an earlier declaration
        /// as it was. holdsIn must be -1 or a link index: with 3 links, the values -1, 0, 1 and 2
        /// are accepted.
        /// </summary>
        public void FollowsBodies(
            IReadOnlyList<PoseLink> links,
            IReadOnlyList<PoseReach> reach,
            int holdsIn = -1)
        {
            if (links == null || reach == null)
                throw new ArgumentNullException(links == null ? nameof(links) : nameof(reach));
            string wrong = PoseSolver.Validate(links);
            if (wrong != null)
                throw new ArgumentException("The pose links of " + Name + " are wrong: " + wrong, nameof(links));
            string limits = PoseSolver.ValidateReach(reach, links.Count);
            if (limits != null)
                throw new ArgumentException("The reach of " + Name + " is wrong: " + limits, nameof(reach));
            if (holdsIn < -1 || holdsIn >= links.Count)
                throw new ArgumentException("The holding link of " + Name + " is not one of its " + links.Count + " links", nameof(holdsIn));
            BodyLinks = links;
            BodyReach = reach;
            BodyHolds = holdsIn;
        }

        /// <summary>
        /// Null means the model was never declared a body model, and ReadPoseTarget reports that
        /// case as an error.
        /// </summary>
        internal IReadOnlyList<PoseLink> BodyLinks { get; private set; }
    }
}

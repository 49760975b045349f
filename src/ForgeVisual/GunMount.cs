/*
 * Replaces a gun's own model with a custom or adopted prefab that is placed under the gun's
 * holder, and keeps the game's hand, muzzle and sight references pointed at that model while it is
 * up. Create follows a fixed order: it raises Mounting, captures the game's current bindings,
 * reads the donor's nodes, makes or adopts the model, seats and scales it, builds two hand
 * proxies, binds them, hides the donor's renderers and then registers the mount in All and
 * ByHolder. Hooks installed once call Refresh again whenever the game may have rebuilt the
 * holder's nodes. TickAll calls Follow for mounts that are not in first person, and Follow
 * re-places everything from the donor grip's motion away from the rest frames stored in holder
 * space. Release puts the captured bindings back, shows the donor again and destroys whatever this
 * mount created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Gear;
using Il2CppInterop.Runtime;
using Player;
using RootMotion.FinalIK;
using ForgeCore;

namespace ForgeVisual
{
    /// <summary>
    /// A whole gun model (extension pack, custom prefab) in place of a gun's vanilla model. It is
    /// parented under the gun's own root. The model is turned so its front follows the gun's muzzle,
    /// scaled so its length follows the gun's own length, and reseated every frame from the frames
    /// of the gun's grip nodes. Its hold is built in: the right hand where its grip point stands, a
    /// left hand derived from the donor's when the model has no grip of its own, measured from its
    /// own meshes, not the donor's.
    /// </summary>
    public sealed partial class GunMount
    {
        // The layer every first-person mesh lives on.
        public const int FirstPersonLayer = 12;

        // The rules, read once out of the embedded gun-hold.json.
        public static GunHoldRules Rules => _rules ??= ReadRules();

        // The item now held as a model, or none; the hooks are installed on first use.
        public static nint HeldItem
        {
            get
            {
                // Reading the held item counts as a first use, so the hooks are installed before
                // the value is returned, even if Create has never run.
                Hook();
                return _inHands;
            }
        }

        private static bool _hooked;              // wield hooks installed
        private static nint _heldItem;
        private static nint _inHands;
        /// <summary>
        /// The mount that Drop takes out of the hand. Release clears it when a mount goes.
        /// </summary>
        private static GunMount _held;
        /// <summary>
        /// This key is the one the hold-settings copy is worn under in ApplyHold, and Held checks
        /// for it.
        /// </summary>
        private const string HoldKey = "ForgeVisual.GunMount";
        /// <summary>
        /// This is the cache behind Rules. It is set only when ReadRules returns, so a read that
        /// throws leaves it null and the next access reads the resource again.
        /// </summary>
        private static GunHoldRules _rules;

        private readonly Gear.GearPartHolder _holder;
        // Its pointer, for the table that finds a mount from a holder the game hands back.
        private readonly IntPtr _holderPointer;
        /// <summary>
        /// Every stored GunFrame rest below is expressed in this transform's local space.
        /// </summary>
        private readonly UnityEngine.Transform _holderTransform;
        private readonly GunMountOptions _options;

        // The copy this mount pulls to the hand each frame, inside the gun's own root.
        private readonly GameObject _modelObject;
        private readonly UnityEngine.Transform _model;
        /// <summary>
        /// These objects are created by this mount under the holder, and this mount owns them.
        /// Follow places them every time it runs, and the game's arm targets are pointed at them
        /// while the mount is bound.
        /// </summary>
        private readonly UnityEngine.Transform _rightProxy;
        private readonly UnityEngine.Transform _leftProxy;
        /// <summary>
        /// These are the model's muzzle and sight sockets, and either may be null. Points treats a
        /// null socket as matching any node.
        /// </summary>
        private readonly UnityEngine.Transform _muzzle;
        private readonly UnityEngine.Transform _sight;
        private UnityEngine.Transform _shell;
        private UnityEngine.Transform _flashlight;
        /// <summary>
        /// The third element is the node's frame at the moment the part was added, and the fourth
        /// is the part's own frame at that moment, both in holder space. Follow carries each part
        /// by how far its node has moved since then.
        /// </summary>
        private readonly List<(UnityEngine.Transform part, UnityEngine.Transform node,
            GunFrame follow, GunFrame rest)> _followers = new();
        private readonly int _worldLayer;
        /// <summary>
        /// ApplySurfaces builds this lazily. FollowNode sets it to null so that the next build
        /// takes in the newly added part.
        /// </summary>
        private HeldSurfaces _surfaces;
        /// <summary>
        /// HideDonor fills this list with the donor renderers it hid, and ShowDonor gives them
        /// back.
        /// </summary>
        private readonly List<Renderer> _hidden = new();
        /// <summary>
        /// Only animators whose culling mode was not already AlwaysAnimate are recorded, together
        /// with their original mode, so ShowDonor restores just the ones that were changed.
        /// </summary>
        private readonly List<(Animator animator, AnimatorCullingMode mode)> _animators = new();

        // What the game had, to put back on release.
        private ItemEquippable _owner;
        /// <summary>
        /// These are the game's own references from before this mount's binding. Capture uses them
        /// to swap the proxies back for the nodes they stand in for.
        /// </summary>
        private Bindings _native;

        // The donor's own grip nodes: the right one the whole model follows, the left the left
        // hand target follows.
        private UnityEngine.Transform _donorGrip;
        private UnityEngine.Transform _donorLeft;
        private UnityEngine.Transform _donorMagazine;
        /// <summary>
        /// This is the model's magazine socket. Create moves it under the holder, out of the model,
        /// so IsHiddenPart, HideDonor and KeepDonorAnimating each exempt it on its own.
        /// </summary>
        private UnityEngine.Transform _magazine;
        private UnityEngine.Transform _sightPart;      // the model's own sight, when it brings one
        private int _sightLookFov;                     // the FOV change its sight asks once aimed
        private GameObject _magazineObject;
        private bool _magazineVisible;
        private GunFrame _gripRest;               // grip node, when the model was seated
        private GunFrame _leftRest;               // donor left-hand node, when it was seated
        private GunFrame _rightTargetRest;        // right hand target, when it was seated
        private GunFrame _leftTargetRest;         // left hand target, when it was seated
        private GunFrame _modelRest;                  // model pose, when it was seated
        private GunFrame _magazineNodeRest;           // donor magazine node, when it was seated
        private GunFrame _magazineRest;               // model magazine pose, when it was seated
        /// <summary>
        /// This is the result Seat solved. ReadReach may move its Left target afterwards.
        /// </summary>
        private GunHoldResult _hold;

        // How long a lost hand node is waited for before it counts as an error.
        private const float NodeLossGraceSeconds = 3f;
        // How long the gun has to stay at the hip before the arms are measured.
        private const float HipSettleSeconds = 1.5f;
        // How far a hand target may be from the holder to count as part of the same view.
        private const float SameViewMetres = 3f;

        private bool _boundFirstPerson;           // the arm targets are this mount's, not the donor's
        /// <summary>
        /// This flag is set only once both arms could be measured, so ReadReach acts at most once
        /// for each mount.
        /// </summary>
        private bool _reachRead;
        /// <summary>
        /// While this is set, FirstPerson is true whatever the owner reports. Drop clears it.
        /// </summary>
        private bool _inHand;
        private nint _missItem;

        /// <summary>
        /// A value of -1 means no layer has been applied yet, so the first RefreshView always
        /// applies one. FollowNode resets it to force another pass.
        /// </summary>
        private int _viewLayer = -1;
        /// <summary>
        /// A value of -1 means the gun is not currently counted as settling at the hip.
        /// </summary>
        private float _hipSince = -1f;
        /// <summary>
        /// A value of -1 means the hand nodes are present. Otherwise it holds the unscaled time at
        /// which their loss was first seen.
        /// </summary>
        private float _nodesLostSince = -1f;

        // The game is about to mount a gun's model: a package's chance to give that gun back its
        // look before the copy is made and the hands are measured.
        public static event Action<Gear.GearPartHolder> Mounting;

        /// <summary>
        /// The constructor only stores what it is given. Create fills the remaining state through
        /// an object initializer and the lines that follow it, all before the mount is registered.
        /// </summary>
        private GunMount(Gear.GearPartHolder holder, GunMountOptions options, GameObject model,
            UnityEngine.Transform rightProxy, UnityEngine.Transform leftProxy, UnityEngine.Transform muzzle,
            UnityEngine.Transform sight, int worldLayer, UnityEngine.Transform donorGrip, UnityEngine.Transform donorLeft)
        {
            _holder = holder;
            _holderPointer = holder.Pointer;
            _holderTransform = holder.transform;
            _options = options;
            _modelObject = model;
            _model = model.transform;
            _rightProxy = rightProxy;
            _leftProxy = leftProxy;
            _muzzle = muzzle;
            _sight = sight;
            _worldLayer = worldLayer;
            _donorGrip = donorGrip;
            _donorLeft = donorLeft;
            // This starts from the options. From then on, SetMagazineVisible and the
            // magazine-visibility hook change it.
            _magazineVisible = options.MagazineVisible;
        }

        public UnityEngine.Transform Model => _model;

        public float Scale => _hold.Scale;

        public GunHoldResult Hold => _hold;

        /// <summary>
        /// All four objects must still exist on both the managed and the native side. Of returns
        /// null for a mount that fails this, and Prune releases it.
        /// </summary>
        public bool Alive =>
            _holder != null && !_holder.WasCollected
            && _model != null && !_model.WasCollected
            && _rightProxy != null && !_rightProxy.WasCollected
            && _leftProxy != null && !_leftProxy.WasCollected;

        // The rules are mod data (gun-hold.json); a file that does not read is a package that does not load.
        private static GunHoldRules ReadRules()
        {
            // A missing resource throws here. Because Rules keeps only a successful result, every
            // later read of Rules throws again.
            using var stream = typeof(GunMount).Assembly.GetManifestResourceStream("ForgeVisual.Data.gun-hold.json")
                ?? throw new InvalidDataException("ForgeVisual is built without Data/gun-hold.json.");
            using var reader = new StreamReader(stream);
            return GunHoldRules.Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when the mount is marked in hand, or
        /// otherwise when an owner exists and reports first person.
        /// </summary>
        private bool FirstPerson => _inHand || _owner != null && _owner.IsFirstPerson;

        internal bool IsHiddenPart(UnityEngine.Transform part)
        {
            // This is true for a donor part, meaning something under the holder that is neither in
            // the model nor in the model's magazine. For example, the donor receiver gives true, a
            // mesh inside the model gives false, and the magazine moved under the holder gives
            // false.
            return part.IsChildOf(_holderTransform) && !part.IsChildOf(_model)
                && (_magazine == null || !part.IsChildOf(_magazine));
        }

        // A part that rides with the model, carried along with one of the donor's nodes.
        public void FollowNode(UnityEngine.Transform part, UnityEngine.Transform node)
        {
            if (part == null) throw new ArgumentNullException(nameof(part));
            if (node == null) throw new ArgumentNullException(nameof(node));
            // The part is reparented keeping its local pose, and only afterwards are its rest
            // frames recorded, so the rests describe where it sits under the model.
            part.SetParent(_model, false);
            _followers.Add((part, node, Frame(_holderTransform, node), Frame(_holderTransform, part)));
            // Both resets are needed so that the next RefreshView puts the new part on the current
            // layer and rebuilds the surfaces to include it.
            _surfaces = null;
            _viewLayer = -1;
            RefreshView();
        }

        // The holder's mount, or none.
        public static GunMount Of(Gear.GearPartHolder holder)
        {
            // The lookup uses the holder's native pointer. A dead mount is reported as none, but
            // it stays in the table until Prune releases it.
            if (holder == null || !ByHolder.TryGetValue(holder.Pointer, out var mount)) return null;
            return mount.Alive ? mount : null;
        }

        public static GunMount Create(Gear.GearPartHolder holder, GameObject prefab, GunMountOptions options)
        {
            GameObject instance;
            // The argument checks run before the Mounting event, so bad input changes nothing and
            // leaves nothing to roll back.
            if (holder == null || holder.WasCollected) throw new ArgumentNullException(nameof(holder));
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // First chance to hand the game's numbers back to the gun this model belongs to, before
            // a single hand is measured. One package's failure here is its problem, not this model's.
            try { Mounting?.Invoke(holder); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-gun-look-failed",
                "a package could not give a gun's look back before its model was mounted: " + ex); }
            // Dead mounts are released first, because a new mount may be about to take the same
            // holder in ByHolder.
            Prune();

            // Passing no mount means the bindings are recorded exactly as the game has them now.
            // The same snapshot becomes the mount's _native and the rollback point.
            var native = Capture(holder, null);
            var nodes = GunNodes.Of(holder, native.Weapon);
            var right = nodes.RightHand;
            var left = nodes.LeftHand;
            var muzzle = nodes.Muzzle;
            // This throws before any object is made or any binding is written, so no rollback is
            // needed.
            if (right == null || left == null || muzzle == null)
                throw new InvalidDataException(
                    $"The game gun has no hand or muzzle node for {options.Name} (it is not assembled yet).");
            // Reading the rules can throw on a bad resource, and this still happens before any
            // change is made.
            var rules = Rules;
            // The gun's own layer: the holder's, or that of the receiver's meshes when it has any.
            var worldLayer = holder.gameObject.layer;
            // When the receiver has a mesh renderer, even an inactive one, its layer wins over the
            // holder's. This is the layer the model takes outside first person.
            if (holder.ReceiverPart != null)
            {
                var receiverMesh = holder.ReceiverPart.GetComponentInChildren<MeshRenderer>(true);
                if (receiverMesh != null) worldLayer = receiverMesh.gameObject.layer;
            }

            Transform rightProxy = null, leftProxy = null;
            GunMount mount = null;
            var donorHidden = false;
            if (options.Adopt)
            {
                // The package's prefab is already in place: nothing is copied, and the release never
                // destroys it.
                instance = prefab;
                instance.transform.SetParent(holder.transform, false);
            }
            else
            {
                instance = UnityEngine.Object.Instantiate(prefab, holder.transform);
            }

            // Everything from this point on runs after the instance exists, so the catch below can
            // undo it.
            try
            {
                instance.name = options.Name;
                var pivotTransform = instance.transform;
                // First forward onto the muzzle's, then past the model's own front.
                var look = Quaternion.LookRotation(muzzle.forward, holder.transform.up);
                pivotTransform.rotation = look * options.Front;

                var sockets = options.Sockets(pivotTransform);

                // The grip points: the preset this gun seats by, and the spots declared for the
                // muzzle, the sight, the shell ejection and the flashlight.
                GunGripEntry grip = null;
                // An adopted prefab is looked up by options.Name. A copy is looked up by the
                // prefab's own name, because the instance was already renamed to options.Name
                // above.
                if (options.Grips != null && options.Grips.TryGet(
                    options.Adopt ? options.Name : prefab.name, out var gunGrip))
                {
                    // A row that names an unknown preset throws inside the try, so the instance is
                    // rolled back.
                    if (!rules.Presets.ContainsKey(gunGrip.Preset))
                        throw new InvalidDataException($"The grip table row of {options.Name} names hold preset {gunGrip.Preset}, which ForgeVisual does not have.");
                    grip = gunGrip;
                    // Each point is placed in the pivot's local space through PlaceSocket. A new
                    // socket is parented under the pivot, so the scale Seat applies later moves it
                    // along with the model.
                    sockets.Muzzle = PlaceSocket(pivotTransform, sockets.Muzzle, "muzzle",
                        gunGrip.Muzzle, options.Name);
                    sockets.Sight = PlaceSocket(pivotTransform, sockets.Sight, "SightLook",
                        gunGrip.Sight, options.Name);
                    sockets.ShellEject = PlaceSocket(pivotTransform, sockets.ShellEject, "ShellEject",
                        gunGrip.ShellEject, options.Name);
                    sockets.Flashlight = PlaceSocket(pivotTransform, sockets.Flashlight, "Flashlight",
                        gunGrip.Flashlight, options.Name);
                }

                // The gun's sight, attached before Seat so it is measured with the model.
                GameObject sightPart = null;
                SightKind sightKind = null;
                // The sight table is keyed by the prefab's name even when the prefab is adopted.
                if (options.Sights != null && options.Sights.TryGet(prefab.name, out var sightFit))
                {
                    sightPart = Sights.Attach(pivotTransform, sockets, sightFit, options.Front,
                        options.Name, out var attachedKind);
                    // The sight kind is kept only when a part was actually attached. Otherwise
                    // _sightLookFov below stays 0.
                    if (sightPart != null) sightKind = attachedKind;
                }

                // Seat changes only the pivot's scale and position, and it returns the hand
                // targets it solved.
                var hold = Seat(pivotTransform, holder.transform, nodes, sockets, grip, options, rules);

                // The muzzle and the sight look along the donor's muzzle.
                if (sockets.Muzzle != null) sockets.Muzzle.rotation = look;
                if (sockets.Sight != null) sockets.Sight.rotation = look;

                // The shell and flashlight sockets copy the donor node's rotation only when both
                // the socket and the node exist.
                if (sockets.ShellEject != null && nodes.ShellEject != null)
                    sockets.ShellEject.rotation = nodes.ShellEject.rotation;
                if (sockets.Flashlight != null && nodes.Flashlight != null)
                    sockets.Flashlight.rotation = nodes.Flashlight.rotation;

                // The hand proxies, right then left, under the holder: the arm targets for this gun
                // while the model is up.
                rightProxy = CreateProxy(holder.transform, options.Name + ".RightHandIK");
                leftProxy = CreateProxy(holder.transform, options.Name + ".LeftHandIK");

                // All of these rests are captured after Seat, so they are the reference against
                // which Follow measures every later move of the donor grip.
                mount = new GunMount(holder, options, instance, rightProxy, leftProxy, sockets.Muzzle,
                    sockets.Sight, worldLayer, right, left)
                { _owner = native.Weapon, _native = native, _shell = sockets.ShellEject,
                    _flashlight = sockets.Flashlight, _donorMagazine = nodes.Magazine, _hold = hold,
                    _gripRest = Frame(holder.transform, right), _modelRest = Frame(holder.transform, pivotTransform),
                    _leftRest = Frame(holder.transform, left),
                    _rightTargetRest = hold.Right, _leftTargetRest = hold.Left,
                    _sightPart = sightPart != null ? sightPart.transform : null,
                    _sightLookFov = sightKind == null ? 0
                        : GunHold.SightLookFov(sightKind.Magnification, rules) };
                // The model's own magazine, carried along with the donor's magazine node.
                mount._magazine = sockets.Magazine;
                // Without a donor magazine node the magazine stays inside the model and
                // _magazineObject stays null, so Follow and SetMagazineVisible leave it alone. The
                // frames are taken before the reparent, and the reparent keeps the world pose.
                if (sockets.Magazine != null && nodes.Magazine != null)
                {
                    mount._magazineNodeRest = Frame(holder.transform, nodes.Magazine);
                    mount._magazineRest = Frame(holder.transform, sockets.Magazine);
                    sockets.Magazine.SetParent(holder.transform, true);
                    mount._magazineObject = sockets.Magazine.gameObject;
                    mount._magazineObject.SetActive(options.MagazineVisible);
                }
                // On the first Follow the donor grip still equals _gripRest, so everything stays
                // at its seated pose.
                mount.RefreshView();
                mount.Follow();

                // The catch checks native.WritesAttempted to decide whether the game's references
                // have to be written back.
                mount.BindChecked(native);

                instance.SetActive(true);
                // The flag is set before the two calls below, so a failure in either of them still
                // shows the donor during rollback.
                donorHidden = true;

                mount.KeepDonorAnimating();
                mount.HideDonor();

                All.Add(mount);
                // A new mount overwrites any earlier mapping for the same holder.
                ByHolder[holder.Pointer] = mount;
                _heldItem = IntPtr.Zero;
                Hook();

                return mount;
            }
            catch (Exception original)
            {
                // Each undo step runs through Attempt, so one failure does not stop the rest. If
                // every step works, the original exception is rethrown untouched. Otherwise the
                // original leads an AggregateException, followed by the rollback failures.
                var failures = new List<Exception>();
                if (native.WritesAttempted) RestoreBindings(holder, native, failures);
                if (mount != null)
                {
                    if (donorHidden) mount.ShowDonor(failures);
                    if (mount._magazineObject != null)
                        Attempt(() => UnityEngine.Object.Destroy(mount._magazineObject), failures);
                }
                DestroyProxy(rightProxy, failures);
                DestroyProxy(leftProxy, failures);
                Attempt(() => instance.SetActive(false), failures);
                // An adopted prefab is only deactivated and is left under the holder.
                if (!options.Adopt)
                {
                    Attempt(() => instance.transform.SetParent(null, true), failures);
                    Attempt(() => UnityEngine.Object.Destroy(instance), failures);
                }
                if (failures.Count == 0) throw;
                failures.Insert(0, original);
                throw new AggregateException("The gun model mount failed and its rollback was incomplete.", failures);
            }
        }

        // The wield hooks, installed on first use.
        internal static void Hook()
        {
            // The flag is set before anything is installed, so a call made while installation is
            // running returns at once.
            if (_hooked) return;
            _hooked = true;

            GameHooks.FirstPersonHolderLateUpdate.Before((Action<FirstPersonItemHolder>)BeforeHolderLateUpdate);

            // The gun's own magazine visibility: the model's magazine follows its argument.
            GameHooks.MagazineVisibility.After(((BulletWeapon Weapon, bool Show) call, bool _) =>
                Of(call.Weapon.GearPartHolder)?.SetMagazineVisible(call.Show));

            // Both events go through LookAgain, which swallows and logs failures, so an error
            // never reaches the game's own call.
            GameHooks.GearPartsSpawned.After((GearPartHolder parts, bool _) => LookAgain(parts));

            GameHooks.BulletWeaponWielded.After((BulletWeapon weapon, bool _) => LookAgain(weapon.GearPartHolder));
        }

        // Called whenever the game may have replaced the holder's nodes: follows the donor's new
        // grip nodes and binds the arm targets again when any binding is no longer the mount's.
        public void Refresh()
        {
            var holder = _holder;
            var weapon = ForgeCore.Gear.ItemOf(holder);
            // When the owning weapon changes, the first-person binding has to be done again.
            // Clearing the flag makes the check at the end fail, which leads to Bind.
            if (_owner != weapon) _boundFirstPerson = false;
            _owner = weapon;
            var grip = holder.m_aRightHand;
            var left = holder.m_aLeftHand;
            var magazine = holder.m_aMag;
            // The holder may already point at this mount's proxies. In that case the donor nodes
            // they replaced count as the current ones, so a bound mount does not see itself as
            // moved.
            if (IsProxy(grip, _rightProxy)) grip = _donorGrip;
            if (IsProxy(left, _leftProxy)) left = _donorLeft;
            // When the holder has no left node, the weapon's own left grip align is used instead.
            // That too is mapped back if it is the proxy.
            if (left is null)
            {
                left = weapon != null ? weapon.m_leftHandGripAlign : null;
                if (IsProxy(left, _leftProxy)) left = _donorLeft;
            }
            // Moved is worked out before the null check, so a node returning after a loss still
            // counts as a move.
            var moved = grip != _donorGrip || left != _donorLeft || magazine != _donorMagazine;
            // For example, if the loss is first seen at t = 10.0 s unscaled, the method returns
            // quietly until t = 13.0 s and then throws. Any refresh that finds both nodes clears
            // the timer. Unscaled time means a paused game still runs out the grace.
            if (grip == null || left == null)
            {
                var now = ForgeCore.Frame.UnscaledTime;
                if (_nodesLostSince < 0f) _nodesLostSince = now;
                if (now - _nodesLostSince < NodeLossGraceSeconds) return;
                throw new InvalidDataException($"The game gun lost a hand node of {_options.Name} (right {(grip == null ? "missing" : "present")}, left {(left == null ? "missing" : "present")}, owner {(weapon == null ? "missing" : "present")}).");
            }
            _nodesLostSince = -1f;
            // When the right node changes, every rest that was tied to the old grip is passed
            // through GunPose.Follow, the same call Follow uses, from the old grip rest to the new
            // node's current frame. The new frame then becomes the grip rest, so the model keeps
            // its place on the new node.
            if (grip != _donorGrip)
            {
                var gripNow = Frame(_holderTransform, grip);
                _modelRest = GunPose.Follow(in _gripRest, in gripNow, in _modelRest);
                _rightTargetRest = GunPose.Follow(in _gripRest, in gripNow, in _rightTargetRest);
                _leftTargetRest = GunPose.Follow(in _gripRest, in gripNow, in _leftTargetRest);
                _magazineRest = GunPose.Follow(in _gripRest, in gripNow, in _magazineRest);
                _gripRest = gripNow;
            }
            // The left and magazine rests are simply read again from the new nodes. A missing
            // magazine node keeps the old magazine rest.
            if (left != _donorLeft) _leftRest = Frame(_holderTransform, left);
            if (magazine != _donorMagazine && magazine != null) _magazineNodeRest = Frame(_holderTransform, magazine);
            _donorGrip = grip;
            _donorLeft = left;
            _donorMagazine = magazine;
            // With no donor magazine node the model's magazine always shows. Otherwise it follows
            // the visibility the game last asked for.
            if (_magazineObject != null) _magazineObject.SetActive(_magazineVisible || magazine == null);
            // This runs on every refresh, because a rebuilt holder may have brought new donor
            // renderers.
            HideDonor();
            if (moved)
            {
                KeepDonorAnimating();
                Follow();
            }
            RefreshView();
            var owner = _owner;
            var syncIK = WieldedSyncIK(owner);
            // The method returns without binding only when nothing moved and every reference
            // already points at this mount. That covers both proxies on the holder, the sockets
            // (where null sockets pass), the weapon's aligns and worn hold, the first-person
            // binding when in first person, and the synced left arm target. Anything else leads to
            // Bind.
            if (!moved && holder.m_aRightHand == _rightProxy && holder.m_aLeftHand == _leftProxy
                && Points(holder.m_aMuzzle, _muzzle) && Points(holder.m_aSightLook, _sight)
                && Points(holder.m_aShellEject, _shell) && Points(holder.m_aFlashlight, _flashlight)
                && (owner == null || owner.m_rightHandGripAlign == _rightProxy && owner.m_leftHandGripAlign == _leftProxy
                    && Held(owner) && Points(owner.MuzzleAlign, _muzzle) && Points(owner.SightLookAlign, _sight)
                    && (!FirstPerson || _boundFirstPerson))
                && (syncIK == null || IsProxy(syncIK.m_leftArmSolver.target, _leftProxy)))
                return;
            Bind();
        }

        public void SetMagazineVisible(bool visible)
        {
            // Repeating the current value does nothing. A missing donor magazine node keeps the
            // magazine shown even when visible is false.
            if (_magazineObject == null || _magazineVisible == visible) return;
            _magazineVisible = visible;
            _magazineObject.SetActive(visible || _donorMagazine == null);
        }

        private static bool Points(UnityEngine.Transform node, UnityEngine.Transform socket)
        {
            // A null socket means this mount claims no node there, so whatever the game has
            // passes.
            return socket == null || node == socket;
        }

        private bool Held(ItemEquippable weapon)
        {
            return HeldSettings.Wears(weapon, HoldKey);
        }

        private void ApplyHold(ItemEquippable weapon)
        {
            // The worn copy is edited from the original each time it is applied. The same rule
            // offset is added to the hip and relaxed positions, and the default camera FOV is
            // replaced by the value GunHold.HipItemFov derives.
            HeldSettings.Wear(weapon, HoldKey,
                (GameData.ItemFPSSettingsDataBlock original, GameData.ItemFPSSettingsDataBlock copy) =>
                {
                    var rules = Rules;
                    var offset = new Vector3(rules.Hold.X, rules.Hold.Y, rules.Hold.Z);
                    copy.localPosHip = original.localPosHip + offset;
                    copy.localPosRelaxed = original.localPosRelaxed + offset;
                    copy.ItemCameraFOVDefault = GunHold.HipItemFov(original.ItemCameraFOVDefault, rules);
                }, 0, _sightLookFov);
        }

        // Measures once, after the gun has settled at the hip, whether the arms reach the hand
        // targets, and pulls an unreachable left hand back along the gun.
        private void ReadReach(FirstPersonItemHolder holder)
        {
            if (_reachRead) return;
            var arms = holder.FPSArms;
            // Any frame without arms, away from the hip state, or while aiming restarts the settle
            // timer. For example, at the hip from game time 20.0 s, the measurement happens at
            // 21.5 s or later, unless an aim at 21.0 s sets the start back.
            if (arms == null || holder.m_currentState != FPItemStateName.Hip || holder.ItemAimTrigger)
            {
                _hipSince = -1f;
                return;
            }
            var now = ForgeCore.Frame.GameTime;
            if (_hipSince < 0f) _hipSince = now;
            if (now - _hipSince < HipSettleSeconds) return;
            var rules = Rules;
            var origin = holder.transform.position;
            // When either arm is not measurable the timer restarts, so the check is tried again
            // after another full settle.
            if (!Measurable(arms.m_leftHandIK, _leftProxy, _donorLeft) || !Measurable(arms.m_rightHandIK, _rightProxy, _donorGrip))
            {
                _hipSince = -1f;
                return;
            }
            // The flag is set before the checks, so any pull and its log happen once for each
            // mount.
            _reachRead = true;
            CheckReach(arms.m_leftHandIK, _leftProxy, true);
            CheckReach(arms.m_rightHandIK, _rightProxy, false);

            bool Measurable(LimbIK ik, UnityEngine.Transform target, UnityEngine.Transform hand)
            {
                // The shoulder is the first bone of the limb solver. Without it the arm cannot be
                // measured.
                var shoulder = ik == null ? null : ik.solver?.bone1?.transform;
                if (shoulder == null) return false;
                // The donor's own hand is used when there is one, and the holder's origin
                // otherwise. The reach is accepted up to 2% over MaxReach, so with a 0.70 m reach,
                // 0.714 m still passes. The proxy must also sit within 3 m of the holder, so both
                // belong to the same view.
                var reach = hand != null
                    ? Vector3.Distance(shoulder.position, hand.position)
                    : Vector3.Distance(shoulder.position, origin);
                return reach <= rules.MaxReach * 1.02f && Vector3.Distance(target.position, origin) <= SameViewMetres;
            }

            void CheckReach(LimbIK ik, UnityEngine.Transform target, bool pull)
            {
                if (ik == null) return;
                var shoulder = ik.solver?.bone1?.transform;
                if (shoulder == null) return;
                var distance = Vector3.Distance(shoulder.position, target.position);
                // Only a result of GunReach.Out leads to any action.
                if (GunHold.Reach(distance, rules) != GunReach.Out) return;
                // Only the left target is moved, along the muzzle's forward direction, or along
                // the model's forward direction when there is no muzzle socket.
                if (pull)
                {
                    var along = _muzzle != null ? _muzzle.forward : _model.forward;
                    var reached = GunHold.IntoReach(ToNumerics(shoulder.position), ToNumerics(target.position), ToNumerics(along), rules);
                    var shift = new Vector3(reached.X, reached.Y, reached.Z) - target.position;
                    if (shift.sqrMagnitude > 0f)
                    {
                        // The world shift is turned into a holder-local vector, including the
                        // holder's scale, and added to the left target rest. The rotation is kept.
                        // The held result is stored back so that Hold reports the pulled target,
                        // and Follow applies it at once.
                        var localShift = _holderTransform.InverseTransformVector(shift);
                        _leftTargetRest = new GunFrame(_leftTargetRest.Position + new System.Numerics.Vector3(localShift.x, localShift.y, localShift.z), _leftTargetRest.Rotation);
                        var held = _hold;
                        held.Left = _leftTargetRest;
                        _hold = held;
                        Follow();
                        Plugin.Logger.ErrorOnce("visual-grip-pulled-into-reach",
                            "the gun model " + _options.Name + " puts the left hand " + ForgeCore.Log.Num(distance * 100f)
                            + " cm from the shoulder at the hip; the mount pulls it back " + ForgeCore.Log.Num(shift.magnitude * 100f)
                            + " cm along the gun to the arm's " + ForgeCore.Log.Num(rules.MaxReach * 100f)
                            + " cm (move the model's right grip back if the hand no longer meets it).");
                        // A zero shift falls through to the out-of-reach log below.
                        return;
                    }
                }
                // An unpulled target is only logged. For example, a hand 0.82 m from the shoulder
                // with a 0.70 m reach reads 82 cm, 70 cm, and "come back by 12 cm or more".
                var side = pull ? "left" : "right";
                Plugin.Logger.ErrorOnce("visual-grip-out-of-reach",
                    "the gun model " + _options.Name + " puts the " + side + " hand " + ForgeCore.Log.Num(distance * 100f)
                    + " cm from the shoulder at the hip; the arm reaches " + ForgeCore.Log.Num(rules.MaxReach * 100f)
                    + " cm. Its " + side + " grip point has to come back by " + ForgeCore.Log.Num((distance - rules.MaxReach) * 100f)
                    + " cm or more (the hand stays where the arm ends).");
            }

            static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.x, value.y, value.z);
        }

        // The donor's animators keep running while its renderers are hidden.
        private void KeepDonorAnimating()
        {
            // Inactive animators are included. Repeated calls from Refresh record nothing twice,
            // because an animator already switched to AlwaysAnimate is not added again.
            foreach (var animator in _holder.GetComponentsInChildren<Animator>(true))
            {
                if (animator.transform.IsChildOf(_model)) continue;
                if (_magazine != null && animator.transform.IsChildOf(_magazine)) continue;
                if (animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                    _animators.Add((animator, animator.cullingMode));
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
        }

        private void HideDonor()
        {
            // Renderers in the model and in the model's magazine are exempt, and everything else
            // under the holder is hidden into _hidden.
            Models.HideRenderers(_holderTransform,
                (Renderer renderer) => renderer.transform.IsChildOf(_model)
                    || _magazine != null && renderer.transform.IsChildOf(_magazine),
                _hidden);
        }

        private void ShowDonor(List<Exception> failures)
        {
            // Each animator is restored through its own Attempt, and collected ones are skipped.
            // The list is then cleared, so a second call does not restore anything again.
            Attempt(() => Models.ShowRenderers(_hidden), failures);
            foreach (var (animator, mode) in _animators)
            {
                if (animator != null && !animator.WasCollected)
                    Attempt(() => animator.cullingMode = mode, failures);
            }
            _animators.Clear();
        }

        private void RefreshView()
        {
            // Nothing happens while the layer is unchanged. The Viewed callback receives a short
            // note of the layer, the in-hand flag and whether a magazine is present.
            var layer = FirstPerson ? FirstPersonLayer : _worldLayer;
            if (_viewLayer == layer) return;
            Models.SetLayer(_model, layer);
            _options.Viewed?.Invoke("layer=" + layer + " inHand=" + _inHand + " magazine=" + (_magazine != null));
            if (_magazine != null) Models.SetLayer(_magazine, layer);
            _options.ApplyView?.Invoke(_model, _magazine, layer);
            // Without ApplyView the mount applies surfaces to the whole model. With ApplyView it
            // applies them only when there is a sight part, and then only to the sight.
            if (_options.ApplyView == null || _sightPart != null) ApplySurfaces(layer == FirstPersonLayer);
            _viewLayer = layer;
        }

        private void ApplySurfaces(bool firstPerson)
        {
            // The surfaces are built once and reused until FollowNode clears them. The magazine
            // entry may be null when the model has none.
            _surfaces ??= _options.ApplyView != null
                ? HeldSurfaces.Of(new[] { _sightPart })
                : HeldSurfaces.Of(new[] { _model, _magazine });
            _surfaces.Show(firstPerson);
        }

        private void Bind()
        {
            // Capture with this mount swaps the proxies back, so the snapshot holds the game's own
            // nodes. On success it becomes _native, which later Capture and Release calls map back
            // to.
            var current = Capture(_holder, this);
            try
            {
                BindChecked(current);
                _native = current;
            }
            catch (Exception original)
            {
                var failures = new List<Exception>();
                if (current.WritesAttempted) RestoreBindings(_holder, current, failures);
                if (failures.Count == 0) throw;
                failures.Insert(0, original);
                throw new AggregateException("The gun model binding failed and its rollback was incomplete.", failures);
            }
        }

        public void Release()
        {
            var failures = new List<Exception>();
            // The mount is unregistered first, so it is gone from both tables even if later steps
            // fail. The ByHolder entry is removed only while it still maps to this mount, because
            // a newer mount may own that holder.
            All.Remove(this);
            if (ByHolder.TryGetValue(_holderPointer, out var mapped) && ReferenceEquals(mapped, this))
                ByHolder.Remove(_holderPointer);
            _heldItem = IntPtr.Zero;
            _held = null;
            if (_holder != null && !_holder.WasCollected)
            {
                // The snapshot maps proxies back to the game's nodes. The Released callback gets
                // the weapon's pointer before the references are written back and the donor is
                // shown.
                var snapshot = Capture(_holder, this);
                if (snapshot.Weapon != null)
                    Attempt(() => _options.Released?.Invoke(snapshot.Weapon.Pointer), failures);
                RestoreBindings(_holder, snapshot, failures);
                ShowDonor(failures);
            }
            else
            {
                // With the holder gone, only the synced left arm target is put back, from the
                // bindings captured at the last bind.
                RestoreSyncTarget(_native, failures);
            }
            DestroyProxy(_rightProxy, failures);
            DestroyProxy(_leftProxy, failures);
            if (_magazineObject != null && !_magazineObject.WasCollected)
            {
                // An adopted prefab's magazine goes back under its model and is never destroyed.
                if (_options.Adopt) Attempt(() => _magazine.SetParent(_model, true), failures);
                else Attempt(() => UnityEngine.Object.Destroy(_magazineObject), failures);
            }
            if (_modelObject != null && !_modelObject.WasCollected)
            {
                Attempt(() => _modelObject.SetActive(false), failures);
                if (!_options.Adopt)
                {
                    Attempt(() => _model.SetParent(null, true), failures);
                    Attempt(() => UnityEngine.Object.Destroy(_modelObject), failures);
                }
            }
            // Release never throws. Only the first failure is logged, once under its key.
            if (failures.Count != 0)
                Plugin.Logger.ErrorOnce("visual-could-not-fully-take-gun-model",
                    "ForgeVisual could not fully take the gun model " + _options.Name + " off: " + failures[0]);
        }

        private static void Prune()
        {
            // The loop runs backwards because Release removes the mount from All.
            for (var i = All.Count - 1; i >= 0; i--)
            {
                if (!All[i].Alive) All[i].Release();
            }
        }

        internal static void TickAll()
        {
            // Part mounts are ticked first, even when there are no gun mounts.
            GunPartMount.TickAll();
            if (All.Count == 0) return;
            Prune();
            for (var i = 0; i < All.Count; i++)
            {
                var mount = All[i];
                // The model must be active in the hierarchy, and both donor hand nodes must still
                // exist on the Unity side.
                if (!mount._modelObject.activeInHierarchy || mount._donorGrip == null || mount._donorLeft == null) continue;
                // A mount whose owner reports first person is skipped by this tick.
                if (mount._owner != null && mount._owner.IsFirstPerson) continue;
                mount.Follow();
            }
        }

        // A model that lost its look turns its own on again. A live mount may have been released
        // since the hook was queued.
        private static void LookAgain(GearPartHolder parts)
        {
            // Both kinds of mount on the holder are refreshed. Failures are logged once under the
            // same key as a failed Mounting handler.
            try
            {
                Of(parts)?.Refresh();
                GunPartMount.Of(parts)?.Refresh();
            }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("visual-gun-look-failed",
                "could not look at a gun model again: " + ex); }
        }

        private void Say(string line)
        {
            try
            {
                // A throwing Viewed callback costs only a log line, so a note never breaks the
                // caller.
                _options.Viewed?.Invoke(line);
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("visual-gun-view-note-failed", "ForgeVisual gun view note failed: " + ex.Message);
            }
        }

        private static string Local(UnityEngine.Transform holder, UnityEngine.Transform part)
        {
            // This formats the part's position in the holder's local space.
            var local = holder.InverseTransformPoint(part.position);
            return ForgeCore.Log.Pos(local.x, local.y, local.z);
        }

        private static void Drop()
        {
            // The held mount is taken out first, so a second Drop does nothing. The view is
            // refreshed only while the mount is still alive.
            var mount = _held;
            _held = null;
            if (mount == null || !mount._inHand) return;
            mount._inHand = false;
            mount._boundFirstPerson = false;
            if (mount.Alive) mount.RefreshView();
        }

        // Reseats the model, the hand targets, the magazine and the followers from the donor's nodes.
        private void Follow()
        {
            var holder = _holderTransform;
            // The model and the right proxy follow the grip alone. The left proxy also takes the
            // donor left node's own move through FollowHand.
            var grip = Frame(holder, _donorGrip);
            var left = Frame(holder, _donorLeft);
            ApplyFrame(holder, _model, GunPose.Follow(in _gripRest, in grip, in _modelRest));
            ApplyFrame(holder, _rightProxy, GunPose.Follow(in _gripRest, in grip, in _rightTargetRest));
            ApplyFrame(holder, _leftProxy, GunPose.FollowHand(in _gripRest, in grip, in _leftRest, in left, in _leftTargetRest));
            if (_magazineObject != null && !_magazineObject.WasCollected)
                ApplyFrame(holder, _magazine, Carried(in grip, _donorMagazine, in _magazineNodeRest, in _magazineRest));
            foreach (var (part, node, nodeRest, partRest) in _followers)
            {
                if (part != null)
                    ApplyFrame(holder, part, Carried(in grip, node, in nodeRest, in partRest));
            }
        }

        private GunFrame Carried(in GunFrame grip, UnityEngine.Transform node, in GunFrame nodeRest, in GunFrame partRest)
        {
            // A node that is gone leaves the part following the grip only.
            if (node == null) return GunPose.Follow(in _gripRest, in grip, in partRest);
            var nodeNow = Frame(_holderTransform, node);
            return GunPose.FollowHand(in _gripRest, in grip, in nodeRest, in nodeNow, in partRest);
        }

        // Scales and places the model under the holder so its grips meet the donor's hands.
        private static GunHoldResult Seat(UnityEngine.Transform pivot, UnityEngine.Transform native, GunNodes nodes,
            GunSockets sockets, GunGripEntry grip, GunMountOptions options, GunHoldRules rules)
        {
            var nativeScale = native.lossyScale;
            // This cancels the holder's world scale so the model is measured at its own size. For
            // example, a holder lossy scale of (2, 2, 2) gives the pivot a local scale of 0.5 on
            // each axis, which is a world scale of 1.
            var unscaled = new Vector3(Models.SafeInverse(nativeScale.x), Models.SafeInverse(nativeScale.y), Models.SafeInverse(nativeScale.z));
            pivot.localScale = unscaled;
            pivot.localPosition = Vector3.zero;
            var toNative = Quaternion.Inverse(native.rotation);
            var measured = Models.NativeBounds(pivot, null, out var bounds);
            // Drawn bounds are merged into the measured ones, or stand alone when nothing could be
            // measured. Only when neither exists does the method throw.
            if (options.DrawnBounds.HasValue)
            {
                var drawn = options.DrawnBounds.GetValueOrDefault();
                if (measured) bounds.Encapsulate(drawn);
                else bounds = drawn;
                measured = true;
            }
            if (!measured)
                throw new InvalidDataException("The gun model " + options.Name + " has no mesh to measure.");
            // The front is expressed in the model's own axes, and the length is the extent of the
            // bounds along it. With Front at identity the length is size.z. With the front halfway
            // between x and z it is about 0.707 times (size.x + size.z).
            var front = Quaternion.Inverse(options.Front) * Vector3.forward;
            var size = bounds.size;
            var length = Mathf.Abs(front.x) * size.x + Mathf.Abs(front.y) * size.y + Mathf.Abs(front.z) * size.z;
            // The donor hand points and rotations are taken relative to the holder transform,
            // which is passed in as native.
            var nativeRight = PointOf(nodes.RightHand);
            var nativeRightRotation = RotationOf(nodes.RightHand);
            var nativeLeft = PointOf(nodes.LeftHand);
            var nativeLeftRotation = RotationOf(nodes.LeftHand);
            var modelRight = GripOf(sockets.RightHand);
            // A model without its own left grip gets one derived by GunHold.LeftGrip from its
            // right grip and the donor's two hands.
            var modelLeft = sockets.LeftHand != null
                ? GripOf(sockets.LeftHand)
                : GunHold.LeftGrip(modelRight, nativeRight, nativeRightRotation, nativeLeft, nativeLeftRotation, rules);
            var input = new GunHoldInput
            {
                NativeRight = nativeRight,
                NativeRightRotation = nativeRightRotation,
                NativeLeft = nativeLeft,
                NativeLeftRotation = nativeLeftRotation,
                NativeMuzzle = nodes.Muzzle != null ? PointOf(nodes.Muzzle) : null,
                NativeSight = nodes.Sight != null ? PointOf(nodes.Sight) : null,
                ModelRight = modelRight,
                ModelLeft = modelLeft,
                ModelMuzzle = sockets.Muzzle != null ? PointOf(sockets.Muzzle) : null,
                ModelSight = sockets.Sight != null ? PointOf(sockets.Sight) : null,
                ModelLength = length,
                RightAdjust = grip?.Right ?? default,
                LeftAdjust = grip?.Left ?? default,
            };
            // The muzzle and sight are optional inputs, and a missing grip-table row gives default
            // adjustments.
            var hold = GunHold.Solve(input, rules);
            // The solved scale multiplies the unscaled base, and the origin is applied in
            // holder-local space.
            pivot.localScale = unscaled * hold.Scale;
            pivot.localPosition = new Vector3(hold.Origin.X, hold.Origin.Y, hold.Origin.Z);
            // An out-of-range length is only logged, and the model keeps its size. For example, a
            // LengthMin of 0.6 m with a ShownScale of 1.2 suggests building the model from 50 cm.
            if (!GunHold.LengthInRange(hold.ShownLength, rules))
                Plugin.Logger.ErrorOnce("visual-gun-size-out-of-range",
                    "the gun model " + options.Name + " is shown " + ForgeCore.Log.Num(hold.ShownLength * 100f)
                    + " cm long; the game's own guns are " + ForgeCore.Log.Num(rules.LengthMin * 100f) + "-"
                    + ForgeCore.Log.Num(rules.LengthMax * 100f) + " cm. Build the model at "
                    + ForgeCore.Log.Num(rules.LengthMin / rules.ShownScale * 100f) + "-"
                    + ForgeCore.Log.Num(rules.LengthMax / rules.ShownScale * 100f) + " cm (it keeps its size).");
            return hold;

            System.Numerics.Vector3 PointOf(UnityEngine.Transform node)
            {
                // The point is given in the holder's local space, including its scale.
                var point = native.InverseTransformPoint(node.position);
                return new System.Numerics.Vector3(point.x, point.y, point.z);
            }

            System.Numerics.Quaternion RotationOf(UnityEngine.Transform node)
            {
                // The rotation is given relative to the holder's rotation.
                var rotation = toNative * node.rotation;
                return new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w);
            }

            GunGrip GripOf(UnityEngine.Transform socket)
            {
                // A missing socket gives the origin with no rotation.
                if (socket == null) return new GunGrip(System.Numerics.Vector3.Zero, default(System.Numerics.Quaternion?));
                var turn = Quaternion.Inverse(pivot.rotation) * socket.rotation;
                var point = PointOf(socket);
                // A socket turned less than 0.5° from the model's pivot counts as unturned and
                // brings no rotation.
                return new GunGrip(point, Quaternion.Angle(turn, Quaternion.identity) > 0.5f
                    ? RotationOf(socket)
                    : default(System.Numerics.Quaternion?));
            }
        }

        internal static PlayerSyncIK WieldedSyncIK(ItemEquippable weapon)
        {
            // The result is non-null only when the weapon's owner has an inventory, that inventory
            // wields this weapon, and the owner has a synced IK with a left arm solver.
            var owner = weapon != null ? weapon.Owner : null;
            var syncIK = owner != null ? owner.SyncIK : null;
            if (owner == null || owner.Inventory == null || owner.Inventory.WieldedItem != weapon
                || syncIK == null || syncIK.m_leftArmSolver is null)
                return null;
            return syncIK;
        }

        private static bool IsProxy(UnityEngine.Transform node, UnityEngine.Transform proxy)
        {
            // Native pointers are compared, so two managed wrappers of one object match. A null
            // node gives false, and proxy must not be null.
            return node is not null && node.Pointer == proxy.Pointer;
        }

        // What the holder, the weapon and the synced arm point at now, with this mount's own nodes
        // swapped back for the ones they stand in for.
        private static Bindings Capture(Gear.GearPartHolder holder, GunMount mount)
        {
            var weapon = ForgeCore.Gear.ItemOf(holder);
            var bindings = new Bindings
            {
                Right = holder.m_aRightHand,
                Left = holder.m_aLeftHand,
                Muzzle = holder.m_aMuzzle,
                Sight = holder.m_aSightLook,
                Shell = holder.m_aShellEject,
                Flashlight = holder.m_aFlashlight,
                Weapon = weapon,
                WeaponRight = weapon != null ? weapon.m_rightHandGripAlign : null,
                WeaponLeft = weapon != null ? weapon.m_leftHandGripAlign : null,
                WeaponMuzzle = weapon != null ? weapon.MuzzleAlign : null,
                WeaponSight = weapon != null ? weapon.SightLookAlign : null,
            };
            // The synced left target is recorded only when the weapon is the one being wielded.
            bindings.SyncIK = WieldedSyncIK(weapon);
            if (bindings.SyncIK != null) bindings.SyncLeftTarget = bindings.SyncIK.m_leftArmSolver.target;
            if (mount != null)
            {
                bindings.SyncProxy = mount._leftProxy;
                var native = mount._native;
                // The right hand maps back to the current donor grip, the left to the bound-time
                // left node, and the synced target to the current donor left node. Sockets map
                // back only when the mount has them.
                if (IsProxy(bindings.Right, mount._rightProxy)) bindings.Right = mount._donorGrip;
                if (IsProxy(bindings.Left, mount._leftProxy)) bindings.Left = native.Left;
                if (mount._muzzle != null && bindings.Muzzle == mount._muzzle) bindings.Muzzle = native.Muzzle;
                if (mount._sight != null && bindings.Sight == mount._sight) bindings.Sight = native.Sight;
                if (mount._shell != null && bindings.Shell == mount._shell) bindings.Shell = native.Shell;
                if (mount._flashlight != null && bindings.Flashlight == mount._flashlight) bindings.Flashlight = native.Flashlight;
                if (IsProxy(bindings.WeaponRight, mount._rightProxy)) bindings.WeaponRight = native.WeaponRight;
                if (IsProxy(bindings.WeaponLeft, mount._leftProxy)) bindings.WeaponLeft = native.WeaponLeft;
                if (mount._muzzle != null && bindings.WeaponMuzzle == mount._muzzle) bindings.WeaponMuzzle = native.WeaponMuzzle;
                if (mount._sight != null && bindings.WeaponSight == mount._sight) bindings.WeaponSight = native.WeaponSight;
                if (IsProxy(bindings.SyncLeftTarget, mount._leftProxy)) bindings.SyncLeftTarget = mount._donorLeft;
            }
            return bindings;
        }

        /// <summary>
        /// The failure is collected instead of thrown, so the rollback and Release steps that
        /// follow still run.
        /// </summary>
        private static void Attempt(Action action, List<Exception> failures)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        private static UnityEngine.Transform Live(UnityEngine.Transform value)
        {
            // Unity's overloaded != treats a destroyed object as null, so a destroyed transform is
            // written back as a plain null.
            return value != null ? value : null;
        }

        private static void RestoreSyncTarget(Bindings snapshot, List<Exception> failures)
        {
            // The target is put back only when the synced arm still points at this proxy, so a
            // target set by someone else is left alone.
            if (snapshot.SyncIK == null || snapshot.SyncProxy is null) return;
            Attempt(() =>
            {
                if (snapshot.SyncIK.m_leftArmSolver is not null
                    && IsProxy(snapshot.SyncIK.m_leftArmSolver.target, snapshot.SyncProxy))
                    snapshot.SyncIK.SetLeftArmTarget(Live(snapshot.SyncLeftTarget));
            }, failures);
        }

        private static void RestoreBindings(Gear.GearPartHolder holder, Bindings snapshot, List<Exception> failures)
        {
            if (holder != null)
            {
                // Every reference is written in its own Attempt, so one failed write does not stop
                // the others.
                Attempt(() => holder.m_aRightHand = Live(snapshot.Right), failures);
                Attempt(() => holder.m_aLeftHand = Live(snapshot.Left), failures);
                Attempt(() => holder.m_aMuzzle = Live(snapshot.Muzzle), failures);
                Attempt(() => holder.m_aSightLook = Live(snapshot.Sight), failures);
                Attempt(() => holder.m_aShellEject = Live(snapshot.Shell), failures);
                Attempt(() => holder.m_aFlashlight = Live(snapshot.Flashlight), failures);
            }
            var weapon = snapshot.Weapon;
            if (weapon != null)
            {
                Attempt(() => weapon.m_rightHandGripAlign = Live(snapshot.WeaponRight), failures);
                Attempt(() => weapon.m_leftHandGripAlign = Live(snapshot.WeaponLeft), failures);
                Attempt(() => weapon.MuzzleAlign = Live(snapshot.WeaponMuzzle), failures);
                Attempt(() => weapon.SightLookAlign = Live(snapshot.WeaponSight), failures);
                // This takes off the worn hold settings that ApplyHold put on the weapon.
                Attempt(() => HeldSettings.Restore(weapon), failures);
            }
            RestoreSyncTarget(snapshot, failures);
        }

        internal static GunFrame Frame(UnityEngine.Transform holder, UnityEngine.Transform part)
        {
            // The position includes the holder's scale and the rotation is relative to the holder.
            // ApplyFrame is the inverse, so applying a part's own Frame leaves the part where it
            // is.
            var position = holder.InverseTransformPoint(part.position);
            var rotation = Quaternion.Inverse(holder.rotation) * part.rotation;
            return new GunFrame(new System.Numerics.Vector3(position.x, position.y, position.z),
                new System.Numerics.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w));
        }

        internal static void ApplyFrame(UnityEngine.Transform holder, UnityEngine.Transform part, in GunFrame frame)
        {
            var position = frame.Position;
            var rotation = frame.Rotation;
            part.position = holder.TransformPoint(new Vector3(position.X, position.Y, position.Z));
            part.rotation = holder.rotation * new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
        }

        // Where the grip table says a socket belongs: a new node under the root when the model has
        // none, the model's own node otherwise. A node that draws is refused.
        internal static UnityEngine.Transform PlaceSocket(UnityEngine.Transform root, UnityEngine.Transform socket,
            string socketName, System.Numerics.Vector3? point, string name)
        {
            // Without a point, the socket is returned untouched, even if it is null.
            if (!point.HasValue) return socket;
            var at = point.GetValueOrDefault();
            if (socket == null)
            {
                socket = new GameObject(socketName).transform;
                socket.SetParent(root, false);
                socket.localRotation = Quaternion.identity;
            }
            else if (socket.GetComponent<Renderer>() != null)
            {
                throw new InvalidDataException("The grip point of " + name + " names " + socket.name + ", which is a drawn part, not a socket.");
            }
            // The point is read in the root's local space, so it is given in the model's own
            // units.
            socket.position = root.TransformPoint(new Vector3(at.X, at.Y, at.Z));
            return socket;
        }

        private static UnityEngine.Transform CreateProxy(UnityEngine.Transform holder, string name)
        {
            var proxy = new GameObject(name);
            try
            {
                // If parenting throws, the new object is destroyed before the exception is
                // rethrown, so no proxy is left behind.
                proxy.transform.SetParent(holder, false);
                return proxy.transform;
            }
            catch
            {
                UnityEngine.Object.Destroy(proxy);
                throw;
            }
        }

        private static void DestroyProxy(UnityEngine.Transform proxy, List<Exception> failures)
        {
            // A proxy that is already gone needs nothing. Otherwise deactivating, unparenting and
            // destroying are each attempted separately.
            if (proxy == null || proxy.WasCollected) return;
            var instance = proxy.gameObject;
            Attempt(() => instance.SetActive(false), failures);
            Attempt(() => proxy.SetParent(null, true), failures);
            Attempt(() => UnityEngine.Object.Destroy(instance), failures);
        }

        /// <summary>
        /// The list serves iteration and pruning. The dictionary is keyed by the holder's native
        /// pointer, so any managed wrapper of the same holder finds its mount.
        /// </summary>
        private static readonly List<GunMount> All = new();
        private static readonly Dictionary<nint, GunMount> ByHolder = new();

        /// <summary>
        /// This is a snapshot of every reference the mount rewrites. WritesAttempted tells rollback
        /// whether any of those references may already have been changed.
        /// </summary>
        private sealed class Bindings
        {
            internal UnityEngine.Transform Right;
            internal UnityEngine.Transform Left;
            internal UnityEngine.Transform Muzzle;
            internal UnityEngine.Transform Sight;
            internal UnityEngine.Transform Shell;
            internal UnityEngine.Transform Flashlight;
            internal ItemEquippable Weapon;
            internal UnityEngine.Transform WeaponRight;
            internal UnityEngine.Transform WeaponLeft;
            internal UnityEngine.Transform WeaponMuzzle;
            internal UnityEngine.Transform WeaponSight;
            internal PlayerSyncIK SyncIK;
            internal UnityEngine.Transform SyncLeftTarget;
            internal UnityEngine.Transform SyncProxy;
            internal bool WritesAttempted;
        }
    }
}

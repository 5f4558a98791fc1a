/*
 * Launches whatever a spin-thrown body hits, lifts the local player's rig on request, shows
 * notifications, and tears down the mod's state when a level unloads or the mod shuts down; it
 * also declares the collections and small state classes the rest of the partial class works
 * through. TryApplySpinThrownImpact resolves the hit collider to a target: the local rig and the
 * thrower's own hierarchy are ignored, a remote networked player gets a lift message through
 * TimeStopPublicBridge, and an NPC has its rigidbodies given a velocity directly.
 * ApplyLocalSpinImpactLift applies a lift of a given height and direction to the local physics
 * rig. Both launch paths turn a height into an upward speed with HeightToVerticalSpeed.
 * OnLevelUnloaded and OnDeinitializeMelon call largely the same clear and restore helpers, and
 * shutdown adds a few more of its own.
 */
using System;
using System.Collections.Generic;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using MelonLoader;
using UnityEngine;

namespace TimeStopPublic
{
    public sealed partial class TimeStopPublicMod : MelonMod
    {
        /// <summary>
        /// Returns true when the hit was handled, either by sending a lift message to a remote
        /// player or by launching at least one NPC rigidbody. Returns false for a self-hit, a hit
        /// on the local rig, a collider with no NPC parts, or an NPC whose bodies are all
        /// kinematic. npcHeight and playerHeight are target heights, and each is clamped separately
        /// below.
        /// </summary>
        internal bool TryApplySpinThrownImpact(Rigidbody sourceBody, Collision collision, float npcHeight, float playerHeight)
        {
            // A null collision gives a null collider here, so it falls into the early false return
            // instead of throwing.
            Collider hitCollider = collision?.collider;
            if (sourceBody == null || hitCollider == null)
            {
                return false;
            }

            // The thrower's root is its MarrowEntity if it has one, otherwise just the body's own
            // transform. A hit on anything under that root is the thrown object touching itself
            // and is ignored.
            MarrowEntity sourceEntity = sourceBody.GetComponentInParent<MarrowEntity>();
            Transform sourceRoot = sourceEntity != null ? sourceEntity.transform : sourceBody.transform;
            if (hitCollider.transform == sourceBody.transform || hitCollider.transform.IsChildOf(sourceRoot))
            {
                return false;
            }

            RigManager hitRig = hitCollider.GetComponentInParent<RigManager>();
            if (hitRig != null)
            {
                // Hitting the local player's own rig returns false at once, so it never reaches
                // the NPC search below.
                if (hitRig == BoneLib.Player.RigManager)
                {
                    return false;
                }

                // Only a player this client does not own is handled here. The lift is sent as a
                // message to be applied on that player's side, not set on its bodies locally. A
                // rig that is not a remote networked player falls through to the NPC search.
                if (NetworkPlayerManager.TryGetPlayer(hitRig, out NetworkPlayer networkPlayer) && networkPlayer != null && !networkPlayer.NetworkEntity.IsOwner)
                {
                    // Uses the thrower's travel direction when its speed is above 0.1
                    // (sqrMagnitude 0.01), and falls back to straight up for a near-still body.
                    Vector3 direction = sourceBody.velocity.sqrMagnitude > 0.01f ? sourceBody.velocity.normalized : Vector3.up;
                    // Player lift height is clamped to the range 0.25 to MaximumSpinSetting before
                    // it is sent.
                    TimeStopPublicBridge.SendSpinImpactLift(networkPlayer.PlayerID.SmallID, Mathf.Clamp(playerHeight, 0.25f, MaximumSpinSetting), direction);
                    return true;
                }
            }

            // The PuppetMaster is looked up among the collider's parents first. If none is found,
            // the search moves to the TriggerRefProxy's root and its children, including inactive
            // ones.
            TriggerRefProxy triggerRef = hitCollider.GetComponentInParent<TriggerRefProxy>();
            PuppetMaster puppet = hitCollider.GetComponentInParent<PuppetMaster>();
            AIBrain brain = hitCollider.GetComponentInParent<AIBrain>();
            if (puppet == null && triggerRef != null && triggerRef.root != null)
            {
                puppet = triggerRef.root.GetComponentInChildren<PuppetMaster>(true);
            }

            // Only colliders under a PuppetMaster or an AIBrain count as NPCs. Anything else, such
            // as plain props, is left alone.
            if (puppet == null && brain == null)
            {
                return false;
            }

            // The puppet's transform is preferred over the brain's as the root whose rigidbodies
            // get launched.
            Transform targetRoot = puppet != null ? puppet.transform : brain.transform;
            // The NPC height floor is 0.5, twice the 0.25 floor used for players.
            float verticalSpeed = HeightToVerticalSpeed(Mathf.Clamp(npcHeight, 0.5f, MaximumSpinSetting));
            // The sideways push is the thrower's velocity with its vertical part removed, capped
            // at 4.5. For example, a velocity of (6, 2, 8) projects to (6, 0, 8), which has
            // magnitude 10 and is scaled to (2.7, 0, 3.6).
            Vector3 horizontal = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(sourceBody.velocity, Vector3.up), 4.5f);
            // The set holds instance IDs, so each body is launched at most once, and its count
            // becomes the return value.
            HashSet<int> launched = new HashSet<int>();
            foreach (Rigidbody body in targetRoot.GetComponentsInChildren<Rigidbody>(true))
            {
                // Kinematic bodies are skipped and not counted, so an NPC made up only of
                // kinematic bodies gives false.
                if (body == null || body.isKinematic || !launched.Add(body.GetInstanceID()))
                {
                    continue;
                }

                // Every body gets the same velocity, so the whole ragdoll moves together instead
                // of being pulled apart.
                body.velocity = horizontal + Vector3.up * verticalSpeed;
                // Waking the body makes a sleeping rigidbody act on the new velocity.
                body.WakeUp();
            }

            return launched.Count > 0;
        }

        /// <summary>
        /// Uses v = sqrt(2·g·h), the upward launch speed that rises to height h under gravity g.
        /// Gravity's size is floored at 1 and height at 0, so the square root never gets a negative
        /// input. With gravity -9.81 and h = 2, the speed is sqrt(39.24), about 6.26.
        /// </summary>
        private static float HeightToVerticalSpeed(float height)
        {
            return Mathf.Sqrt(2f * Mathf.Max(1f, Mathf.Abs(Physics.gravity.y)) * Mathf.Max(0f, height));
        }

        /// <summary>
        /// Does nothing when there is no local physics rig. Otherwise every non-kinematic body of
        /// the rig gets the same lift velocity, the same way the NPC launch works.
        /// </summary>
        private void ApplyLocalSpinImpactLift(float height, Vector3 direction)
        {
            if (BoneLib.Player.PhysicsRig == null)
            {
                return;
            }

            // Uses the same 0.25 floor as the sending side, so a height arriving out of range is
            // clamped again here.
            float verticalSpeed = HeightToVerticalSpeed(Mathf.Clamp(height, 0.25f, MaximumSpinSetting));
            Vector3 horizontal = Vector3.ProjectOnPlane(direction, Vector3.up);
            // A direction with a clear ground component becomes a fixed 2-unit sideways push
            // whatever its length. A nearly vertical one, such as Vector3.up, keeps its tiny or
            // zero remainder, which gives an almost straight-up lift.
            if (horizontal.sqrMagnitude > 0.001f)
            {
                horizontal = horizontal.normalized * 2f;
            }

            HashSet<int> launched = new HashSet<int>();
            foreach (Rigidbody body in BoneLib.Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null || body.isKinematic || !launched.Add(body.GetInstanceID()))
                {
                    continue;
                }

                body.velocity = horizontal + Vector3.up * verticalSpeed;
                body.WakeUp();
            }
        }

        /// <summary>
        /// Sends a BoneLib popup with a white title and message that shows for 1.5 seconds.
        /// </summary>
        private static void Notify(string title, string message, NotificationType type)
        {
            Notifier.Send(new Notification
            {
                Title = new NotificationText { Text = title, Color = Color.white },
                Message = new NotificationText { Text = message, Color = Color.white },
                ShowTitleOnPopup = true,
                PopupLength = 1.5f,
                Type = type
            });
        }

        /// <summary>
        /// Resets per-level state so nothing frozen, ghosted, hidden or glowing from the old level
        /// carries into the next one.
        /// </summary>
        private void OnLevelUnloaded()
        {
            ClearPlayerHealthIndicators();
            ClearPropControl();
            ClearHealEffects();
            ClearNaosuGlows();
            ClearPendingPrivatePlayerImpulse();
            CancelPublicSpin(true);
            ResetPublicSpinTapSequence();
            EndLocalSpin();
            // Remote stops and authenticated controller senders are dropped with the level, so
            // they have to be received again afterward.
            _stops.Clear();
            _authenticatedControllerSenders.Clear();
            // The scheduled punch is passed to the restore helper before the field is nulled.
            // Reversing these two lines would pass null and leave its ghosted collisions
            // unrestored.
            RestoreSuperPunchCollisionGhost(_scheduledSuperPunch);
            _scheduledSuperPunch = null;
            RestoreAllTimedSuperPunchCollisions();
            // Clears the private owner time-stop flag along with the other per-level state.
            _privateOwnerTimeStopped = false;
            RestoreAll();
            RestoreRemoteCounterGhost();
            RestoreRemoteCounterVanish();
            ClearRemoteSuperPunchGlows();
            ClearSpinGlows();
        }

        /// <summary>
        /// Runs on mod shutdown. Beyond the level-unload cleanup it restores paused bullets, shuts
        /// down network continuity and destroys the volume object. It does not clear _stops or
        /// reset the spin tap sequence.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            ClearPlayerHealthIndicators();
            RestorePausedBullets();
            ShutdownNetworkContinuity();
            ClearPropControl();
            ClearHealEffects();
            ClearNaosuGlows();
            ClearPendingPrivatePlayerImpulse();
            CancelPublicSpin(true);
            EndLocalSpin();
            RestoreSuperPunchCollisionGhost(_scheduledSuperPunch);
            _scheduledSuperPunch = null;
            RestoreAllTimedSuperPunchCollisions();
            _authenticatedControllerSenders.Clear();
            RestoreAll();
            RestoreRemoteCounterGhost();
            RestoreRemoteCounterVanish();
            ClearRemoteSuperPunchGlows();
            ClearSpinGlows();
            // The volume object is destroyed only if it exists, so shutdown works even if it was
            // never created.
            if (_volumeObject != null)
            {
                UnityEngine.Object.Destroy(_volumeObject);
            }
        }

        private readonly List<GameObject> _expiredAbilityAuras = new List<GameObject>();
        private readonly Dictionary<int, HealAura> _healAuras = new Dictionary<int, HealAura>();
        private readonly Dictionary<byte, HealHands> _healHands = new Dictionary<byte, HealHands>();
        private readonly Dictionary<byte, float> _lastHealReceived = new Dictionary<byte, float>();
        private readonly Dictionary<byte, float> _lastHealStrikeReceived = new Dictionary<byte, float>();
        private readonly List<int> _expiredHealAuras = new List<int>();
        private readonly List<byte> _expiredHealHands = new List<byte>();
        private readonly Dictionary<int, PendingLocalHeal> _pendingLocalHealing = new Dictionary<int, PendingLocalHeal>();
        private readonly List<int> _readyLocalHealing = new List<int>();
        /// <summary>
        /// Keyed by NetworkEntity, so each networked NPC has at most one pending heal amount.
        /// </summary>
        private readonly Dictionary<NetworkEntity, float> _pendingNpcHealing = new Dictionary<NetworkEntity, float>();
        private readonly List<NetworkEntity> _readyNpcHealing = new List<NetworkEntity>();
        private readonly Dictionary<int, MassSpinHighlight> _massSpinHighlights = new Dictionary<int, MassSpinHighlight>();
        private readonly Dictionary<byte, MassSpinHandHighlight> _massSpinHandHighlights = new Dictionary<byte, MassSpinHandHighlight>();
        private readonly Dictionary<byte, NaosuPresentation> _naosuGlows = new Dictionary<byte, NaosuPresentation>();
        private readonly List<byte> _expiredNaosuGlows = new List<byte>();
        private readonly List<NaosuPresentation> _naosuAuraTails = new List<NaosuPresentation>();
        private readonly List<int> _deadNpcSettings = new List<int>();
        /// <summary>
        /// The key combines a sender byte, an action and a ushort, so one sender can hold one
        /// pending effect for each action and ushort pair at the same time.
        /// </summary>
        private readonly Dictionary<(byte, TimeStopPublicAction, ushort), PendingAuraEffect> _pendingAuraEffects = new Dictionary<(byte, TimeStopPublicAction, ushort), PendingAuraEffect>();
        private readonly List<(byte, TimeStopPublicAction, ushort)> _readyAuraEffects = new List<(byte, TimeStopPublicAction, ushort)>();
        private readonly HashSet<byte> _rejectedAuraSenders = new HashSet<byte>();
        /// <summary>
        /// Indicators are keyed by NetworkPlayer. The seen set and gone list next to it hold
        /// players by the same key.
        /// </summary>
        private readonly Dictionary<NetworkPlayer, PlayerHealthIndicator> _playerHealthIndicators = new Dictionary<NetworkPlayer, PlayerHealthIndicator>();
        private readonly HashSet<NetworkPlayer> _healthPlayersSeen = new HashSet<NetworkPlayer>();
        private readonly List<NetworkPlayer> _healthPlayersGone = new List<NetworkPlayer>();
        private readonly Dictionary<ushort, PropLease> _propLeases = new Dictionary<ushort, PropLease>();
        private readonly List<ushort> _expiredPropLeases = new List<ushort>();
        private readonly Dictionary<int, PropRecovery> _propRecovery = new Dictionary<int, PropRecovery>();
        private readonly List<int> _finishedPropRecovery = new List<int>();
        private readonly Dictionary<byte, float> _publicHealCues = new Dictionary<byte, float>();
        private readonly Dictionary<byte, float> _publicHealStrikeClock = new Dictionary<byte, float>();
        /// <summary>
        /// Paused bullets are keyed by int. OnDeinitializeMelon restores them, but level unload
        /// does not.
        /// </summary>
        private readonly Dictionary<int, RemoteBulletSnapshot> _pausedBullets = new Dictionary<int, RemoteBulletSnapshot>();
        /// <summary>
        /// Holds at most one RemoteStop per byte key.
        /// </summary>
        private readonly Dictionary<byte, RemoteStop> _stops = new Dictionary<byte, RemoteStop>();
        private readonly HashSet<byte> _authenticatedControllerSenders = new HashSet<byte>();
        /// <summary>
        /// Body and animator states are keyed by int, so each key maps to a single saved state.
        /// </summary>
        private readonly Dictionary<int, BodyState> _bodies = new Dictionary<int, BodyState>();
        private readonly Dictionary<int, AnimatorState> _animators = new Dictionary<int, AnimatorState>();
        private readonly List<CollisionPair> _ghostPairs = new List<CollisionPair>();
        private readonly List<Grip> _ghostDisabledGrips = new List<Grip>();
        /// <summary>
        /// Starts at -1, below any non-negative time value.
        /// </summary>
        private float _ghostUntil = -1f;
        private readonly List<Renderer> _vanishedRenderers = new List<Renderer>();
        /// <summary>
        /// Kept in step with _vanishedRenderers, one bool per renderer.
        /// </summary>
        private readonly List<bool> _vanishedRendererStates = new List<bool>();
        private float _vanishUntil = -1f;
        /// <summary>
        /// Starts at byte.MaxValue, the largest value a byte key can take.
        /// </summary>
        private byte _vanishSender = byte.MaxValue;
        private float _nextVanishRefresh = -1f;
        private readonly Dictionary<byte, GameObject> _remoteSuperPunchGlows = new Dictionary<byte, GameObject>();
        private readonly Dictionary<byte, GameObject> _remoteSpinGlows = new Dictionary<byte, GameObject>();
        private readonly List<TimedCollisionRestore> _timedSuperPunchCollisions = new List<TimedCollisionRestore>();
        private readonly List<PublicSpinBodyState> _publicSpinBodies = new List<PublicSpinBodyState>();
        private readonly List<AnimatorState> _publicSpinAnimators = new List<AnimatorState>();
        private readonly List<CollisionPair> _publicSpinIgnoredCollisions = new List<CollisionPair>();
        private readonly List<PublicSpinReturnState> _publicSpinReturns = new List<PublicSpinReturnState>();
        /// <summary>
        /// Both tap times start at -10, well before a clock that starts at zero.
        /// </summary>
        private float _lastPublicSpinRightTap = -10f;
        private float _lastPublicSpinLeftTap = -10f;
        private float _publicSpinArmedUntil = -1f;

        /// <summary>
        /// These static dictionaries are shared by every instance of the mod class. Neither
        /// teardown method in this file clears them directly.
        /// </summary>
        private static readonly Dictionary<GameObject, List<AuraBodyFollow>> AuraBodies = new Dictionary<GameObject, List<AuraBodyFollow>>();
        private static readonly Dictionary<GameObject, float> AuraDeadlines = new Dictionary<GameObject, float>();
        private static readonly Dictionary<GameObject, List<AuraVisualFollow>> AuraVisuals = new Dictionary<GameObject, List<AuraVisualFollow>>();
        private static readonly Dictionary<GameObject, NativeAura> NativeAuras = new Dictionary<GameObject, NativeAura>();
        /// <summary>
        /// Static and keyed by int, so saved NPC motion settings are shared across instances like
        /// the aura maps above.
        /// </summary>
        private static readonly Dictionary<int, LivingNpcMotion> LivingNpcSettings = new Dictionary<int, LivingNpcMotion>();

        /// <summary>
        /// Pairs a rigidbody with an offset and a rotation.
        /// </summary>
        private sealed class AuraBodyFollow
        {
            public Rigidbody Body;
            public Vector3 Offset;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Same layout as AuraBodyFollow, but for a plain Transform.
        /// </summary>
        private sealed class AuraVisualFollow
        {
            public Transform Transform;
            public Vector3 Offset;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Holds a heal aura's objects together with its timing and spawn flags.
        /// </summary>
        private sealed class HealAura
        {
            public GameObject Root;
            public GameObject Aura;
            public Transform Anchor;
            public float Expires;
            public float NextSpawn;
            public int SpawnGeneration;
            public bool Ending;
            public bool AuraSpawned;
            public bool AuraSpawnPending;
        }

        private sealed class HealHands
        {
            public float Expires;
            public Transform Left;
            public Transform Right;
            public readonly List<NaosuHighlight> Highlights = new List<NaosuHighlight>();
            public readonly List<GameObject> Halos = new List<GameObject>();
            public readonly List<Material> Materials = new List<Material>();
        }

        /// <summary>
        /// Pairs a target component with a heal amount.
        /// </summary>
        private sealed class PendingLocalHeal
        {
            public Component Target;
            public float Amount;
        }

        /// <summary>
        /// Renderers and OriginalBlocks are separate parallel lists.
        /// </summary>
        private sealed class MassSpinHighlight
        {
            public GameObject Root;
            public GameObject Light;
            public float ExpiresAt;
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<MaterialPropertyBlock> OriginalBlocks = new List<MaterialPropertyBlock>();
        }

        private sealed class MassSpinHandHighlight
        {
            public GameObject Glow;
            public float ExpiresAt;
        }

        /// <summary>
        /// Renderers and Originals are parallel lists like the ones in MassSpinHighlight.
        /// </summary>
        private sealed class NaosuHighlight
        {
            public GameObject Root;
            public GameObject Light;
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<MaterialPropertyBlock> Originals = new List<MaterialPropertyBlock>();
        }

        /// <summary>
        /// Holds a prop highlight, a hand highlight, a halo and an aura, plus timing and spawn
        /// flags like HealAura's.
        /// </summary>
        private sealed class NaosuPresentation
        {
            public float ExpiresAt;
            public bool Left;
            public NaosuHighlight Prop;
            public NaosuHighlight Hand;
            public GameObject Halo;
            public Material HaloMaterial;
            public GameObject Aura;
            public Transform AuraAnchor;
            public bool Ending;
            public float NextAuraSpawn;
            public int AuraGeneration;
            public bool AuraSpawned;
            public bool AuraSpawnPending;
        }

        /// <summary>
        /// Pairs a NetworkEntity with an EntityPose and a next-pose time.
        /// </summary>
        private sealed class NativeAura
        {
            public NetworkEntity Entity;
            public EntityPose Pose;
            public float NextPose;
        }

        /// <summary>
        /// Holds a puppet together with its spring, damper, muscle and mapping weights,
        /// joint-anchor flag and nav mental state.
        /// </summary>
        private sealed class LivingNpcMotion
        {
            public PuppetMaster Puppet;
            public float Spring;
            public float Damper;
            public float MuscleWeight;
            public float MappingWeight;
            public bool JointAnchors;
            public BehaviourBaseNav.MentalState Mental;
        }

        /// <summary>
        /// The sender is also stored in the value, alongside the data and an expiry time.
        /// </summary>
        private sealed class PendingAuraEffect
        {
            public byte Sender;
            public TimeStopPublicData Data;
            public float Expires;
        }

        private sealed class PlayerHealthIndicator
        {
            public GameObject Root;
            public Transform Fill;
            public Renderer FillRenderer;
            public Material FillMaterial;
            public TextMesh Text;
            public TextMesh DeltaText;
            public Transform Change;
            public Renderer ChangeRenderer;
            public bool Valid;
            public float Actual;
            public float Displayed;
            public float From;
            public float ChangedAt;
            public int Delta;
        }

        /// <summary>
        /// Ties a networked prop to an owner byte, a platform ulong, an expiry and whether a lock
        /// was acquired.
        /// </summary>
        private sealed class PropLease
        {
            public NetworkEntity Entity;
            public byte Owner;
            public ulong Platform;
            public float Expires;
            public bool AcquiredLock;
        }

        /// <summary>
        /// Stores a rigidbody's kinematic, gravity, constraint and drag settings along with an
        /// expiry.
        /// </summary>
        private sealed class PropRecovery
        {
            public Rigidbody Body;
            public bool Kinematic;
            public bool Gravity;
            public RigidbodyConstraints Constraints;
            public float Drag;
            public float Expires;
        }

        /// <summary>
        /// Stores a projectile's direction, rotation and speed.
        /// </summary>
        private sealed class RemoteBulletSnapshot
        {
            public Projectile Projectile;
            public Vector3 Direction;
            public Quaternion Rotation;
            public float Speed;
        }

        /// <summary>
        /// Stores a rigidbody's kinematic flag, constraints and both velocities.
        /// </summary>
        private sealed class BodyState
        {
            public Rigidbody Body;
            public bool Kinematic;
            public RigidbodyConstraints Constraints;
            public Vector3 Velocity;
            public Vector3 AngularVelocity;
        }

        private sealed class AnimatorState
        {
            public Animator Animator;
            public float Speed;
        }

        /// <summary>
        /// Holds a stop's action, its center and radius, a target and initiator byte, and several
        /// times.
        /// </summary>
        private sealed class RemoteStop
        {
            public TimeStopPublicAction Action;
            public Vector3 Center;
            public float Radius;
            public byte Target;
            public float EndsAt;
            public float FreezeLocalAt;
            public float StartedAt;
            public float WaveOutDuration;
            public byte Initiator;
        }

        /// <summary>
        /// Holds its own list of collision pairs, separate from the instance-wide ghost pair lists.
        /// </summary>
        private sealed class ScheduledSuperPunch
        {
            public float ExecuteAt;
            public float CollisionRestoreAt;
            public Vector3 Direction;
            public float Speed;
            public byte Attacker;
            public readonly List<CollisionPair> GhostPairs = new List<CollisionPair>();
        }

        /// <summary>
        /// Holds one local collider and one remote collider.
        /// </summary>
        private sealed class CollisionPair
        {
            public Collider Local;
            public Collider Remote;
        }

        /// <summary>
        /// Pairs a collision pair with the time it is to be restored.
        /// </summary>
        private sealed class TimedCollisionRestore
        {
            public CollisionPair Pair;
            public float RestoreAt;
        }

        /// <summary>
        /// ContactAt starts at -1, and the lists start empty for each new instance.
        /// </summary>
        private sealed class LocalSpinState
        {
            public byte Attacker;
            public Vector3 HandCenter;
            public Vector3 PlayerOffset;
            public float SafetyEndsAt;
            public float ReleasedAt;
            public bool Released;
            public bool HasContact;
            public RigManager.BodyState OriginalBodyState;
            public float ContactAt = -1f;
            public readonly List<SpinRagdollContactRelay> ContactRelays = new List<SpinRagdollContactRelay>();
            public readonly List<BodyState> Bodies = new List<BodyState>();
            public readonly List<AnimatorState> Animators = new List<AnimatorState>();
        }

        /// <summary>
        /// Like BodyState, but also stores the original maximum angular velocity.
        /// </summary>
        private sealed class PublicSpinBodyState
        {
            public Rigidbody Body;
            public bool OriginalKinematic;
            public RigidbodyConstraints OriginalConstraints;
            public Vector3 Velocity;
            public Vector3 AngularVelocity;
            public float OriginalMaxAngularVelocity;
        }

        /// <summary>
        /// Keeps IgnoredPropCollisions as a list and IgnoredPropCollisionKeys as a ulong set, so a
        /// membership check does not need to scan the list.
        /// </summary>
        private sealed class PublicSpinReturnState
        {
            public bool LeftHand;
            public NetworkEntity Entity;
            public float NextOwnership;
            public GameObject Root;
            public GameObject GrabObject;
            public Rigidbody Body;
            public float ReturnAt;
            public float ExpiresAt;
            public bool Homing;
            public bool OriginalUseGravity;
            public float OriginalDrag;
            public float NextPropCollisionScan;
            public float NextDetachAt;
            public bool RequireGrabRelease;
            public Collider[] ReturningColliders;
            public readonly List<CollisionPair> IgnoredPropCollisions = new List<CollisionPair>();
            public readonly HashSet<ulong> IgnoredPropCollisionKeys = new HashSet<ulong>();
        }

        /// <summary>
        /// The two target kinds are given the explicit values 0 and 1.
        /// </summary>
        private enum PublicSpinTargetKind
        {
            Prop = 0,
            Npc = 1,
        }
    }
}

/*
 * Handles incoming heal messages, healing deferred during a time stop, and the aura and hand-glow
 * effects that show healing. ReceiveHealEffect sorts each message by action: hand glows go to
 * SetHealHands, player heals change the local Player_Health directly, and prop heals look up a
 * networked entity and go to SetHealProp. SetHealProp keeps one HealAura per object instance ID
 * and asks TrySpawnHealAura for an aura. PrepareFollowingAura then detaches that aura and pins it
 * to the object, and FollowAbilityAuras and MoveFollowingAura keep it in place. UpdateHealEffects
 * and ExpireAbilityAuras remove entries once their deadlines pass, using the shared AuraDeadlines,
 * AuraBodies and AuraVisuals tables.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.VFX;
using LabFusion.Entities;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TimeStopPublic;

public sealed partial class TimeStopPublicMod : MelonMod
{
    /// <summary>
    /// Makes the "applied local player healing" message log only once; ClearHealEffects sets it
    /// back to false.
    /// </summary>
    private bool _loggedPlayerHealing;
    /// <summary>
    /// Next realtime at which the heal-receipt HP line may be logged; each log pushes it 2 seconds
    /// ahead.
    /// </summary>
    private float _nextHealReceiptDiagnostic;
    /// <summary>
    /// Set when a heal reaches a dead local player while a time stop runs; the revive waits and is
    /// not applied here.
    /// </summary>
    private Player_Health _pendingPlayerRevive;
    /// <summary>
    /// Heal amount saved for the deferred revive, summed across messages and capped at 100000.
    /// </summary>
    private float _pendingPlayerReviveAmount;
    private float _nextMassSpinGlowCleanup;
    /// <summary>
    /// When a prop message's Initiator equals this value, SetHealProp is called with spawnAura
    /// false, so no local aura is created for that message.
    /// </summary>
    internal const byte NativeAuraTransport = 172;
    private float _nextNetworkMaintenance;
    private float _nextNpcMotionScan;
    private float _nextAuraResolution;
    private MelonPreferences_Entry<bool> _playerHealthBarsEnabled;
    private float _nextHealthBarSample;
    private Font _healthBarFont;
    private AudioClip _counterSound;
    private AudioClip _dashSound;
    private AudioClip _healingSound;
    private AudioClip _healReturnSound;
    private Vector3 _pendingPrivateVelocity;
    private Vector3 _pendingPrivateDelta;
    private bool _hasPendingPrivateVelocity;
    private float _nextPropRecovery;
    private float _nextStopPresentationWarning;
    private static bool _privateAbilityOwner;
    private static bool _privateOwnerTimeStopped;
    internal static bool HealOnlyClient;
    private bool _localPlayerFrozenByStop;
    private Vector3 _localPlayerFreezeAnchor;
    private float _nextScan;
    private GameObject _volumeObject;
    private Volume _volume;
    private const float ForeignAreaGraceDuration = 2f;
    private const float DefaultWaveTravelDuration = 0.5f;
    private const float SuperPunchCollisionGhostDuration = 10f;
    private const float SuperPunchPlayerTeleportDistance = 500f;
    private const float SuperPunchPlayerTeleportDepth = 500f;
    private const float PublicSpinTapWindow = 0.55f;
    private const float PublicSpinAngularAcceleration = 900f;
    private const float PublicSpinPhysicsAngularLimit = 1000000f;
    private const float PublicSpinNpcImpactHeight = 4f;
    private const float PublicSpinPlayerImpactHeight = 1.5f;
    private const float MaximumTimeStopRadius = 99f;
    private const float MaximumSpinSetting = 99f;
    private const float MaximumPublicSpinThrowSpeed = 40f;
    private const float MaximumPublicSpinHomingSpeed = 40f;
    private const float SpinRagdollContactGetUpDelay = 1.5f;
    private ScheduledSuperPunch _scheduledSuperPunch;
    private GameObject _localSpinGlow;
    private AudioClip _dodgeSound;
    private AudioClip _privateStopSound;
    private AudioClip _privateResumeTokiSound;
    private AudioClip _privateResumeZeroSound;
    private AudioClip _spinStartSound;
    private AudioClip _spinFlyingSound;
    private AudioClip _spinHomingSound;
    private MelonPreferences_Category _publicPreferences;
    private MelonPreferences_Entry<bool> _publicSpinEnabled;
    private MelonPreferences_Entry<float> _publicSpinArmTimeout;
    private MelonPreferences_Entry<float> _publicSpinHomingDelay;
    private MelonPreferences_Entry<float> _publicSpinHomingSpeed;
    private MelonPreferences_Entry<float> _publicSpinThrowSpeed;
    private MelonPreferences_Entry<float> _publicSpinNpcThrowSpeed;
    private LocalSpinState _localSpin;
    private int _publicSpinRightTapCount;
    private int _publicSpinLeftTapCount;
    private bool _publicSpinLeft;
    private bool _publicSpinArmed;
    private bool _publicSpinActive;
    private bool _publicSpinVirtualHold;
    private PublicSpinTargetKind _publicSpinKind;
    private GameObject _publicSpinHeldObject;
    private Transform _publicSpinRoot;
    private Rigidbody _publicSpinPrimaryBody;
    private Vector3 _publicSpinAnchorLocalPosition;
    private float _publicSpinAngularSpeedDegrees;

    /// <summary>
    /// Gathers the expired keys into a reused list first, so RetireAbilityAura never runs while
    /// AuraDeadlines is being enumerated. Keys whose Unity object was destroyed compare equal to
    /// null and are retired along with those past their deadline.
    /// </summary>
    private void ExpireAbilityAuras()
    {
        _expiredAbilityAuras.Clear();
        foreach (var entry in AuraDeadlines)
        {
            if (entry.Key == null || AbilityAuraPolicy.Expired(Time.realtimeSinceStartup, entry.Value))
                _expiredAbilityAuras.Add(entry.Key);
        }
        foreach (var aura in _expiredAbilityAuras)
            RetireAbilityAura(aura);
    }

    /// <summary>
    /// Clears every HealAura and glow reference to this aura before despawning it, so no state
    /// keeps pointing at a despawned object and later Aura != null checks treat it as gone.
    /// </summary>
    internal void RetireAbilityAura(GameObject aura)
    {
        foreach (var naosu in _naosuGlows.Values)
        {
            if (naosu.Aura == aura)
                naosu.Aura = null;
        }
        foreach (var naosu in _naosuAuraTails)
        {
            if (naosu.Aura == aura)
                naosu.Aura = null;
        }
        foreach (var state in _healAuras.Values)
        {
            if (state.Aura == aura)
                state.Aura = null;
        }
        DespawnAbilityAura(aura);
    }

    internal static bool IsAbilityAura(GameObject root)
        => root != null && AuraBodies.ContainsKey(root);

    /// <summary>
    /// Picks the transform an aura should sit on. It tries the first MarrowEntity body that has a
    /// rigidbody, then any child Rigidbody (inactive ones included), then the root transform. A
    /// null root gives null.
    /// </summary>
    private static Transform ResolveAuraAnchor(GameObject root)
    {
        if (root == null)
            return null;
        var entity = root.GetComponent<MarrowEntity>();
        if (entity?.Bodies != null)
        {
            foreach (var body in entity.Bodies)
            {
                if (body != null && body.HasRigidbody && body._rigidbody != null)
                    return body._rigidbody.transform;
            }
        }
        return root.GetComponentInChildren<Rigidbody>(true)?.transform ?? root.transform;
    }

    private static void PrepareFollowingAura(GameObject aura, Transform anchor)
    {
        if (aura == null || anchor == null)
            return;
        // An anchor that is the aura itself or lies inside it would make the aura chase itself, so
        // it is rejected before any state is recorded.
        if (anchor == aura.transform || anchor.IsChildOf(aura.transform))
            return;
        AuraDeadlines[aura] = AbilityAuraPolicy.Deadline(Time.realtimeSinceStartup);
        (aura.GetComponent<AbilityAuraLifetime>() ?? aura.AddComponent<AbilityAuraLifetime>()).Arm();
        // Detaches the aura while keeping its world pose, so parent motion no longer moves it and
        // MoveFollowingAura places it explicitly.
        aura.transform.SetParent(null, true);
        aura.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
        // Despawn delays and timed-destroy components are turned off, so the aura lasts until the
        // AuraDeadlines deadline instead of its built-in lifetime.
        foreach (var delay in aura.GetComponentsInChildren<DespawnDelay>(true))
        {
            delay.secondsUntilDisable = float.MaxValue;
            delay.enabled = false;
        }
        foreach (var timer in aura.GetComponentsInChildren<SimpleTimeDestroy>(true))
        {
            timer.StopAllCoroutines();
            timer.CancelInvoke();
            timer.enabled = false;
        }
        foreach (var collider in aura.GetComponentsInChildren<Collider>(true))
        {
            if (collider != null)
                collider.enabled = false;
        }
        // A HashSet merges the rigidbodies found under the aura with those listed on its
        // MarrowEntity, so a body found both ways is followed once.
        var followedBodies = new HashSet<Rigidbody>(aura.GetComponentsInChildren<Rigidbody>(true));
        var entity = aura.GetComponent<MarrowEntity>();
        if (entity?.Bodies != null)
        {
            foreach (var body in entity.Bodies)
            {
                if (body != null && body.HasRigidbody && body._rigidbody != null)
                    followedBodies.Add(body._rigidbody);
            }
        }
        var follows = new List<AuraBodyFollow>();
        foreach (var body in followedBodies)
        {
            if (body == null)
                continue;
            // Offset and Rotation are stored relative to the aura's transform. For example, a body
            // at aura-local (0, 1, 0) is later put back one unit along the anchor's up axis.
            follows.Add(new AuraBodyFollow
            {
                Body = body,
                Offset = aura.transform.InverseTransformPoint(body.position),
                Rotation = Quaternion.Inverse(aura.transform.rotation) * body.rotation
            });
            // Kinematic, gravity-free bodies with disabled colliders can be moved each frame
            // without physics pushing them away or hitting anything.
            body.isKinematic = true;
            body.useGravity = false;
            foreach (var collider in body.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                    collider.enabled = false;
            }
        }
        AuraBodies[aura] = follows;

        var visuals = new List<AuraVisualFollow>();
        foreach (var visual in aura.GetComponentsInChildren<VFX_AuraHighlight>(true))
        {
            visual.pingpong = false;
            visual.canHighlight = true;
            var flare = visual.fx_flare?.transform;
            var haze = visual.fx_haze?.transform;
            var particles = visual.fx_particles?.transform;
            foreach (var child in new[] { flare, haze, particles })
            {
                // Only effect transforms outside the aura's hierarchy are tracked; children
                // already move with the aura when it is repositioned.
                if (child == null || child == aura.transform || child.IsChildOf(aura.transform))
                    continue;
                visuals.Add(new AuraVisualFollow
                {
                    Transform = child,
                    Offset = aura.transform.InverseTransformPoint(child.position),
                    Rotation = Quaternion.Inverse(aura.transform.rotation) * child.rotation
                });
            }
        }
        AuraVisuals[aura] = visuals;
        foreach (var particles in aura.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Each system is stopped and cleared, moved to local simulation space so emitted
            // particles travel with the aura, set to loop so it stays visible until the deadline,
            // and then restarted.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.loop = true;
            particles.Play(true);
        }
    }

    /// <summary>
    /// Resolves the anchor again on every call, so the aura follows whichever body
    /// ResolveAuraAnchor picks now. It snaps the aura to the anchor and then places each tracked
    /// body and effect from its stored offset.
    /// </summary>
    private static void MoveFollowingAura(GameObject aura, GameObject root)
    {
        if (aura == null || root == null)
            return;
        var anchor = ResolveAuraAnchor(root);
        if (anchor == null)
            return;
        aura.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
        if (AuraBodies.TryGetValue(aura, out var follows))
        {
            foreach (var follow in follows)
            {
                if (follow.Body != null)
                {
                    follow.Body.position = aura.transform.TransformPoint(follow.Offset);
                    // The aura's rotation was just set to the anchor's, so anchor.rotation *
                    // follow.Rotation restores each body's original rotation relative to the aura.
                    follow.Body.rotation = anchor.rotation * follow.Rotation;
                    // Setting the transform as well as the Rigidbody pose makes the move visible
                    // right away, without waiting for the physics step to sync the transform.
                    follow.Body.transform.SetPositionAndRotation(follow.Body.position, follow.Body.rotation);
                }
            }
        }
        if (AuraVisuals.TryGetValue(aura, out var visuals))
        {
            foreach (var visual in visuals)
            {
                if (visual.Transform != null)
                    visual.Transform.SetPositionAndRotation(aura.transform.TransformPoint(visual.Offset), anchor.rotation * visual.Rotation);
            }
        }
        // The pose is passed on only after the aura, bodies and effects have all been placed for
        // this frame.
        PublishNativeAuraPose(aura);
    }

    /// <summary>
    /// Heal auras are moved only while both the aura and its target root still exist; a missing one
    /// is left to the expiry sweeps.
    /// </summary>
    private void FollowAbilityAuras()
    {
        foreach (var naosu in _naosuGlows.Values)
            FollowNaosuAura(naosu);
        foreach (var naosu in _naosuAuraTails)
            FollowNaosuAura(naosu);
        foreach (var state in _healAuras.Values)
        {
            if (state.Aura != null && state.Root != null)
                MoveFollowingAura(state.Aura, state.Root);
        }
    }

    /// <summary>
    /// Uses the generic message fields by action. Duration &gt; 0 means on. For HealPlayer,
    /// MoveDuration picks the channel: 0 is a fractional heal and 1 is a strike, and any other
    /// value is dropped. Radius carries the amount for HealPlayer and a whole-number entity ID for
    /// prop heals.
    /// </summary>
    internal void ReceiveHealEffect(byte sender, TimeStopPublicData data)
    {
        if (data.Action == TimeStopPublicAction.HealHands)
        {
            SetHealHands(sender, data.Duration > 0f);
            return;
        }
        if (data.Action == TimeStopPublicAction.HealPlayer)
        {
            // A strike carries an absolute amount of up to 100000. A normal heal carries a
            // fraction of max health of at most about 0.1; for example, Radius 0.1 on a 100-max
            // player gives 10 HP.
            bool strike = data.MoveDuration == 1f;
            if (data.MoveDuration != 0f && !strike)
                return;
            if (data.TargetPlayer != PlayerIDManager.LocalSmallID
                || BoneLib.Player.RigManager == null
                || float.IsNaN(data.Radius)
                || float.IsInfinity(data.Radius)
                || data.Radius <= 0f
                || data.Radius > (strike ? 100000f : 0.10001f))
                return;
            float now = Time.realtimeSinceStartup;
            var lastByChannel = strike ? _lastHealStrikeReceived : _lastHealReceived;
            // Each sender gets its own 0.08-second rate limit per channel, so a strike does not
            // block a normal heal from the same sender.
            if (lastByChannel.TryGetValue(sender, out var lastHeal) && now - lastHeal < 0.08f)
                return;
            var health = BoneLib.Player.RigManager.health?.TryCast<Player_Health>()
                ?? BoneLib.Player.RigManager.GetComponentInChildren<Player_Health>(true);
            if (health == null || !float.IsFinite(health.max_Health) || health.max_Health <= 0f)
                return;
            bool dead = !health.alive || health.curr_Health <= 0f || health.isInstaDying;
            // The timestamp is recorded before the dead check, so heals that are deferred to a
            // revive also count toward the rate limit.
            lastByChannel[sender] = now;
            // A dead player is not revived during a time stop; the amount is converted to HP,
            // added to _pendingPlayerReviveAmount and capped at 100000.
            if (dead && AnyTimeStopRunning())
            {
                _pendingPlayerRevive = health;
                _pendingPlayerReviveAmount = Mathf.Min(
                    100000f,
                    _pendingPlayerReviveAmount + (strike ? data.Radius : health.max_Health * data.Radius));
                return;
            }
            ReviveHealedLocalPlayer(health);
            float before = health.curr_Health;
            // The result comes from HealingMath.FromHit with the amount in HP and a factor of 1.
            // The vignette reset and the one-time log below run only when health actually went up.
            health.curr_Health = HealingMath.FromHit(
                health.curr_Health,
                health.max_Health,
                strike ? data.Radius : health.max_Health * data.Radius,
                1f);
            if (health.curr_Health > before)
                health.ResetVigMaterial();
            if (now >= _nextHealReceiptDiagnostic)
            {
                _nextHealReceiptDiagnostic = now + 2f;
                LoggerInstance.Msg($"Heal receiver HP: {before:0.##} -> {health.curr_Health:0.##} / {health.max_Health:0.##}.");
            }
            if (health.curr_Health > before && !_loggedPlayerHealing)
            {
                LoggerInstance.Msg("Heal receiver applied local player healing.");
                _loggedPlayerHealing = true;
            }
            return;
        }
        // Prop messages must carry a whole number from 0 to 65535 in Radius, because it is cast to
        // a ushort entity ID.
        if (float.IsNaN(data.Radius) || data.Radius < 0f || data.Radius > ushort.MaxValue || data.Radius != Mathf.Floor(data.Radius))
            return;
        var root = NetworkEntityManager.IDManager.RegisteredEntities
            .GetEntity((ushort)data.Radius)?.GetExtender<NetworkProp>()?.MarrowEntity?.gameObject;
        if (root == null)
        {
            // If the entity is not registered yet, the message is queued so it can be applied once
            // the entity appears.
            QueueAuraEffect(sender, data);
            return;
        }
        // Removes any queued copy with the same sender, action and ID, so the queue does not apply
        // it a second time.
        _pendingAuraEffects.Remove((sender, data.Action, (ushort)data.Radius));
        SetHealProp(root, data.Duration > 0f, data.Initiator != NativeAuraTransport);
    }

    /// <summary>
    /// State is keyed by the root's instance ID. Turning a known root on sets a 30-second expiry
    /// and cancels any ending. The first turn-off starts a 5-second ending grace period, and
    /// repeated turn-offs do not extend it. Turning off an unknown root does nothing.
    /// </summary>
    internal void SetHealProp(GameObject root, bool active, bool spawnAura = true)
    {
        if (root == null)
            return;
        int id = root.GetInstanceID();
        if (_healAuras.TryGetValue(id, out var state))
        {
            if (active)
            {
                state.Ending = false;
                state.Expires = Time.realtimeSinceStartup + 30f;
                TrySpawnHealAura(id, state);
            }
            else if (!state.Ending)
            {
                state.Ending = true;
                state.Expires = Time.realtimeSinceStartup + 5f;
            }
            return;
        }
        if (!active)
            return;
        // AuraSpawned starts as the inverse of spawnAura and is passed to
        // AbilityAuraPolicy.CanSpawn, so a caller can register the heal without asking for an
        // aura.
        state = new HealAura
        {
            Root = root,
            Expires = Time.realtimeSinceStartup + 30f,
            AuraSpawned = !spawnAura
        };
        _healAuras[id] = state;
        TrySpawnHealAura(id, state);
    }

    /// <summary>
    /// Attempts are spaced 2 seconds apart and only one may be pending at a time. The spawn is
    /// asynchronous, so the callback re-checks everything before keeping the result.
    /// </summary>
    private void TrySpawnHealAura(int id, HealAura state)
    {
        var root = state.Root;
        if (root == null || state.AuraSpawnPending || !AbilityAuraPolicy.CanSpawn(state.AuraSpawned, state.Ending)
            || state.Aura != null || Time.realtimeSinceStartup < state.NextSpawn)
            return;
        state.NextSpawn = Time.realtimeSinceStartup + 2f;
        // Each attempt takes a new generation number, so a callback from an older attempt no
        // longer matches state.SpawnGeneration and its aura is despawned.
        int generation = ++state.SpawnGeneration;
        state.AuraSpawnPending = true;
        state.Anchor = ResolveAuraAnchor(root);
        SpawnAbilityAura(state.Anchor.position, state.Anchor.rotation, spawned =>
        {
            state.AuraSpawnPending = false;
            // The spawned aura is discarded if this HealAura was removed or replaced, the root was
            // destroyed or deactivated, or the expiry passed while spawning.
            if (!_healAuras.TryGetValue(id, out var current) || !ReferenceEquals(current, state)
                || generation != state.SpawnGeneration || root == null || !root.activeInHierarchy
                || Time.realtimeSinceStartup >= state.Expires)
            {
                DespawnAbilityAura(spawned);
                return;
            }
            state.Aura = spawned;
            if (spawned != null)
                state.AuraSpawned = true;
            // Uses the anchor resolved before spawning, which is also where the aura was first
            // placed.
            PrepareFollowingAura(spawned, state.Anchor);
        });
    }

    /// <summary>
    /// A repeated turn-on for the same two hands, with every halo still alive, only extends the
    /// 3-second expiry. Any other change restores the old glows and builds a new set.
    /// </summary>
    internal void SetHealHands(byte sender, bool active)
    {
        var left = active ? ResolvePlayerHand(sender, true) : null;
        var right = active ? ResolvePlayerHand(sender, false) : null;
        if (_healHands.TryGetValue(sender, out var state))
        {
            if (active && state.Left == left && state.Right == right && state.Halos.Count > 0
                && state.Halos.TrueForAll(halo => halo != null))
            {
                state.Expires = Time.realtimeSinceStartup + 3f;
                return;
            }
            RestoreHealHands(state);
            _healHands.Remove(sender);
        }
        if (!active)
            return;

        state = new HealHands
        {
            Expires = Time.realtimeSinceStartup + 3f,
            Left = left,
            Right = right
        };
        // Each hand is looked up again here; a hand that cannot be found gets no highlight or
        // glow, and the other hand is still handled.
        foreach (bool leftHand in new[] { true, false })
        {
            var hand = ResolvePlayerHand(sender, leftHand);
            if (hand == null)
                continue;
            state.Highlights.Add(CreateNaosuHighlight(hand.gameObject));
            var glow = CreateHandGlow(hand, "Heal Yellow Hand");
            state.Halos.Add(glow);
            // Reading Renderer.material creates an instance of the material for this renderer, so
            // it is kept in Materials and destroyed in RestoreHealHands.
            var material = glow?.GetComponent<Renderer>()?.material;
            if (material != null)
            {
                state.Materials.Add(material);
                // The yellow tint is semi-transparent. _BaseColor is set as well, for shaders that
                // read that property instead of the main color.
                var glowColor = new Color(1f, 0.85f, 0f, 0.52f);
                material.color = glowColor;
                if (material.HasProperty("_BaseColor"))
                    material.SetColor("_BaseColor", glowColor);
            }
            var light = glow?.GetComponent<Light>();
            if (light != null)
                light.color = Color.yellow;
        }
        _healHands[sender] = state;
    }

    /// <summary>
    /// Puts back each highlight and destroys the halo objects and the material instances that
    /// SetHealHands created.
    /// </summary>
    private static void RestoreHealHands(HealHands state)
    {
        foreach (var highlight in state.Highlights)
            RestoreNaosuHighlight(highlight);
        foreach (var halo in state.Halos)
        {
            if (halo != null)
                Object.Destroy(halo);
        }
        foreach (var material in state.Materials)
        {
            if (material != null)
                Object.Destroy(material);
        }
    }

    /// <summary>
    /// A prop aura expires when its root is destroyed, its root becomes inactive, or its Expires
    /// time passes. Hand glows expire 3 seconds after their last refresh unless renewed. Expired
    /// keys are gathered first and removed afterwards, so no dictionary changes during its own
    /// enumeration.
    /// </summary>
    private void UpdateHealEffects()
    {
        float now = Time.realtimeSinceStartup;
        _expiredHealAuras.Clear();
        foreach (var entry in _healAuras)
        {
            if (entry.Value.Root == null || !entry.Value.Root.activeInHierarchy || now >= entry.Value.Expires)
                _expiredHealAuras.Add(entry.Key);
        }
        foreach (int id in _expiredHealAuras)
        {
            DespawnAbilityAura(_healAuras[id].Aura);
            _healAuras.Remove(id);
        }
        _expiredHealHands.Clear();
        foreach (var entry in _healHands)
        {
            if (now >= entry.Value.Expires)
                _expiredHealHands.Add(entry.Key);
        }
        foreach (byte sender in _expiredHealHands)
            SetHealHands(sender, false);
    }

    /// <summary>
    /// Clears deferred healing, all auras, all hand glows, both rate-limit tables and the one-time
    /// log flag, leaving no heal state behind.
    /// </summary>
    private void ClearHealEffects()
    {
        ClearDeferredHealing();
        foreach (var state in _healAuras.Values)
            DespawnAbilityAura(state.Aura);
        _healAuras.Clear();
        foreach (var state in _healHands.Values)
            RestoreHealHands(state);
        _healHands.Clear();
        _lastHealReceived.Clear();
        _loggedPlayerHealing = false;
        _lastHealStrikeReceived.Clear();
    }

    /// <summary>
    /// While a time stop runs, heals are added per target instance ID and capped at 100000 (for
    /// example, 99990 + 20 gives 100000). Otherwise the heal goes right away to the first matching
    /// type: AIBrain, then Enemy_Health, then Marrow Health. A target of any other type is not
    /// healed.
    /// </summary>
    internal void QueueLocalHealing(Component target, float amount)
    {
        if (target == null || !target.gameObject.activeInHierarchy)
            return;
        if (AnyTimeStopRunning())
        {
            int id = target.GetInstanceID();
            if (!_pendingLocalHealing.TryGetValue(id, out var pending))
                _pendingLocalHealing[id] = pending = new PendingLocalHeal { Target = target };
            pending.Amount = Mathf.Min(100000f, pending.Amount + amount);
            return;
        }

        var aiBrain = target.TryCast<AIBrain>();
        if (aiBrain != null)
        {
            ApplyBrainHealing(aiBrain, amount, null);
            return;
        }
        var enemyHealth = target.TryCast<Enemy_Health>();
        if (enemyHealth != null)
        {
            ApplyEnemyHealing(enemyHealth, amount);
            return;
        }
        var rigHealth = target.TryCast<Il2CppSLZ.Marrow.Health>();
        if (rigHealth != null)
        {
            // Looks for the PuppetMaster in parents first and then in children. If none is found,
            // it falls back to the AIBrain's puppetMaster.
            var puppet = rigHealth.GetComponentInParent<PuppetMaster>()
                ?? rigHealth.GetComponentInChildren<PuppetMaster>(true);
            var brain = rigHealth.GetComponentInParent<AIBrain>()
                ?? rigHealth.GetComponentInChildren<AIBrain>(true);
            ApplyNpcHealing(rigHealth, puppet ?? brain?.puppetMaster, brain, amount, null);
        }
    }
}

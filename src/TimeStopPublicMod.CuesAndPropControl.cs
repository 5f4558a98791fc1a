/*
 * Handles incoming ability messages and the per-frame upkeep they leave behind: cue sounds,
 * flashes and avatar afterimages, impulses queued for the local player, short prop-control leases
 * held by remote senders, restoring a prop's physics settings after control ends, contact-checked
 * healing, and expiry of remote time stops. Each Receive method checks a TimeStopPublicData
 * message keyed by the sender's small ID. It then either acts at once or stores state in the
 * shared dictionaries (_propLeases, _propRecovery, _stops, _pausedBullets). The Update methods
 * later drain or renew that state. Leases last 3 seconds after their last refresh, and recovery
 * records last 5 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AudioImportLib;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Grabbables;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using Il2CppStopwatch = Il2CppSystem.Diagnostics.Stopwatch;

namespace TimeStopPublic
{
    public sealed partial class TimeStopPublicMod : MelonMod
    {
        /// <summary>
        /// Destroys every indicator first and only then empties the dictionary, so the values being
        /// iterated are never changed inside the loop.
        /// </summary>
        private void ClearPlayerHealthIndicators()
        {
            foreach (PlayerHealthIndicator indicator in _playerHealthIndicators.Values)
                DestroyPlayerHealthIndicator(indicator);
            _playerHealthIndicators.Clear();
        }

        /// <summary>
        /// Uses the return clip when returning is true, otherwise the healing clip. If that clip
        /// isn't cached yet, the matching loose wav is loaded in a coroutine and then played at the
        /// same position. The callback stores it in the matching field, so later calls play it
        /// directly.
        /// </summary>
        internal void PlayHealingCue(Vector3 position, bool returning)
        {
            AudioClip clip = returning ? _healReturnSound : _healingSound;
            if (clip != null)
            {
                PlaySpatialSound(clip, position, "Healing Sound", 1f, 35f);
                return;
            }
            MelonCoroutines.Start(LoadAndPlayLooseSound(returning ? "heal.wav" : "Healing.wav",
                loaded => { if (returning) _healReturnSound = loaded; else _healingSound = loaded; }, position, "Healing Sound", 1f, 35f));
        }

        /// <summary>
        /// Center carries a velocity for the local player only. A Duration above 0.5 sets an
        /// absolute velocity and drops any queued deltas. Anything else adds to the queued delta,
        /// so two messages of (1,0,0) and (0,2,0) queue (1,2,0) until
        /// ApplyPendingPrivatePlayerImpulse consumes them.
        /// </summary>
        private void ReceivePrivatePlayerImpulse(TimeStopPublicData data)
        {
            if (data.TargetPlayer != PlayerIDManager.LocalSmallID) return;
            Vector3 value = data.Center;
            // Non-finite components are rejected so they never reach a rigidbody velocity.
            if (!float.IsFinite(value.x) || !float.IsFinite(value.y) || !float.IsFinite(value.z)) return;
            if (data.Duration > 0.5f)
            {
                _pendingPrivateVelocity = value;
                _pendingPrivateDelta = Vector3.zero;
                _hasPendingPrivateVelocity = true;
            }
            else
            {
                _pendingPrivateDelta += value;
            }
        }

        /// <summary>
        /// Nothing is pending when there is no absolute velocity and the delta is shorter than 0.01
        /// (its squared length is below 0.0001). While the local player is frozen or has no physics
        /// rig, the impulse stays queued for a later call.
        /// </summary>
        private void ApplyPendingPrivatePlayerImpulse()
        {
            if (!_hasPendingPrivateVelocity && _pendingPrivateDelta.sqrMagnitude < 0.0001f) return;
            if (ShouldFreezeLocalPlayer() || Player.PhysicsRig == null) return;
            bool applied = false;
            foreach (Rigidbody body in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null || body.isKinematic) continue;
                // Each non-kinematic body gets either the queued absolute velocity or its own
                // current velocity, plus the queued delta.
                body.velocity = (_hasPendingPrivateVelocity ? _pendingPrivateVelocity : body.velocity) + _pendingPrivateDelta;
                body.WakeUp();
                applied = true;
            }
            // The queue is cleared only if at least one body took the impulse, so a rig with no
            // usable bodies doesn't lose it.
            if (applied) ClearPendingPrivatePlayerImpulse();
        }

        private void ClearPendingPrivatePlayerImpulse()
        {
            _pendingPrivateVelocity = Vector3.zero;
            _pendingPrivateDelta = Vector3.zero;
            _hasPendingPrivateVelocity = false;
        }

        /// <summary>
        /// TargetPlayer selects the cue here: 6 is healing, 7 is heal return, 4 is the impact
        /// flash, 0 is counter, 1 is dash and 2 is the void punch. Healing and flash return early,
        /// so only the other cues, including values that play nothing, reach the sender flash check
        /// at the end.
        /// </summary>
        private void ReceivePrivateAbilityCue(byte sender, TimeStopPublicData data)
        {
            if (data.TargetPlayer == 6 || data.TargetPlayer == 7)
            { PlayHealingCue(data.Center, data.TargetPlayer == 7); return; }
            else if (data.TargetPlayer == 4) { SpawnImpactFlash(data.Center); return; }
            else if (data.TargetPlayer == 0)
            {
                if (_counterSound != null) PlaySpatialSound(_counterSound, data.Center, "Counter Sound", 2f, 65f);
                else MelonCoroutines.Start(LoadAndPlayLooseSound("counter.wav", clip => _counterSound = clip, data.Center, "Counter Sound", 2f, 65f));
            }
            else if (data.TargetPlayer == 1)
            {
                if (_dashSound != null) PlaySpatialSound(_dashSound, data.Center, "Dash Sound", 1.35f, 65f);
                else MelonCoroutines.Start(LoadAndPlayLooseSound("dash.wav", clip => _dashSound = clip, data.Center, "Dash Sound", 1.35f, 65f));
            }
            else if (data.TargetPlayer == 2)
            {
                // Searches every loaded AudioClip for the first name containing "void" together
                // with "projectile" or "energy", ignoring case. If no clip matches, nothing plays.
                // The search runs again on every message.
                foreach (var candidate in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    if (candidate == null || string.IsNullOrEmpty(candidate.name)) continue;
                    string lower = candidate.name.ToLowerInvariant();
                    if (lower.Contains("void") && (lower.Contains("projectile") || lower.Contains("energy")))
                    {
                        PlaySpatialSound(candidate, data.Center, "Void Punch Sound", 1.25f, 65f);
                        break;
                    }
                }
            }
            // Radius above 0.5 acts as a flag to also flash the sender's remote player.
            if (data.Radius > 0.5f) FlashRemotePlayer(sender);
        }

        internal void SpawnImpactFlash(Vector3 position)
        {
            MelonCoroutines.Start(ImpactFlash(position));
        }

        /// <summary>
        /// Runs for 0.25 seconds of real time, so game time scale doesn't affect it. Over that time
        /// the sphere grows from 0.12 to 0.7, its alpha falls from 0.6 to 0 and the light falls
        /// from intensity 2 to 0. At 0.125 seconds the progress is 0.5, giving scale 0.41, alpha
        /// 0.3 and intensity 1.
        /// </summary>
        private static IEnumerator ImpactFlash(Vector3 position)
        {
            // If neither shader is found, nothing is spawned.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) yield break;
            GameObject flash = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            flash.name = "Dash Impact Flash";
            flash.transform.position = position;
            Collider existingCollider = flash.GetComponent<Collider>();
            // The collider is disabled before Destroy because Destroy takes effect later, and the
            // collider would otherwise touch physics in the meantime.
            if (existingCollider != null) { existingCollider.enabled = false; GameObject.Destroy(existingCollider); }
            Material material = new Material(shader);
            Renderer renderer = flash.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Light light = flash.AddComponent<Light>();
            light.color = new Color(.85f,.7f,1f); light.range = 2f;
            float started = Time.realtimeSinceStartup;
            // The finally block removes both the sphere and its own material, even if the
            // coroutine is stopped early.
            try
            {
                while (flash != null && Time.realtimeSinceStartup - started < .25f)
                {
                    float progress = Mathf.Clamp01((Time.realtimeSinceStartup - started) / .25f);
                    flash.transform.localScale = Vector3.one * Mathf.Lerp(.12f, .7f, progress);
                    Color tint = new Color(.85f,.7f,1f,(1f-progress)*.6f);
                    material.color = tint; if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
                    light.intensity = 2f*(1f-progress); yield return null;
                }
            }
            finally
            {
                if (flash != null) GameObject.Destroy(flash);
                if (material != null) GameObject.Destroy(material);
            }
        }

        /// <summary>
        /// Builds a static copy of the sender's avatar, placed so that their head lands on
        /// headPosition. Each part keeps its offset from the real head. With the head at (0,1.7,0),
        /// a hand at (0.3,1.2,0) and headPosition at (5,1.7,0), the hand copy goes to (5.3,1.2,0).
        /// Returns without spawning anything if the sender's rig or head isn't available.
        /// </summary>
        private void SpawnPrivateAfterimage(byte sender, Vector3 headPosition)
        {
            if (!NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer target) || target == null || !target.HasRig || target.RigRefs.Head == null) return;
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            if (shader == null) return;
            Material material = new Material(shader);
            Color tint = new Color(.82f,.94f,1f,.68f);
            material.color = tint;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
            // These settings set up transparent URP rendering: transparent surface, Unity
            // BlendMode SrcAlpha (5) and OneMinusSrcAlpha (10), and no depth writes. Render queue
            // 3000 puts it in the transparent pass.
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface",1f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend",5f);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend",10f);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite",0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.renderQueue = 3000;
            GameObject root = new GameObject("Counter Avatar Afterimage");
            List<Mesh> temporaryMeshes = new List<Mesh>();
            try
            {
                foreach (SkinnedMeshRenderer source in target.RigRefs.RigManager.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (source == null || source.sharedMesh == null) continue;
                    Mesh frozen = new Mesh();
                    // The mesh is recorded before baking, so the fade coroutine destroys it even
                    // if baking throws.
                    temporaryMeshes.Add(frozen);
                    source.BakeMesh(frozen, true);
                    GameObject partObject = new GameObject("Afterimage Mesh");
                    partObject.transform.SetParent(root.transform, false);
                    partObject.transform.position = headPosition + source.transform.position - target.RigRefs.Head.position;
                    partObject.transform.rotation = source.transform.rotation;
                    partObject.transform.localScale = source.transform.lossyScale;
                    partObject.AddComponent<MeshFilter>().sharedMesh = frozen;
                    Renderer renderer = partObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
            catch (Exception e) { LoggerInstance.Warning("Afterimage snapshot: " + e.Message); }
            // The fade starts even after a caught exception, so the parts already built are faded
            // and everything created here is cleaned up.
            MelonCoroutines.Start(FadePrivateAfterimage(root, material, temporaryMeshes, tint));
        }

        /// <summary>
        /// Alpha falls with the square of the remaining time over 1 real second, starting at 0.68.
        /// At 0.5 seconds, 0.68 × 0.5 × 0.5 = 0.17. The loop ends early if the root or material is
        /// destroyed elsewhere.
        /// </summary>
        private static IEnumerator FadePrivateAfterimage(GameObject root, Material material, List<Mesh> meshes, Color tint)
        {
            float started = Time.realtimeSinceStartup;
            try
            {
                while (root != null && material != null && Time.realtimeSinceStartup - started < 1f)
                {
                    float remaining = 1f - Mathf.Clamp01(Time.realtimeSinceStartup - started);
                    tint.a = .68f * remaining * remaining;
                    material.color = tint;
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
                    yield return null;
                }
            }
            finally
            {
                if (root != null) GameObject.Destroy(root);
                if (material != null) GameObject.Destroy(material);
                // Baked meshes are separate assets, so they are destroyed one by one in addition
                // to the root.
                foreach (Mesh mesh in meshes) if (mesh != null) GameObject.Destroy(mesh);
            }
        }

        /// <summary>
        /// Replaces the constraints kept in the frozen-body record, found by instance ID, so a
        /// later restore uses the new values. Bodies with no record are ignored.
        /// </summary>
        internal void RestoreFrozenConstraints(Rigidbody body, RigidbodyConstraints constraints)
        {
            if (body != null && _bodies.TryGetValue(body.GetInstanceID(), out BodyState state)) state.Constraints = constraints;
        }

        /// <summary>
        /// Radius carries the entity ID and Duration the request: above 0 acquires or refreshes, 0
        /// or below releases. A held lease answers only to the same sender with the same platform
        /// ID. A refresh pushes expiry to 3 seconds from now and detaches local hands again.
        /// </summary>
        internal void ReceivePropControl(byte sender, TimeStopPublicData data)
        {
            // Radius must be a whole number from 0 to 65535: 12.0 becomes 12, while 12.5, -1 and
            // NaN are rejected.
            if (float.IsNaN(data.Radius) || data.Radius < 0f || data.Radius > ushort.MaxValue || data.Radius != Mathf.Floor(data.Radius) || float.IsNaN(data.Duration)) return;
            ushort entityID = (ushort)data.Radius;
            PlayerID player = PlayerIDManager.GetPlayerID(sender);
            if (player == null) return;
            if (_propLeases.TryGetValue(entityID, out PropLease existing))
            {
                if (existing.Owner != sender || existing.Platform != player.PlatformID) return;
                if (data.Duration <= 0f) RemovePropLease(entityID);
                else { existing.Expires = Time.realtimeSinceStartup + 3f; DetachControlledPropLocalHands(existing.Entity, sender); }
                return;
            }
            if (data.Duration <= 0f) return;
            NetworkEntity entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entityID);
            // A new lease needs a registered prop that is already owned by the sender's platform
            // ID.
            if (entity == null || !entity.IsRegistered || entity.GetExtender<NetworkProp>() == null || !entity.HasOwner || entity.OwnerID.PlatformID != player.PlatformID) return;
            // The lease remembers whether it took the owner lock itself, so release only unlocks a
            // lock it took.
            bool acquired = !entity.IsOwnerLocked;
            if (acquired) entity.LockOwner();
            _propLeases[entityID] = new PropLease { Entity = entity, Owner = sender, Platform = player.PlatformID, Expires = Time.realtimeSinceStartup + 3f, AcquiredLock = acquired };
            DetachControlledPropLocalHands(entity, sender);
        }

        /// <summary>
        /// Makes the local player let go of a prop a remote sender is controlling. Does nothing
        /// when the sender is the local player. Each release is sent to other clients through
        /// GrabHelper.
        /// </summary>
        private static void DetachControlledPropLocalHands(NetworkEntity entity, byte sender)
        {
            if (sender == PlayerIDManager.LocalSmallID || Player.RigManager == null) return;
            MarrowEntity marrowEntity = entity?.GetExtender<NetworkProp>()?.MarrowEntity;
            if (marrowEntity == null || marrowEntity.IsDespawned) return;
            foreach (Grip grip in marrowEntity.GetComponentsInChildren<Grip>(true))
            {
                if (grip?.attachedHands == null) continue;
                // Local hands are collected first, so the Il2Cpp hand list isn't walked while
                // hands are being detached.
                List<Hand> localHands = new List<Hand>();
                Il2CppSystem.Collections.Generic.List<Hand>.Enumerator hands = grip.attachedHands.GetEnumerator();
                while (hands.MoveNext())
                {
                    Hand hand = hands.Current;
                    if (hand != null && hand.manager == Player.RigManager) localHands.Add(hand);
                }
                foreach (Hand hand in localHands)
                {
                    grip.ForceDetach(hand);
                    hand.DetachObject();
                    GrabHelper.SendObjectDetach(hand);
                }
            }
        }

        /// <summary>
        /// Unlocks only if this lease took the lock. If the lease holder is no longer a known
        /// player, the entity's owner is cleared as well.
        /// </summary>
        private void RemovePropLease(ushort id)
        {
            if (!_propLeases.TryGetValue(id, out PropLease state)) return;
            if (state.AcquiredLock && state.Entity != null) state.Entity.UnlockOwner();
            if (state.Entity != null && state.Entity.HasOwner && PlayerIDManager.GetPlayerID(state.Owner) == null) state.Entity.RemoveOwner();
            _propLeases.Remove(id);
        }

        /// <summary>
        /// Expired keys are gathered into a reused list and removed after the loop, because
        /// removing from a dictionary while enumerating it throws.
        /// </summary>
        private void UpdatePropControl()
        {
            _expiredPropLeases.Clear();
            foreach (KeyValuePair<ushort, PropLease> item in _propLeases)
            {
                PropLease lease = item.Value;
                PlayerID current = PlayerIDManager.GetPlayerID(lease.Owner);
                // A lease ends on timeout, when its holder leaves or changes platform ID, or when
                // the entity unregisters, gets a different ID or changes owner.
                if (Time.realtimeSinceStartup >= lease.Expires || current == null || current.PlatformID != lease.Platform || !lease.Entity.IsRegistered || lease.Entity.ID != item.Key || !lease.Entity.HasOwner || lease.Entity.OwnerID.PlatformID != lease.Platform) _expiredPropLeases.Add(item.Key);
            }
            foreach (var id in _expiredPropLeases) RemovePropLease(id);
        }

        /// <summary>
        /// Blocks an ownership change only while a lease is unexpired and the requester isn't the
        /// lease holder. Entities without a lease are never blocked.
        /// </summary>
        internal bool RejectOwnershipDuringControl(ushort entityID, byte requestedOwner) => _propLeases.TryGetValue(entityID, out PropLease lease) && Time.realtimeSinceStartup < lease.Expires && requestedOwner != lease.Owner;

        /// <summary>
        /// Drops every lease, unlocking only locks it took. Unlike RemovePropLease, it never clears
        /// entity ownership.
        /// </summary>
        private void ClearPropControl()
        {
            foreach (var lease in _propLeases.Values) if (lease.AcquiredLock && lease.Entity != null) lease.Entity.UnlockOwner();
            _propLeases.Clear();
            TimeStopPublicBridge.ResetPropControlRefresh();
        }

        /// <summary>
        /// Rejects entities that are despawned, have an AIBrain or PuppetMaster above or below
        /// them, or are a player's physics rig. Offline, every other entity passes. Online, the
        /// entity must be registered, owned locally and have a NetworkProp. The out parameter comes
        /// only from the body's own MarrowBody.
        /// </summary>
        private static bool OwnsRecoverableProp(Rigidbody body, out MarrowBody marrow)
        {
            marrow = body != null ? body.GetComponent<MarrowBody>() : null;
            MarrowEntity entity = marrow?.Entity ?? body?.GetComponentInParent<MarrowEntity>();
            if (entity == null || entity.IsDespawned || entity.GetComponentInParent<AIBrain>() != null || entity.GetComponentInParent<PuppetMaster>() != null || entity.GetComponentInChildren<AIBrain>(true) != null || entity.GetComponentInChildren<PuppetMaster>(true) != null) return false;
            RigManager rig = entity.GetComponentInParent<RigManager>();
            if (rig != null && entity == rig.physicsRig?.marrowEntity) return false;
            if (!NetworkInfo.HasServer) return true;
            return IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity networked) && networked.IsRegistered && networked.IsOwner && networked.GetExtender<NetworkProp>() != null;
        }

        /// <summary>
        /// If the prop's defaults are non-kinematic but a kinematic restore is asked for, the
        /// default constraints and gravity are used and the body stays non-kinematic. Drag is kept
        /// as given.
        /// </summary>
        internal void RestoreControlledProp(Rigidbody body, bool kinematic, RigidbodyConstraints constraints, bool gravity, float drag)
        {
            if (!OwnsRecoverableProp(body, out MarrowBody marrow)) return;
            RigidbodyInfo defaults = marrow?._defaultRigidbodyInfo;
            if (defaults != null && !defaults.isKinematic && kinematic) { kinematic = false; constraints = defaults.constraints; gravity = defaults.useGravity; }
            PropRecovery recovery = new PropRecovery { Body = body, Kinematic = kinematic, Constraints = constraints, Gravity = gravity, Drag = drag, Expires = Time.realtimeSinceStartup + 5f };
            // One record per body, by instance ID, so a newer call replaces an older one. If the
            // body is still being driven, UpdatePropRecovery applies the record later.
            _propRecovery[body.GetInstanceID()] = recovery;
            if (!BodyStillDriven(body)) ApplyPropRecovery(recovery);
        }

        /// <summary>
        /// Any running time stop counts as driving every body. Spin bodies count only while a
        /// public spin is active, and returning bodies only while homing.
        /// </summary>
        private bool BodyStillDriven(Rigidbody body)
        {
            if (AnyTimeStopRunning() || (TimeStopPublicBridge.PrivateBodyDriven?.Invoke(body) ?? false)) return true;
            if (_publicSpinActive) foreach (PublicSpinBodyState state in _publicSpinBodies) if (state.Body == body) return true;
            foreach (PublicSpinReturnState state in _publicSpinReturns) if (state.Body == body && state.Homing) return true;
            return false;
        }

        private static void ApplyPropRecovery(PropRecovery state)
        {
            state.Body.isKinematic = state.Kinematic;
            state.Body.constraints = state.Constraints;
            state.Body.useGravity = state.Gravity;
            state.Body.drag = state.Drag;
            // Only dynamic bodies are woken, so a restored kinematic body is left as it is.
            if (!state.Kinematic) state.Body.WakeUp();
        }

        /// <summary>
        /// Runs at most every 0.25 seconds. Records end when the body is destroyed or inactive, or
        /// 5 seconds after registration. A record registered at t=10 is dropped at t=15.
        /// </summary>
        private void UpdatePropRecovery()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextPropRecovery) return;
            _nextPropRecovery = now + 0.25f;
            _finishedPropRecovery.Clear();
            foreach (KeyValuePair<int, PropRecovery> item in _propRecovery)
            {
                PropRecovery state = item.Value;
                if (state.Body == null || !state.Body.gameObject.activeInHierarchy || now >= state.Expires) { _finishedPropRecovery.Add(item.Key); continue; }
                // Reapplies only when the kinematic flag or constraints have drifted. Gravity and
                // drag aren't compared.
                if (OwnsRecoverableProp(state.Body, out _) && !BodyStillDriven(state.Body) && (state.Body.isKinematic != state.Kinematic || state.Body.constraints != state.Constraints)) ApplyPropRecovery(state);
            }
            foreach (int id in _finishedPropRecovery) _propRecovery.Remove(id);
        }

        /// <summary>
        /// Actions: HealHands toggles hands, HealCue plays a sound, HealStrike heals instantly, and
        /// any other action is a small gradual heal. When the sender has no rig, only the local
        /// player's own hands toggle is accepted.
        /// </summary>
        internal void ReceivePublicHealing(byte sender, TimeStopPublicData data)
        {
            if (!NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer target) || target == null || !target.HasRig)
            {
                if (sender == PlayerIDManager.LocalSmallID && data.Action == TimeStopPublicAction.PublicHealHands) SetHealHands(sender, data.Radius > 0f);
                return;
            }
            if (data.Action == TimeStopPublicAction.PublicHealHands)
            {
                // The toggle value must be exactly 0 or 1.
                if (data.Radius != 0f && data.Radius != 1f) return;
                SetHealHands(sender, data.Radius > 0f);
                return;
            }
            if (data.Action == TimeStopPublicAction.PublicHealCue)
            {
                float now = Time.realtimeSinceStartup;
                // At most one cue per sender every 1.8 seconds. The cue plays at the right hand
                // (false selects right).
                if (_publicHealCues.TryGetValue(sender, out float previous) && now - previous < 1.8f) return;
                _publicHealCues[sender] = now;
                Transform cueHand = ResolvePlayerHand(sender, false);
                if (cueHand != null) PlayHealingCue(cueHand.position, false);
                return;
            }
            bool instant = data.Action == TimeStopPublicAction.PublicHealStrike;
            // Healing applies only to the local player, when they are the target and not the
            // sender. A strike's Radius is a fraction of max health of at most 0.3; other heals
            // allow at most 0.02. The extra 0.00001 lets values at the limit pass.
            if (sender == PlayerIDManager.LocalSmallID || data.TargetPlayer != PlayerIDManager.LocalSmallID || !float.IsFinite(data.Radius) || data.Radius <= 0f || data.Radius > (instant ? 0.30001f : 0.02001f) || Player.RigManager == null) return;
            var localHealth = Player.RigManager.health?.TryCast<Player_Health>();
            if (localHealth == null || !localHealth.alive || localHealth.curr_Health <= 0f || localHealth.isInstaDying) return;
            bool contact = false;
            // There is contact if either hand of the sender holds a grip on the local physics rig,
            // or is within 0.45 of an enabled, non-trigger collider on it. The left hand is
            // checked first.
            foreach (bool leftHand in new[] { true, false })
            {
                Transform hand = ResolvePlayerHand(sender, leftHand);
                Hand expectedHand = leftHand ? target.RigRefs.LeftHand : target.RigRefs.RightHand;
                Grip heldRemote = expectedHand?.AttachedReceiver?.TryCast<Grip>(); if (heldRemote?._marrowEntity != null) { if (heldRemote._marrowEntity == Player.PhysicsRig?.marrowEntity) { contact = true; break; } }
                if (hand == null) continue;
                if (Player.PhysicsRig?.marrowEntity?.Bodies != null) foreach (MarrowBody body in Player.PhysicsRig.marrowEntity.Bodies)
                {
                    if (body?._rigidbody == null) continue;
                    foreach (Collider collider in body._rigidbody.GetComponentsInChildren<Collider>(true))
                        if (collider != null && collider.enabled && !collider.isTrigger && (collider.ClosestPoint(hand.position) - hand.position).sqrMagnitude <= 0.45f * 0.45f) { contact = true; break; }
                    if (contact) break;
                }
                if (contact) break;
            }
            if (!contact) return;
            if (instant)
            {
                float now = Time.realtimeSinceStartup;
                // Strikes are limited to one per sender every 0.25 seconds. The clock updates only
                // after contact is found.
                if (_publicHealStrikeClock.TryGetValue(sender, out float lastAccepted) && now - lastAccepted < 0.25f) return;
                _publicHealStrikeClock[sender] = now;
            }
            // The message is rewritten as a HealPlayer message. A strike's fraction becomes an
            // amount: with max health 100 and Radius 0.2 the heal is 20. Other heals keep their
            // Radius.
            data.Action = TimeStopPublicAction.HealPlayer;
            data.MoveDuration = instant ? 1f : 0f;
            if (instant) data.Radius = localHealth.max_Health * Mathf.Min(0.30f, data.Radius);
            ReceiveHealEffect(sender, data);
        }

        /// <summary>
        /// Logs at most one warning every 5 seconds; failures in between are dropped without a log.
        /// </summary>
        private void ReportStopPresentationFailure(Exception exception)
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextStopPresentationWarning) return;
            _nextStopPresentationWarning = now + 5f;
            LoggerInstance.Warning("Time Stop presentation failed (gameplay remains active): " + exception.Message);
        }

        /// <summary>
        /// Exceptions from the vanish effect are logged, not thrown, so the caller's time-stop
        /// handling goes on.
        /// </summary>
        private void TryRemoteStopVanish(byte sender)
        {
            try { BeginRemoteTimeStopVanish(sender); }
            catch (Exception e) { ReportStopPresentationFailure(e); }
        }

        /// <summary>
        /// A stop with EndsAt of 0 or less has no timed end. When stops expire, every body is
        /// restored. If other stops remain, it rescans at once so those stops freeze their bodies
        /// again.
        /// </summary>
        private void UpdateRemoteStopGameplay()
        {
            float now = Time.realtimeSinceStartup;
            List<byte> expired = null;
            foreach (var item in _stops)
                if (item.Value.EndsAt > 0f && now >= item.Value.EndsAt)
                {
                    if (expired == null) expired = new List<byte>();
                    expired.Add(item.Key);
                }
            if (expired != null)
            {
                foreach (var sender in expired)
                    _stops.Remove(sender);
                RestoreAll();
                if (_stops.Count > 0)
                    ScanAndFreeze();
            }
            if (_stops.Count == 0) return;
            // While stops run, a rescan happens every 0.2 seconds, and frozen bodies and the local
            // player are maintained on every call.
            if (now >= _nextScan) { _nextScan = now + 0.2f; ScanAndFreeze(); }
            MaintainFrozenBodies(); MaintainLocalPlayerFreeze();
        }

        /// <summary>
        /// Returns false to hold a blocked projectile. Its direction, rotation and speed are saved
        /// only the first time, so the paused state never overwrites the values taken before the
        /// pause.
        /// </summary>
        internal bool CanRemoteBulletUpdate(Projectile projectile)
        {
            if (projectile == null || !BlockRemoteProjectile(projectile.transform)) return true;
            int id = projectile.GetInstanceID();
            if (!_pausedBullets.ContainsKey(id))
            {
                    _pausedBullets[id] = new RemoteBulletSnapshot { Projectile = projectile, Direction = projectile._direction, Rotation = projectile.transform.rotation, Speed = projectile.currentSpeed };
            }
            return false;
        }

        /// <summary>
        /// Drops the paused snapshot for this projectile. A null projectile is ignored.
        /// </summary>
        internal void ResetRemoteBullet(Projectile projectile)
        {
            if (projectile != null) _pausedBullets.Remove(projectile.GetInstanceID());
        }
    }
}

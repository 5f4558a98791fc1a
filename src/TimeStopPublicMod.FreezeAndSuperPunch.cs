/*
 * Freezes rigidbodies and animators for active time stops, restores them, and drives the related
 * visuals: a grayscale screen, remote hand glows, a translucent frozen clone of an attacker, and
 * radius waves. It also runs a scheduled super punch that launches and kills the local player.
 * ScanAndFreeze reads the `_stops` entries to decide what to freeze. Freeze and FreezeAnimator
 * save each object's original state once, keyed by instance ID, in `_bodies` and `_animators`.
 * MaintainFrozenBodies re-applies the frozen values, and RestoreAll writes the saved state back
 * and empties both dictionaries. For the punch, BeginSuperPunchCollisionGhost records ignored
 * collider pairs on the punch, UpdateScheduledSuperPunch fires it at ExecuteAt, and the pairs move
 * to a timed list that UpdateTimedSuperPunchCollisions drains.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using LabFusion.Entities;
using LabFusion.Player;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace TimeStopPublic
{
    public sealed partial class TimeStopPublicMod : MelonMod
    {
        // The optional Spin Glow overlays are cue-only.
        private void SetRemoteSpinGlow(byte sender, bool active, bool leftHand = false)
        {
            // The hand is only looked up when turning the glow on. When turning it off it stays
            // null, and it is only compared inside the active branch.
            Transform hand = active ? ResolvePlayerHand(sender, leftHand) : null;
            // An existing glow is kept only if it is still alive and already parented to the
            // requested hand. Otherwise it is destroyed, and its dictionary slot is overwritten
            // below when a new glow is created.
            if (_remoteSpinGlows.TryGetValue(sender, out GameObject existing))
            {
                if (!active)
                {
                    if (existing != null) Object.Destroy(existing);
                    _remoteSpinGlows.Remove(sender);
                }
                else if (existing != null && existing.transform.parent == hand)
                {
                    return;
                }
                else
                {
                    if (existing != null) Object.Destroy(existing);
                }
            }

            // A new glow needs the sender to be a known network player with a rig and a resolvable
            // hand.
            if (!active || !NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer player) || player == null ||
                !player.HasRig || hand == null)
                return;

            GameObject glow = CreateHandGlow(hand, "Remote Spin Glow");
            if (glow != null) _remoteSpinGlows[sender] = glow;
        }

        /// <summary>
        /// Tears down every glow kind: mass glows, the local glow, and all remote glows. The remote
        /// dictionary is emptied even when an entry's object is already gone.
        /// </summary>
        private void ClearSpinGlows()
        {
            ClearMassSpinGlows();
            SetLocalSpinGlow(false);
            foreach (GameObject glow in _remoteSpinGlows.Values)
                if (glow != null) Object.Destroy(glow);
            _remoteSpinGlows.Clear();
        }


        /// <summary>
        /// Runs in a fixed order: the local player first, then every rigidbody in the scene, then
        /// scene animators (only while an area stop exists), and finally the grayscale screen for
        /// the local frozen state.
        /// </summary>
        private void ScanAndFreeze()
        {
            bool localFrozen = ShouldFreezeLocalPlayer();
            if (localFrozen && Player.RigManager != null)
            {
                // The anchor is captured only on the first scan that finds the player frozen.
                // Later scans keep it, and MaintainLocalPlayerFreeze teleports the player back to
                // it.
                if (!_localPlayerFrozenByStop)
                {
                    LoggerInstance.Msg("Time Stop: local player entered the frozen area.");
                    _localPlayerFrozenByStop = true;
                    _localPlayerFreezeAnchor = Player.PhysicsRig?._feetRb != null
                        ? Player.PhysicsRig._feetRb.position
                        : Player.RigManager.transform.position;
                }

                // Passing true includes inactive animators, so parts that are later enabled on the
                // local rig also stay paused.
                foreach (Animator animator in Player.RigManager.GetComponentsInChildren<Animator>(true))
                    FreezeAnimator(animator);
                // Held objects are frozen here as well, because they are not necessarily children
                // of the rig and would otherwise only freeze through the area test.
                FreezeHeldObject(Player.GetObjectInHand(Player.LeftHand));
                FreezeHeldObject(Player.GetObjectInHand(Player.RightHand));
            }

            foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (body == null) continue;
                RigManager rig = body.GetComponentInParent<RigManager>();
                if (rig != null)
                {
                    // Bodies on the local rig never reach the world-area test below. They freeze
                    // only when ShouldFreezeLocalPlayer said so.
                    if (rig == Player.RigManager)
                    {
                        if (!localFrozen) continue;
                        Freeze(body);
                        continue;
                    }
                    // For a rig owned by an external player, bodies with no entity, or belonging
                    // to that rig's own physics entity, are skipped. Other entities under the rig
                    // fall through to the area test.
                    if (NetworkPlayerManager.HasExternalPlayer(rig))
                    {
                        MarrowEntity entity = body.GetComponentInParent<MarrowEntity>();
                        if (entity == null || rig.physicsRig == null || entity == rig.physicsRig.marrowEntity)
                            continue;
                    }
                }
                // This also covers bodies under a rig that is not tied to an external player.
                if (ShouldFreezeWorldTransform(body.transform))
                    Freeze(body);
            }

            // ShouldFreezeWorldTransform can only match StartArea stops, so the scene-wide
            // animator search is skipped when none exist.
            if (HasAreaStop())
            {
                foreach (Animator animator in UnityEngine.Object.FindObjectsOfType<Animator>())
                {
                    if (animator == null) continue;
                    if (Player.RigManager != null && animator.transform.IsChildOf(Player.RigManager.transform))
                        continue;
                    RigManager rig = animator.GetComponentInParent<RigManager>();
                    if (rig != null && NetworkPlayerManager.HasExternalPlayer(rig))
                        continue;
                    if (ShouldFreezeWorldTransform(animator.transform))
                        FreezeAnimator(animator);
                }
            }

            // A failure in the screen effect is reported but does not undo the freezing already
            // applied.
            try { SetGrayscale(localFrozen); }
            catch (Exception ex) { ReportStopPresentationFailure(ex); }
        }


        /// <summary>
        /// Keeps the frozen local player pinned. The threshold 0.0009 is 0.03 squared, so drifting
        /// more than 3 cm from the anchor triggers a teleport back.
        /// </summary>
        private void MaintainLocalPlayerFreeze()
        {
            if (!_localPlayerFrozenByStop || Player.RigManager == null) return;
            try
            {
                Vector3 position = Player.PhysicsRig?._feetRb != null
                    ? Player.PhysicsRig._feetRb.position
                    : Player.RigManager.transform.position;
                if ((position - _localPlayerFreezeAnchor).sqrMagnitude > 0.0009f)
                    Player.RigManager.Teleport(_localPlayerFreezeAnchor, false);
            }
            catch (Exception ex)
            {
                // Clearing the flag stops repeated failing teleports every frame. Bodies already
                // in `_bodies` stay frozen until RestoreAll.
                LoggerInstance.Warning("Could not maintain local Time Stop anchor: " + ex.Message);
                _localPlayerFrozenByStop = false;
            }
        }


        /// <summary>
        /// Freezes the whole entity the held object belongs to (or the object's own hierarchy if it
        /// has no entity), so every rigidbody of a multi-body prop stops. The stop initiator's
        /// props are left free.
        /// </summary>
        private void FreezeHeldObject(GameObject held)
        {
            if (held == null) return;
            MarrowEntity entity = held.GetComponentInParent<MarrowEntity>();
            foreach (Rigidbody body in (entity != null ? entity.transform : held.transform).GetComponentsInChildren<Rigidbody>(true))
                if (body != null && !IsStopInitiatorProp(body.transform))
                    Freeze(body);
        }

        private bool HasAreaStop()
        {
            foreach (RemoteStop stop in _stops.Values)
                if (stop.Action == TimeStopPublicAction.StartArea) return true;
            return false;
        }

        /// <summary>
        /// The distance test ignores height, so the frozen area is a vertical cylinder. For
        /// example, a body 3 m away horizontally and 20 m up is inside a reached radius of 4 (3² =
        /// 9 ≤ 16).
        /// </summary>
        private bool ShouldFreezeWorldTransform(Transform candidate)
        {
            if (candidate == null) return false;
            if (IsStopInitiatorProp(candidate)) return false;
            foreach (RemoteStop stop in _stops.Values)
            {
                if (stop.Action != TimeStopPublicAction.StartArea) continue;
                Vector3 offset = candidate.position - stop.Center;
                offset.y = 0;
                float radius = GetReachedRadius(stop, true);
                if (offset.sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }


        /// <summary>
        /// A StartTarget stop aimed at the local ID freezes the player at any distance. Area stops
        /// skip the player who started them and only apply once `FreezeLocalAt` has passed; then
        /// the same cylinder test is used on the head position.
        /// </summary>
        private bool ShouldFreezeLocalPlayer()
        {
            if (Player.RigManager == null) return false;
            Vector3 localPosition = Player.Head != null ? Player.Head.position : Player.RigManager.transform.position;
            foreach (RemoteStop stop in _stops.Values)
            {
                if (stop.Action == TimeStopPublicAction.StartTarget &&
                    stop.Target == PlayerIDManager.LocalSmallID)
                    return true;
                if (stop.Action != TimeStopPublicAction.StartArea ||
                    stop.Initiator == PlayerIDManager.LocalSmallID ||
                    Time.realtimeSinceStartup < stop.FreezeLocalAt)
                    continue;
                Vector3 offset = localPosition - stop.Center;
                offset.y = 0;
                float radius = GetReachedRadius(stop, false);
                if (offset.sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>
        /// World objects use double the clamped radius, still capped at MaximumTimeStopRadius. The
        /// reached radius grows linearly over the wave-out time. Example: Radius 5 with a cap above
        /// 10 gives a world target of 10, and 1 s into a 2 s wave the reached radius is 5. A
        /// StartedAt of zero or less means the full target right away.
        /// </summary>
        private static float GetReachedRadius(RemoteStop stop, bool world)
        {
            float maximum = Mathf.Clamp(stop.Radius, 0f, MaximumTimeStopRadius);
            float target = world ? Mathf.Min(MaximumTimeStopRadius, maximum * 2f) : maximum;
            if (stop.StartedAt <= 0f) return target;
            float duration = stop.WaveOutDuration > 0f ? stop.WaveOutDuration : DefaultWaveTravelDuration;
            float progress = Mathf.Clamp01((Time.realtimeSinceStartup - stop.StartedAt) / duration);
            return target * progress;
        }


        /// <summary>
        /// Original state is saved only the first time a body is seen. Later scans therefore cannot
        /// overwrite it with the already-frozen values. Kinematic bodies save zero velocity, since
        /// nothing is restored to them.
        /// </summary>
        private void Freeze(Rigidbody body)
        {
            int id = body.GetInstanceID();
            if (!_bodies.ContainsKey(id))
            {
                _bodies[id] = new BodyState
                {
                    Body = body,
                    Kinematic = body.isKinematic,
                    Constraints = body.constraints,
                    Velocity = body.isKinematic ? Vector3.zero : body.velocity,
                    AngularVelocity = body.isKinematic ? Vector3.zero : body.angularVelocity
                };
            }
            // Applied on every call, not only the first, so repeated scans re-assert the freeze.
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
        }

        private void FreezeAnimator(Animator animator)
        {
            if (animator == null) return;
            int id = animator.GetInstanceID();
            // Same save-once rule as Freeze: the speed before the first freeze is the one
            // restored.
            if (!_animators.ContainsKey(id)) _animators[id] = new AnimatorState { Animator = animator, Speed = animator.speed };
            animator.speed = 0f;
        }

        /// <summary>
        /// First releases bodies that have become initiator props since they were frozen, restoring
        /// kinematic state and constraints but not velocity. Keys are collected and removed
        /// afterwards because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void MaintainFrozenBodies()
        {
            List<int> obsolete = new List<int>();
            foreach (KeyValuePair<int, BodyState> pair in _bodies)
            {
                if (pair.Value.Body != null && IsStopInitiatorProp(pair.Value.Body.transform))
                {
                    pair.Value.Body.isKinematic = pair.Value.Kinematic;
                    pair.Value.Body.constraints = pair.Value.Constraints;
                    obsolete.Add(pair.Key);
                }
            }
            foreach (int key in obsolete) _bodies.Remove(key);
            // The zero velocity, kinematic flag and zero animator speed are forced again on every
            // call, in case other code changed them.
            foreach (BodyState state in _bodies.Values)
            {
                if (state.Body == null) continue;
                state.Body.velocity = Vector3.zero;
                state.Body.angularVelocity = Vector3.zero;
                state.Body.isKinematic = true;
            }
            foreach (AnimatorState state in _animators.Values)
                if (state.Animator != null) state.Animator.speed = 0f;
        }

        /// <summary>
        /// Paused bullets resume only when no stops remain. Bodies and animators are restored
        /// unconditionally, so callers that still have stops (such as the super punch) must rescan
        /// afterwards.
        /// </summary>
        private void RestoreAll()
        {
            if (_stops.Count == 0) RestorePausedBullets();
            foreach (BodyState state in _bodies.Values)
            {
                if (state.Body == null) continue;
                state.Body.isKinematic = state.Kinematic;
                state.Body.constraints = state.Constraints;
                // The current gravity and drag are passed through because the saved state does not
                // record them.
                RestoreControlledProp(state.Body, state.Kinematic,
                    state.Constraints, state.Body.useGravity, state.Body.drag);
                // Velocity is restored only to bodies that were dynamic before freezing, and
                // WakeUp makes them resume moving at once.
                if (!state.Kinematic)
                {
                    state.Body.velocity = state.Velocity;
                    state.Body.angularVelocity = state.AngularVelocity;
                    state.Body.WakeUp();
                }
            }
            foreach (AnimatorState state in _animators.Values)
                if (state.Animator != null) state.Animator.speed = state.Speed;
            _bodies.Clear();
            _animators.Clear();
            _localPlayerFrozenByStop = false;
            SetGrayscale(false);
        }

        /// <summary>
        /// The volume is built lazily on first use and survives scene loads. Priority 9999 and a
        /// saturation of -100 give full desaturation. Later calls only switch the weight between 0
        /// and 1.
        /// </summary>
        private void SetGrayscale(bool active)
        {
            if (_volume == null)
            {
                _volumeObject = new GameObject("Time Stop Public Grayscale");
                UnityEngine.Object.DontDestroyOnLoad(_volumeObject);
                _volume = _volumeObject.AddComponent<Volume>();
                _volume.isGlobal = true;
                _volume.priority = 9999f;
                VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
                ColorAdjustments adjustments = profile.Add<ColorAdjustments>(true);
                adjustments.active = true;
                adjustments.saturation.overrideState = true;
                adjustments.saturation.value = -100f;
                _volume.sharedProfile = profile;
            }
            _volume.weight = active ? 1f : 0f;
        }

        /// <summary>
        /// Collects every renderer on the remote rig, inactive ones included, and hands the list to
        /// a new flash object.
        /// </summary>
        private static void FlashRemotePlayer(byte sender)
        {
            if (!NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer player) || player == null ||
                !player.HasRig)
                return;
            RemoteDodgeFlash flash = new GameObject("Remote Dodge Flash").AddComponent<RemoteDodgeFlash>();
            List<Renderer> renderers = new List<Renderer>();
            foreach (Renderer renderer in player.RigRefs.RigManager.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) renderers.Add(renderer);
            flash.Initialize(renderers);
        }

        /// <summary>
        /// Bakes the attacker's current pose into static, translucent copies placed so that the
        /// attacker's head lands on targetHeadPosition.
        /// </summary>
        internal void SpawnDodgeAttackerClone(byte attackerPlayer, Vector3 targetHeadPosition)
        {
            // The attacker may be either a remote player or the local player.
            RigManager attackerRig = null;
            Transform attackerHead = null;
            if (attackerPlayer == PlayerIDManager.LocalSmallID)
            {
                attackerRig = Player.RigManager;
                attackerHead = Player.Head;
            }
            else if (NetworkPlayerManager.TryGetPlayer(attackerPlayer, out NetworkPlayer networkPlayer) &&
                     networkPlayer != null && networkPlayer.HasRig)
            {
                attackerRig = networkPlayer.RigRefs.RigManager;
                attackerHead = networkPlayer.RigRefs.Head;
            }
            if (attackerRig == null) return;

            // The physics rig's head is preferred, and the supplied head is used only when there
            // is no physics rig.
            Transform sourceHead = attackerRig.physicsRig != null ? attackerRig.physicsRig.m_head : attackerHead;
            if (sourceHead == null) return;

            // Every visible clone renderer receives this one shared transient material.
            Shader transparentShader =
                Shader.Find("Universal Render Pipeline/Unlit") ??
                Shader.Find("Sprites/Default") ??
                Shader.Find("Unlit/Color");
            // If none of the three shaders exist, nothing is spawned.
            if (transparentShader == null) return;
            Material translucentMaterial = new Material(transparentShader);
            // Alpha 0.82 makes the clone slightly see-through.
            Color tint = new Color(0.9f, 0.96f, 1f, 0.82f);
            translucentMaterial.color = tint;
            if (translucentMaterial.HasProperty("_BaseColor")) translucentMaterial.SetColor("_BaseColor", tint);
            if (translucentMaterial.HasProperty("_Surface")) translucentMaterial.SetFloat("_Surface", 1f);
            // The blend values 5 and 10 are BlendMode.SrcAlpha and BlendMode.OneMinusSrcAlpha,
            // which is standard alpha blending. They are only set where the shader has these
            // properties.
            if (translucentMaterial.HasProperty("_SrcBlend")) translucentMaterial.SetFloat("_SrcBlend", 5f);
            if (translucentMaterial.HasProperty("_DstBlend")) translucentMaterial.SetFloat("_DstBlend", 10f);
            if (translucentMaterial.HasProperty("_ZWrite")) translucentMaterial.SetFloat("_ZWrite", 0f);
            translucentMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3000 is the transparent queue, so the clone draws after opaque geometry.
            translucentMaterial.renderQueue = 3000;

            GameObject cloneRoot = new GameObject("Dodge Attacker Avatar Clone");
            List<Mesh> ownedMeshes = new List<Mesh>();
            int capturedParts = 0;
            foreach (SkinnedMeshRenderer source in attackerRig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (source == null || source.sharedMesh == null) continue;
                try
                {
                    // Bake the current skeletal pose into a static mesh.
                    Mesh staticPose = new Mesh { name = "Dodge Attacker Clone Mesh" };
                    // Passing true bakes the mesh with the renderer's scale applied.
                    source.BakeMesh(staticPose, true);
                    if (staticPose.vertexCount == 0)
                    {
                        UnityEngine.Object.Destroy(staticPose);
                        continue;
                    }

                    GameObject part = new GameObject("Dodge Clone - " + source.name);
                    part.transform.SetParent(cloneRoot.transform, false);
                    // Each part keeps its offset from the source head. Example: a hand 0.5 m right
                    // of the head ends up 0.5 m right of targetHeadPosition.
                    part.transform.position = targetHeadPosition + (source.transform.position - sourceHead.position);
                    part.transform.rotation = source.transform.rotation;
                    // The root is never scaled, so the source's world scale can be used directly
                    // as the local scale.
                    part.transform.localScale = source.transform.lossyScale;

                    MeshFilter filter = part.AddComponent<MeshFilter>();
                    filter.sharedMesh = staticPose;
                    MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = translucentMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    // Only meshes that made it into a part are tracked, and empty bakes were
                    // destroyed above.
                    ownedMeshes.Add(staticPose);
                    capturedParts++;
                }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("Could not bake Dodge attacker clone: " + ex.Message);
                }
            }

            // With nothing captured, the shared material and the empty root are destroyed so
            // nothing is left behind.
            if (capturedParts == 0)
            {
                UnityEngine.Object.Destroy(translucentMaterial);
                UnityEngine.Object.Destroy(cloneRoot);
                return;
            }

            // The fade component receives the material and the baked meshes so it can dispose of
            // them when the fade ends.
            DodgeAttackerCloneFade fade = cloneRoot.AddComponent<DodgeAttackerCloneFade>();
            fade.Initialize(translucentMaterial, ownedMeshes);
        }


        /// <summary>
        /// Non-positive radii spawn nothing. Very small values are raised to 0.1 m radius and 0.05
        /// s per direction.
        /// </summary>
        internal void SpawnRadiusWave(Vector3 center, float radius, Transform returnTarget = null,
            float outwardDuration = DefaultWaveTravelDuration,
            float inwardDuration = DefaultWaveTravelDuration)
        {
            if (radius <= 0f) return;
            GameObject waveObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            waveObject.name = "Time Stop Radius Wave";
            waveObject.transform.position = center;
            Collider collider = waveObject.GetComponent<Collider>();
            // The primitive's collider is removed so the visual sphere does not push or block
            // anything.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            RadiusWaveEffect effect = waveObject.AddComponent<RadiusWaveEffect>();
            effect.Initialize(Mathf.Max(0.1f, radius), returnTarget,
                Mathf.Max(0.05f, outwardDuration),
                Mathf.Max(0.05f, inwardDuration));
        }

        /// <summary>
        /// The local player maps to Player.Head. A remote player maps to its head, falling back to
        /// its rig root; unknown or rigless players give null.
        /// </summary>
        private static Transform ResolveWaveTarget(byte playerId)
        {
            if (playerId == PlayerIDManager.LocalSmallID) return Player.Head;
            if (NetworkPlayerManager.TryGetPlayer(playerId, out NetworkPlayer player) && player != null && player.HasRig)
                return player.RigRefs.Head != null ? player.RigRefs.Head : player.RigRefs.RigManager.transform;
            return null;
        }

        private void UpdateScheduledSuperPunch()
        {
            // The scheduled punch fires once its ExecuteAt time is reached.
            if (_scheduledSuperPunch == null || Time.realtimeSinceStartup < _scheduledSuperPunch.ExecuteAt) return;
            ScheduledSuperPunch punch = _scheduledSuperPunch;
            // The field is cleared before any work, so the punch runs exactly once even if a later
            // step throws.
            _scheduledSuperPunch = null;
            // Removes stop key 253, then restores everything, so the local player is no longer
            // held by the freeze anchor.
            _stops.Remove(253);
            RestoreAll();

            // The punch direction is flattened onto the ground plane. A nearly vertical direction
            // leaves almost nothing, so the fallback is world forward.
            Vector3 direction = Vector3.ProjectOnPlane(punch.Direction, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
            if (Player.RigManager != null)
            {
                Vector3 origin = (Player.PhysicsRig != null && Player.PhysicsRig._feetRb != null ?
                    Player.PhysicsRig._feetRb.position : Player.RigManager.transform.position) +
                    direction * SuperPunchPlayerTeleportDistance + Vector3.down * SuperPunchPlayerTeleportDepth;
                Player.RigManager.Teleport(origin, false);
            }
            if (Player.PhysicsRig != null)
            {
                // Every non-kinematic physics-rig body gets the same launch velocity: 65
                // horizontally plus 18 upward.
                Vector3 impact = direction * 65f + Vector3.up * 18f;
                foreach (Rigidbody body in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true))
                    if (body != null && !body.isKinematic)
                    {
                        body.velocity = impact;
                        body.WakeUp();
                    }
            }

            Player_Health localHealth = Player.RigManager != null ?
                Player.RigManager.GetComponentInChildren<Player_Health>(true) : null;
            if (localHealth != null) ForceKillLocalPlayer(localHealth);
            // Collision ignoring with the attacker continues until CollisionRestoreAt instead of
            // ending now.
            ScheduleSuperPunchCollisionRestore(punch);
            // RestoreAll released everything, so any stops still active are scanned again to
            // re-freeze their targets.
            if (_stops.Count > 0) ScanAndFreeze();
        }

        /// <summary>
        /// Makes every local collider ignore every attacker collider, pair by pair. Each pair is
        /// recorded on the punch so it can be undone. For 40 local and 40 attacker colliders this
        /// records 1600 pairs.
        /// </summary>
        private void BeginSuperPunchCollisionGhost(ScheduledSuperPunch punch)
        {
            if (punch == null || Player.RigManager == null ||
                !NetworkPlayerManager.TryGetPlayer(punch.Attacker, out NetworkPlayer attacker) ||
                attacker == null || !attacker.HasRig) return;
            Collider[] localColliders = Player.RigManager.GetComponentsInChildren<Collider>(true);
            Collider[] attackerColliders = attacker.RigRefs.RigManager.GetComponentsInChildren<Collider>(true);
            foreach (Collider localCollider in localColliders)
            {
                foreach (Collider attackerCollider in attackerColliders)
                {
                    if (localCollider == null || attackerCollider == null || localCollider == attackerCollider) continue;
                    Physics.IgnoreCollision(localCollider, attackerCollider, true);
                    punch.GhostPairs.Add(new CollisionPair { Local = localCollider, Remote = attackerCollider });
                }
            }
        }

        /// <summary>
        /// Immediately turns collisions back on for all recorded pairs whose colliders still exist,
        /// then forgets them.
        /// </summary>
        private static void RestoreSuperPunchCollisionGhost(ScheduledSuperPunch punch)
        {
            if (punch == null) return;
            foreach (CollisionPair pair in punch.GhostPairs)
                if (pair.Local != null && pair.Remote != null)
                    Physics.IgnoreCollision(pair.Local, pair.Remote, false);
            punch.GhostPairs.Clear();
        }

        /// <summary>
        /// Hands the recorded pairs to the timed list, all due at the punch's CollisionRestoreAt.
        /// The punch's list is then cleared so the pairs are not restored twice.
        /// </summary>
        private void ScheduleSuperPunchCollisionRestore(ScheduledSuperPunch punch)
        {
            if (punch == null) return;
            foreach (CollisionPair pair in punch.GhostPairs)
                _timedSuperPunchCollisions.Add(new TimedCollisionRestore
                {
                    Pair = pair,
                    RestoreAt = punch.CollisionRestoreAt
                });
            punch.GhostPairs.Clear();
        }

        private void UpdateTimedSuperPunchCollisions()
        {
            float now = Time.realtimeSinceStartup;
            // The list is walked backwards so RemoveAt does not shift entries that are still to be
            // visited.
            for (int index = _timedSuperPunchCollisions.Count - 1; index >= 0; index--)
            {
                TimedCollisionRestore restore = _timedSuperPunchCollisions[index];
                // Entries that are not yet due stay in the list until a later call.
                if (now < restore.RestoreAt) continue;
                CollisionPair pair = restore.Pair;
                if (pair != null && pair.Local != null && pair.Remote != null)
                    Physics.IgnoreCollision(pair.Local, pair.Remote, false);
                _timedSuperPunchCollisions.RemoveAt(index);
            }
        }

        /// <summary>
        /// Restores every pending pair regardless of its due time and empties the list.
        /// </summary>
        private void RestoreAllTimedSuperPunchCollisions()
        {
            foreach (TimedCollisionRestore restore in _timedSuperPunchCollisions)
            {
                CollisionPair pair = restore.Pair;
                if (pair != null && pair.Local != null && pair.Remote != null)
                    Physics.IgnoreCollision(pair.Local, pair.Remote, false);
            }
            _timedSuperPunchCollisions.Clear();
        }

        /// <summary>
        /// Each kill step runs in its own try, so a failure in one still lets the later steps run.
        /// The bypass flag is reset in finally, even if logging throws.
        /// </summary>
        private void ForceKillLocalPlayer(Player_Health localHealth)
        {
            SuperPunchBypassActive = true;
            try
            {
                try
                {
                    // Death saves and regeneration are cleared before the fatal health change so
                    // the player cannot recover.
                    localHealth.playerDeathSaves = 0;
                    localHealth.regenerating = false;
                    localHealth.isInstaDying = true;
                    localHealth.UpdateHealth(-1000f);
                    localHealth.ShowHealthInstaDeathMode();
                }
                catch (Exception ex) { LoggerInstance.Warning("Fatal health state failed: " + ex.Message); }

                try { localHealth.ToggleInstantDeathMode(true); }
                catch (Exception ex) { LoggerInstance.Warning("Instant-death mode failed: " + ex.Message); }

                try { localHealth.TAKEDAMAGE(float.MaxValue); }
                catch (Exception ex) { LoggerInstance.Warning("Fatal damage failed: " + ex.Message); }

                try { localHealth.ApplyKillDamage(); }
                catch (Exception ex) { LoggerInstance.Warning("Kill damage failed: " + ex.Message); }

                try { localHealth.Dying(float.MaxValue); }
                catch (Exception ex) { LoggerInstance.Warning("Dying transition failed: " + ex.Message); }

                try { localHealth.Death(); }
                catch (Exception ex) { LoggerInstance.Warning("Direct death failed: " + ex.Message); }
            }
            finally { SuperPunchBypassActive = false; }
        }
    }
}

/*
 * Spawns, tracks and despawns ability auras, sends their poses over the network while a Fusion
 * level is active, and cleans up presentation state when players join, leave or the session
 * disconnects. It also records the muscle and brain settings of living NPCs so that revived NPCs
 * can get them back, holds incoming aura effects until their target entity exists, and draws
 * health-percentage bars above nearby remote players. The shared dictionaries (NativeAuras,
 * AuraBodies, AuraVisuals, LivingNpcSettings, the pending-effect and health-indicator maps) are
 * filled by the spawn, scan and receive paths and emptied by the despawn, leave and disconnect
 * paths. Most update methods are throttled by comparing Time.realtimeSinceStartup with a stored
 * next-run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AudioImportLib;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Extensions;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Rig;
using Il2CppSLZ.VFX;
using HarmonyLib;
using LabFusion.Data;
using LabFusion.Extensions;
using LabFusion.Marrow;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Preferences.Client;
using LabFusion.RPC;
using LabFusion.Scene;
using LabFusion.SDK.Achievements;
using LabFusion.SDK.Modules;
using LabFusion.Senders;
using LabFusion.Entities;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TimeStopPublic
{
    public sealed partial class TimeStopPublicMod : MelonMod
    {
        /// <summary>
        /// Destroys the halo object and its material separately, because destroying a GameObject
        /// does not destroy materials it refers to; each null check lets a half-built state be
        /// cleaned up.
        /// </summary>
        private static void DestroyNaosuHalo(NaosuPresentation state)
        {
            if (state.Halo != null)
                UnityEngine.Object.Destroy(state.Halo);
            if (state.HaloMaterial != null)
                UnityEngine.Object.Destroy(state.HaloMaterial);
        }

        private static void DespawnAbilityAura(GameObject aura)
        {
            // This uses the C# reference test, so the bookkeeping entries are purged even when the
            // Unity object behind the aura is already destroyed; the Unity == null test further
            // down then stops the work that needs a live object.
            if (aura is not null)
            {
                // Followers that are children of the aura leave with it, so only detached visuals
                // are hidden here; otherwise they would stay visible after the aura is gone.
                if (AuraVisuals.TryGetValue(aura, out List<AuraVisualFollow> visuals))
                    foreach (AuraVisualFollow visual in visuals)
                        if (visual.Transform != null && aura != null && !visual.Transform.IsChildOf(aura.transform))
                            visual.Transform.gameObject.SetActive(false);

                // Same rule for bodies, which also skips a body that is the aura itself.
                if (AuraBodies.TryGetValue(aura, out List<AuraBodyFollow> bodies))
                    foreach (AuraBodyFollow follow in bodies)
                        if (follow.Body != null && aura != null && follow.Body.transform != aura.transform && !follow.Body.transform.IsChildOf(aura.transform))
                            follow.Body.gameObject.SetActive(false);
                // Drops this aura from all three tracking maps so later follow and deadline
                // updates no longer touch it.
                AuraBodies.Remove(aura);
                AuraVisuals.Remove(aura);
                AuraDeadlines.Remove(aura);
            }
            if (aura == null)
                return;
            // Stops and clears every particle system, inactive children included, so a pooled aura
            // that is used again does not start with old particles.
            foreach (ParticleSystem particle in aura.GetComponentsInChildren<ParticleSystem>(true))
                if (particle != null)
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Unparents the aura while keeping its world transform, so that pooling or despawning
            // it does not leave it inside another object's hierarchy.
            aura.transform.SetParent(null, true);

            // A replicated MarrowEntity must return through Fusion despawn and
            // the GameObject through its pool.
            if (DespawnNativeAura(aura))
            {
                // The network despawn has been requested; hiding the object locally at once and
                // returning skips the local pool or Destroy path.
                aura.SetActive(false);
                return;
            }

            // Local fallback: a pooled object goes back to its pool, anything else is destroyed.
            Poolee poolee = aura.GetComponent<Poolee>();
            if (poolee != null)
                poolee.Despawn();
            else
                UnityEngine.Object.Destroy(aura);
            // Object.Destroy is deferred until the end of the frame, so the object still compares
            // non-null here and is also hidden for the rest of the frame.
            if (aura != null)
                aura.SetActive(false);
        }
        /// <summary>
        /// True only for the private ability owner in a networked level; it decides whether auras
        /// are spawned through Fusion's asset spawner or as a purely local crate.
        /// </summary>
        internal static bool UseNativeAuraTransport
        {
            get
            {
                return PrivateAbilityOwner && NetworkSceneManager.IsLevelNetworked;
            }
        }

        /// <summary>
        /// Hands the spawned aura to callback, or null when the networked spawn throws; the local
        /// path passes the callback straight to SpawnCrate.
        /// </summary>
        private void SpawnAbilityAura(Vector3 position, Quaternion rotation, Action<GameObject> callback)
        {
            if (!UseNativeAuraTransport)
            {
                // Local spawn at unit scale; no network entity is recorded, so pose publishing and
                // network despawn do nothing for this aura.
                HelperMethods.SpawnCrate("SLZ.BONELAB.Content.VFX.AuraGlow", position, rotation, Vector3.one, true, callback, null);
                return;
            }

            try
            {
                NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
                {
                    Spawnable = LocalAssetSpawner.CreateSpawnable("SLZ.BONELAB.Content.VFX.AuraGlow"),
                    Position = position,
                    Rotation = rotation,
                    SpawnEffect = false,
                    SpawnSource = LabFusion.Entities.EntitySource.Mod,
                    SpawnCallback = delegate (NetworkAssetSpawner.SpawnCallbackInfo info)
                    {
                        GameObject aura = info.GetGameObject();
                        if (aura != null)
                        {
                            // NextPose is set to now so the PublishNativeAuraPose call just below
                            // sends the first pose immediately, and the pool's spawn pose is
                            // reused when present to avoid a new allocation.
                            NativeAura state = new NativeAura();
                            // Takes the entity from the callback info, or from the Marrow entity
                            // when the info carries none.
                            state.Entity = info.NetworkEntity ?? info.GetMarrowEntity().NetworkEntity;
                            state.NextPose = UnityEngine.Time.realtimeSinceStartup;
                            state.Pose = aura.GetComponent<PoolElement>()?._mrvSpawnPose;
                            NativeAuras[aura] = state;
                            PublishNativeAuraPose(aura);
                        }
                        // The callback runs even when no GameObject came back, so callers must
                        // accept null.
                        callback(aura);
                    }
                });
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Native AuraGlow spawn failed: " + exception.Message + ". No silent local-only fallback.");
                // On an exception the caller gets null instead of a locally spawned aura, so a
                // failed network spawn shows nothing.
                callback(null);
            }
        }

        /// <summary>
        /// Sends the aura's rigidbody poses to other clients at most once every 0.05 s per aura,
        /// and only while this client owns a registered entity and a server exists.
        /// </summary>
        private static void PublishNativeAuraPose(GameObject aura)
        {
            if (!NativeAuras.TryGetValue(aura, out NativeAura state) || state.Entity == null ||
                !state.Entity.IsRegistered || !state.Entity.IsOwner ||
                !NetworkInfo.HasServer || Time.realtimeSinceStartup < state.NextPose)
                return;
            // The next send time is advanced before the body checks, so an abort below waits for
            // the next 0.05 s slot before retrying.
            state.NextPose = Time.realtimeSinceStartup + 0.05f;

            var bodies = state.Entity.GetExtender<NetworkProp>()?.MarrowEntity?.Bodies;
            // Entities with no bodies or more than 255 bodies are not sent.
            if (bodies == null || bodies.Length == 0 || bodies.Length > byte.MaxValue)
                return;
            // Reuses the stored pose when its body array matches in length; otherwise a fresh pose
            // sized to the bodies is allocated.
            if (state.Pose == null || state.Pose.Bodies.Length != bodies.Length)
                state.Pose = new EntityPose(bodies.Length);
            for (int index = 0; index < bodies.Length; index++)
            {
                // One missing body or rigidbody aborts the whole send rather than publishing a
                // partial pose.
                if (bodies[index] == null || !bodies[index].HasRigidbody)
                    return;
                state.Pose.Bodies[index].ReadFrom(bodies[index]._rigidbody);
                state.Pose.Bodies[index].ResetPrediction();
            }

            // Sent unreliably to other clients only, so a lost packet is replaced by the next send
            // 0.05 s later.
            MessageRelay.RelayNative(new EntityPoseUpdateData
            {
                Entity = new NetworkEntityReference(state.Entity),
                Pose = state.Pose
            }, NativeMessageTag.EntityPoseUpdate, CommonMessageRoutes.UnreliableToOtherClients);
        }

        /// <summary>
        /// Remove always drops the NativeAuras entry first, so even a false result leaves the aura
        /// untracked; true means a Fusion despawn was requested and the caller must not pool or
        /// destroy the object itself.
        /// </summary>
        private static bool DespawnNativeAura(GameObject aura)
        {
            if (!NativeAuras.Remove(aura, out NativeAura state) || state.Entity == null ||
                !state.Entity.IsRegistered || !NetworkInfo.HasServer)
                return false;
            NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
            {
                EntityID = state.Entity.ID,
                DespawnEffect = false
            });
            return true;
        }

        /// <summary>
        /// Subscribes the three presentation handlers; ShutdownNetworkContinuity removes the same
        /// three, so the two calls must stay paired or handlers run twice.
        /// </summary>
        private void InitializeNetworkContinuity()
        {
            MultiplayerHooking.OnPlayerLeft += OnPresentationPlayerLeft;
            MultiplayerHooking.OnPlayerJoined += OnPresentationPlayerJoined;
            MultiplayerHooking.OnDisconnected += OnPresentationDisconnected;
        }

        private void OnPresentationPlayerJoined(PlayerID id)
        {
            // Zeroing the timer makes the next UpdateNetworkContinuity call run at once instead of
            // waiting up to a second.
            _nextNetworkMaintenance = 0f;
        }

        /// <summary>
        /// Removes every trace of the departed player, keyed by SmallID for effects and stops and
        /// by PlatformID for prop leases.
        /// </summary>
        private void OnPresentationPlayerLeft(PlayerID id)
        {
            if (id == null)
                return;
            byte departed = id.SmallID;
            RemovePendingAuras(departed);
            _authenticatedControllerSenders.Remove(departed);
            // Restoring is global, so after removing one player's stop everything is unfrozen and
            // then frozen again only if other players' stops remain.
            if (_stops.Remove(departed))
            {
                RestoreAll();
                if (_stops.Count > 0)
                    ScanAndFreeze();
            }
            if (_vanishSender == departed)
                RestoreRemoteCounterVanish();
            SetHealHands(departed, false);
            SetRemoteSpinGlow(departed, false, false);
            SetRemoteSuperPunchGlow(departed, false);
            SetMassSpinHandGlow(departed, false);
            // Matching lease ids are gathered first and removed afterwards, because removing
            // entries while enumerating _propLeases would throw.
            _expiredPropLeases.Clear();
            foreach (KeyValuePair<ushort, PropLease> pair in _propLeases)
                if (pair.Value.Platform == id.PlatformID)
                    _expiredPropLeases.Add(pair.Key);
            foreach (ushort propId in _expiredPropLeases)
            {
                // The entity is read before RemovePropLease discards the lease; ownership is
                // dropped only if the departed platform still holds it.
                NetworkEntity entity = _propLeases[propId].Entity;
                RemovePropLease(propId);
                if (entity.HasOwner && entity.OwnerID.PlatformID == id.PlatformID)
                    entity.RemoveOwner();
            }
            _nextNetworkMaintenance = 0f;
        }

        /// <summary>
        /// A disconnect clears all players' state at once instead of per player, including stops,
        /// controller authentication, glows and health bars.
        /// </summary>
        private void OnPresentationDisconnected()
        {
            ClearPlayerHealthIndicators();
            ClearPropControl();
            _stops.Clear();
            _authenticatedControllerSenders.Clear();
            RestoreAll();
            RestoreRemoteCounterVanish();
            ClearHealEffects();
            ClearNaosuGlows();
            ClearSpinGlows();
            ClearRemoteSuperPunchGlows();
        }

        /// <summary>
        /// Once per second, registers the TimeStopPublicMessage handler again if no handler for
        /// that type is registered.
        /// </summary>
        private void UpdateNetworkContinuity()
        {
            if (Time.realtimeSinceStartup < _nextNetworkMaintenance)
                return;
            _nextNetworkMaintenance = Time.realtimeSinceStartup + 1f;
            if (ModuleMessageManager.GetHandlerByType(typeof(TimeStopPublicMessage)) == null)
                ModuleMessageManager.RegisterHandler<TimeStopPublicMessage>();
        }

        private void ShutdownNetworkContinuity()
        {
            MultiplayerHooking.OnPlayerLeft -= OnPresentationPlayerLeft;
            MultiplayerHooking.OnPlayerJoined -= OnPresentationPlayerJoined;
            MultiplayerHooking.OnDisconnected -= OnPresentationDisconnected;
        }

        /// <summary>
        /// Once per second, snapshots the muscle and mental settings of living NPCs; it is skipped
        /// while any time stop runs, so the snapshots stay as they were before the stop.
        /// </summary>
        private void RememberLivingNpcMotion()
        {
            if (Time.realtimeSinceStartup < _nextNpcMotionScan || AnyTimeStopRunning())
                return;
            _nextNpcMotionScan = Time.realtimeSinceStartup + 1f;
            // Entries whose puppet has been destroyed are collected first and removed afterwards,
            // so the dictionary is not changed during enumeration.
            _deadNpcSettings.Clear();
            foreach (KeyValuePair<int, LivingNpcMotion> pair in LivingNpcSettings)
                if (pair.Value.Puppet == null)
                    _deadNpcSettings.Add(pair.Key);
            foreach (int deadPuppet in _deadNpcSettings)
                LivingNpcSettings.Remove(deadPuppet);

            // FindObjectsOfType scans every active AIBrain in the scene, which is why this scan is
            // throttled.
            foreach (AIBrain brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
            {
                PuppetMaster puppet = brain?.puppetMaster;
                // Only live NPCs with real muscle strength are recorded, and a puppet already
                // present keeps its first snapshot, which is never overwritten.
                if (brain == null || brain.isDead || puppet == null || !puppet.isAlive ||
                    puppet.muscleSpring <= 0f || puppet.muscleWeight <= 0.01f ||
                    LivingNpcSettings.ContainsKey(puppet.GetInstanceID()))
                    continue;

                // NPCs owned by another player are skipped; NPCs with no network entity are still
                // recorded.
                if (PuppetMasterExtender.Cache.TryGet(puppet, out NetworkEntity entity) && !entity.IsOwner)
                    continue;
                LivingNpcSettings[puppet.GetInstanceID()] = new LivingNpcMotion
                {
                    Puppet = puppet,
                    Spring = puppet.muscleSpring,
                    Damper = puppet.muscleDamper,
                    MuscleWeight = puppet.muscleWeight,
                    MappingWeight = puppet.mappingWeight,
                    JointAnchors = puppet.updateJointAnchors,
                    Mental = brain.behaviour != null ? brain.behaviour.mentalState : BehaviourBaseNav.MentalState.Roam
                };
            }
        }

        /// <summary>
        /// Brings a revived NPC back to life using its snapshot from RememberLivingNpcMotion, or
        /// default values when there is none; a networked NPC is changed only by its owner.
        /// </summary>
        private static void RestoreRevivedNpcMotion(AIBrain brain, PuppetMaster puppet, NetworkEntity entity)
        {
            if (entity != null && !entity.IsOwner)
                return;

            LivingNpcMotion motion = null;
            if (puppet != null)
                LivingNpcSettings.TryGetValue(puppet.GetInstanceID(), out motion);

            if (brain != null)
            {
                brain.isDead = false;
                brain.enabled = true;
                if (brain.behaviour != null)
                {
                    brain.behaviour.enabled = true;
                    brain.behaviour.ResetAnimator();
                    brain.behaviour._isNavAgentStopped = false;
                    brain.behaviour.applyCachedMental = false;
                    BehaviourBaseNav.MentalState mental = motion != null ? motion.Mental : BehaviourBaseNav.MentalState.Roam;
                    // Rest is replaced by Roam, so a snapshot taken while resting still yields an
                    // NPC that moves; for example Rest becomes Roam, Investigate stays
                    // Investigate.
                    brain.behaviour.mentalState = mental == BehaviourBaseNav.MentalState.Rest ? BehaviourBaseNav.MentalState.Roam : mental;
                    // The cached state is set to the same value and applyCachedMental is cleared,
                    // so the behaviour does not switch back to an older stored state.
                    brain.behaviour.cachedMentalState = brain.behaviour.mentalState;
                    brain.behaviour.EnableNav();
                }
            }

            if (puppet == null)
                return;
            puppet.enabled = true;
            puppet.freezeFlag = false;
            puppet.mode = PuppetMaster.Mode.Active;
            puppet.state = PuppetMaster.State.Alive;
            // Without a snapshot the spring is at least 100 and the damper at least 10, for
            // example a spring of 0 becomes 100 while 250 stays 250.
            puppet.muscleSpring = motion != null ? motion.Spring : Mathf.Max(100f, puppet.muscleSpring);
            puppet.muscleDamper = motion != null ? motion.Damper : Mathf.Max(10f, puppet.muscleDamper);
            puppet.muscleWeight = motion != null ? motion.MuscleWeight : 1f;
            puppet.mappingWeight = motion != null ? motion.MappingWeight : 1f;
            puppet.updateJointAnchors = motion != null ? motion.JointAnchors : true;

            // Animators are searched including inactive ones, and any with zero or negative speed
            // are set to 1 so the NPC is not left frozen.
            foreach (Animator animator in puppet.GetComponentsInChildren<Animator>(true))
            {
                if (animator != null)
                {
                    animator.enabled = true;
                    if (animator.speed <= 0f)
                        animator.speed = 1f;
                }
            }
            if (puppet.targetAnimator != null)
            {
                puppet.targetAnimator.enabled = true;
                if (puppet.targetAnimator.speed <= 0f)
                    puppet.targetAnimator.speed = 1f;
            }

            // A set removes duplicates between the rigidbodies found in the hierarchy and those
            // reached through the muscles.
            HashSet<Rigidbody> bodies = new HashSet<Rigidbody>(puppet.GetComponentsInChildren<Rigidbody>(true));
            if (puppet.muscles != null)
                foreach (Muscle muscle in puppet.muscles)
                    if (muscle?.marrowBody != null && muscle.marrowBody.HasRigidbody)
                        bodies.Add(muscle.marrowBody._rigidbody);
            foreach (Rigidbody body in bodies)
            {
                if (body == null)
                    continue;
                // Each body gets its MarrowBody default kinematic, constraint and gravity settings
                // back; bodies without defaults keep their current settings, and only
                // non-kinematic ones are woken.
                RigidbodyInfo defaults = body.GetComponent<MarrowBody>()?._defaultRigidbodyInfo;
                if (defaults != null)
                {
                    body.isKinematic = defaults.isKinematic;
                    body.constraints = defaults.constraints;
                    body.useGravity = defaults.useGravity;
                    if (!body.isKinematic)
                        body.WakeUp();
                }
            }
        }

        /// <summary>
        /// Removes every queued aura effect from one sender and forgets that sender's rejection
        /// state; matching keys are collected before removal.
        /// </summary>
        private void RemovePendingAuras(byte sender)
        {
            _readyAuraEffects.Clear();
            foreach ((byte Sender, TimeStopPublicAction Action, ushort Target) key in _pendingAuraEffects.Keys)
                if (key.Sender == sender)
                    _readyAuraEffects.Add(key);
            foreach ((byte Sender, TimeStopPublicAction Action, ushort Target) key in _readyAuraEffects)
                _pendingAuraEffects.Remove(key);
            _rejectedAuraSenders.Remove(sender);
        }

        /// <summary>
        /// Queues an effect under the key (sender, action, target), with the target entity id taken
        /// from Radius; a repeat of the same key replaces the earlier one and restarts its 8 second
        /// lifetime.
        /// </summary>
        private void QueueAuraEffect(byte sender, TimeStopPublicData data)
        {
            (byte, TimeStopPublicAction, ushort) key = (sender, data.Action, (ushort)data.Radius);
            // The queue holds at most 256 distinct keys; a full queue drops new keys but still
            // accepts updates to keys already queued.
            if (_pendingAuraEffects.Count >= 256 && !_pendingAuraEffects.ContainsKey(key))
                return;
            _pendingAuraEffects[key] = new PendingAuraEffect
            {
                Sender = sender,
                Data = data,
                Expires = Time.realtimeSinceStartup + 8f
            };
        }

        /// <summary>
        /// Every 0.15 s, applies queued effects whose target entity now has a Marrow entity and
        /// drops those older than 8 s; for example an effect queued at 10 s whose target appears at
        /// 12 s is applied on the next check, and one whose target never appears is removed at 18 s
        /// without running.
        /// </summary>
        private void UpdatePendingAuraEffects()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextAuraResolution)
                return;
            _nextAuraResolution = now + 0.15f;
            _readyAuraEffects.Clear();
            foreach (KeyValuePair<(byte Sender, TimeStopPublicAction Action, ushort Target), PendingAuraEffect> pair in _pendingAuraEffects)
            {
                NetworkEntity entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(pair.Key.Item3);
                if (now >= pair.Value.Expires || entity?.GetExtender<NetworkProp>()?.MarrowEntity != null)
                    _readyAuraEffects.Add(pair.Key);
            }
            foreach ((byte Sender, TimeStopPublicAction Action, ushort Target) key in _readyAuraEffects)
            {
                PendingAuraEffect pending = _pendingAuraEffects[key];
                _pendingAuraEffects.Remove(key);
                if (now >= pending.Expires)
                    continue;
                // NaosuGlow effects go to ReceiveNaosuGlow; every other queued action goes to
                // ReceiveHealEffect.
                if (pending.Data.Action == TimeStopPublicAction.NaosuGlow)
                    ReceiveNaosuGlow(pending.Sender, pending.Data);
                else
                    ReceiveHealEffect(pending.Sender, pending.Data);
            }
        }

        /// <summary>
        /// Runs each frame: bars are positioned and animated every call, while health is sampled
        /// only every 0.2 s.
        /// </summary>
        private void UpdatePlayerHealthIndicators()
        {
            if (_playerHealthBarsEnabled == null || !_playerHealthBarsEnabled.Value)
            {
                if (_playerHealthIndicators.Count > 0)
                    ClearPlayerHealthIndicators();
                return;
            }

            // Without a local physics head there is no viewpoint for range or facing, so all bars
            // are removed.
            Transform localHead = BoneLib.Player.RigManager?.physicsRig?.m_head?.transform;
            if (localHead == null)
            {
                ClearPlayerHealthIndicators();
                return;
            }

            bool sampleHealth = Time.realtimeSinceStartup >= _nextHealthBarSample;
            if (sampleHealth)
                _nextHealthBarSample = Time.realtimeSinceStartup + 0.2f;
            _healthPlayersSeen.Clear();
            foreach (NetworkPlayer player in NetworkPlayer.Players)
            {
                // Skips the local player, players without a rig or head, hidden players and the
                // current vanish sender.
                if (player == null || player.NetworkEntity.IsOwner || !player.HasRig ||
                    player.IsHidden || player.PlayerID.SmallID == _vanishSender ||
                    player.RigRefs.Head == null)
                    continue;

                Transform head = player.RigRefs.Head;
                // This compares a squared distance: 900 is the 30 m range squared.
                if ((head.position - localHead.position).sqrMagnitude > 900f)
                    continue;

                _healthPlayersSeen.Add(player);
                PlayerHealthIndicator state;
                if (!_playerHealthIndicators.TryGetValue(player, out state))
                {
                    // A null result means no shader or font was found; the player is skipped and
                    // creation is tried again next frame.
                    state = CreatePlayerHealthIndicator();
                    if (state == null)
                        continue;
                    _playerHealthIndicators[player] = state;
                    // The first sample is taken right away so a new bar starts at the current
                    // health instead of animating from zero.
                    SetPlayerHealthIndicator(state, player);
                }
                // Places the bar 0.28 m above the remote head.
                state.Root.transform.position = head.position + Vector3.up * 0.28f;
                Vector3 toCamera = state.Root.transform.position - localHead.position;
                // The bar's forward axis points from the viewer towards the bar, which is how
                // Unity quads and TextMesh read correctly; the length check avoids LookRotation
                // with a zero vector.
                if (toCamera.sqrMagnitude > 0.0001f)
                    state.Root.transform.rotation = Quaternion.LookRotation(toCamera, Vector3.up);
                if (sampleHealth)
                    SetPlayerHealthIndicator(state, player);
                AnimatePlayerHealthIndicator(state);
            }

            // Any bar whose player was not visited this frame (out of range, hidden or gone) is
            // destroyed; the names are collected first to avoid changing the dictionary while
            // enumerating it.
            _healthPlayersGone.Clear();
            foreach (NetworkPlayer player in _playerHealthIndicators.Keys)
                if (!_healthPlayersSeen.Contains(player))
                    _healthPlayersGone.Add(player);
            foreach (NetworkPlayer player in _healthPlayersGone)
            {
                DestroyPlayerHealthIndicator(_playerHealthIndicators[player]);
                _playerHealthIndicators.Remove(player);
            }
        }

        /// <summary>
        /// Builds a dark track quad, a fill quad, a change quad and two text meshes under one root;
        /// the quads share one material and get their colours through MaterialPropertyBlocks.
        /// </summary>
        private PlayerHealthIndicator CreatePlayerHealthIndicator()
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null)
                return null;
            if (_healthBarFont == null)
                _healthBarFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (_healthBarFont == null)
                return null;

            PlayerHealthIndicator state = new PlayerHealthIndicator { Root = new GameObject("Player health percentage") };
            GameObject track = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Colliders are removed so the floating bar cannot block physics or interaction.
            UnityEngine.Object.Destroy(track.GetComponent<Collider>());
            track.transform.SetParent(state.Root.transform, false);
            // The track is 0.24 wide, slightly wider than the 0.23 maximum fill width used when
            // animating, so it shows as a border.
            track.transform.localScale = new Vector3(0.24f, 0.025f, 1f);
            state.FillMaterial = new Material(shader);
            track.GetComponent<Renderer>().sharedMaterial = state.FillMaterial;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_Color", new Color(0.08f, 0.08f, 0.08f, 0.85f));
            track.GetComponent<Renderer>().SetPropertyBlock(block);

            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(fill.GetComponent<Collider>());
            fill.transform.SetParent(state.Root.transform, false);
            state.Fill = fill.transform;
            state.FillRenderer = fill.GetComponent<Renderer>();
            state.FillRenderer.sharedMaterial = state.FillMaterial;

            GameObject change = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(change.GetComponent<Collider>());
            change.transform.SetParent(state.Root.transform, false);
            state.Change = change.transform;
            state.ChangeRenderer = change.GetComponent<Renderer>();
            state.ChangeRenderer.sharedMaterial = state.FillMaterial;

            GameObject text = new GameObject("Percentage");
            text.transform.SetParent(state.Root.transform, false);
            text.transform.localPosition = new Vector3(0f, 0.039f, -0.002f);
            text.transform.localScale = Vector3.one * 0.007f;
            state.Text = text.AddComponent<TextMesh>();
            state.Text.font = _healthBarFont;
            state.Text.fontSize = 48;
            state.Text.characterSize = 0.4f;
            state.Text.anchor = TextAnchor.MiddleCenter;
            state.Text.alignment = TextAlignment.Center;
            state.Text.color = Color.white;
            text.GetComponent<Renderer>().sharedMaterial = _healthBarFont.material;

            // The change label is a copy of the percentage text, left-anchored so it grows to the
            // right from its animated position.
            GameObject delta = UnityEngine.Object.Instantiate(text, state.Root.transform);
            delta.name = "Health change";
            state.DeltaText = delta.GetComponent<TextMesh>();
            state.DeltaText.anchor = TextAnchor.MiddleLeft;
            state.DeltaText.text = "";
            return state;
        }

        /// <summary>
        /// Turns the player's health into a 0 to 1 fraction and records whole-percent changes;
        /// missing, non-finite or non-positive maximum health shows "--%".
        /// </summary>
        private static void SetPlayerHealthIndicator(PlayerHealthIndicator state, NetworkPlayer player)
        {
            RigHealthBar bar = player.HealthBar;
            bool valid = bar != null && float.IsFinite(bar.Health) && float.IsFinite(bar.MaxHealth) && bar.MaxHealth > 0f;
            float fraction = valid ? Mathf.Clamp01(bar.Health / bar.MaxHealth) : 0f;
            if (!valid)
            {
                state.Valid = false;
                state.Text.text = "--%";
                state.Delta = 0;
                state.Actual = state.Displayed = 0f;
                return;
            }
            // The first valid sample after an invalid one snaps to the value with no change shown.
            if (!state.Valid)
            {
                state.Valid = true;
                state.Actual = state.Displayed = state.From = fraction;
                state.Delta = 0;
                return;
            }
            // Changes are counted in whole percent, so a 0.3 percent drop that does not change the
            // rounded value is stored but not reported.
            int now = Mathf.RoundToInt(fraction * 100f);
            int old = Mathf.RoundToInt(state.Actual * 100f);
            int change = now - old;
            if (change != 0)
            {
                // Changes in the same direction within 0.6 s add up: 80 to 70 shows -10, a further
                // drop to 65 shortly after shows -15, but a rise to 70 instead restarts at +5.
                bool continueHit = Time.realtimeSinceStartup - state.ChangedAt < 0.6f &&
                    (change > 0) == (state.Delta > 0);
                state.Delta = continueHit ? state.Delta + change : change;
                // The animation restarts from the value currently shown, so a change during an
                // animation continues smoothly.
                state.From = state.Displayed;
                state.ChangedAt = Time.realtimeSinceStartup;
            }
            state.Actual = fraction;
        }

        /// <summary>
        /// Eases the shown value towards the actual one and lays out the fill, change segment and
        /// change label from the two values.
        /// </summary>
        private static void AnimatePlayerHealthIndicator(PlayerHealthIndicator state)
        {
            float sinceChange = Time.realtimeSinceStartup - state.ChangedAt;
            // The ease starts 0.1 s after a change and lasts 0.65 s with a smoothstep curve; at
            // 0.425 s t is 0.5 and the bar is halfway.
            float easeT = Mathf.Clamp01((sinceChange - 0.1f) / 0.65f);
            state.Displayed = Mathf.Lerp(state.From, state.Actual, easeT * easeT * (3f - 2f * easeT));
            if (state.Valid)
                state.Text.text = Mathf.RoundToInt(state.Displayed * 100f).ToString() + "%";

            float low = Mathf.Min(state.Displayed, state.Actual);
            float high = Mathf.Max(state.Displayed, state.Actual);
            // The fill covers the lower of the shown and actual values and stays anchored at the
            // left edge -0.115; at low = 0.5 it is 0.115 wide with its centre at -0.0575.
            state.Fill.localScale = new Vector3(0.23f * low, 0.017f, 1f);
            state.Fill.localPosition = new Vector3(-0.115f * (1f - low), 0f, -0.001f);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // The fill colour follows actual health, from red at 0 to green at 1.
            block.SetColor("_Color", Color.Lerp(Color.red, Color.green, state.Actual));
            state.FillRenderer.SetPropertyBlock(block);

            // The change segment spans from low to high, so it shows health being lost or gained
            // while the fill catches up.
            state.Change.localScale = new Vector3(0.23f * (high - low), 0.017f, 1f);
            state.Change.localPosition = new Vector3(-0.115f + 0.115f * (low + high), 0f, -0.0015f);
            Color colour = state.Delta < 0 ? new Color(1f, 0.08f, 0.16f, 1f) : new Color(0.15f, 1f, 0.4f, 1f);
            // The same block is reused because SetPropertyBlock has already copied the fill colour
            // to the fill renderer.
            block.SetColor("_Color", colour);
            state.ChangeRenderer.SetPropertyBlock(block);

            // The change label stays fully visible for 0.45 s, then fades out over 0.55 s and
            // slides left from 0.055 to 0.005.
            float visibility = 1f - Mathf.Clamp01((sinceChange - 0.45f) / 0.55f);
            state.DeltaText.text = state.Valid && state.Delta != 0 && visibility > 0f ? (state.Delta > 0 ? "+" : "") + state.Delta.ToString() + "%" : "";
            colour.a = visibility;
            state.DeltaText.color = colour;
            state.DeltaText.transform.localPosition = new Vector3(Mathf.Lerp(0.055f, 0.005f, 1f - visibility), 0.039f, -0.003f);
        }

        /// <summary>
        /// The root takes the quads and text meshes with it; the shared fill material is destroyed
        /// separately, while the font's built-in material is left alone.
        /// </summary>
        private static void DestroyPlayerHealthIndicator(PlayerHealthIndicator state)
        {
            if (state.Root != null)
                UnityEngine.Object.Destroy(state.Root);
            if (state.FillMaterial != null)
                UnityEngine.Object.Destroy(state.FillMaterial);
        }
    }
}

/*
 * Handles the local player's spin ragdoll, spin and time-stop sound cues, temporary changes to one
 * remote player, and glowing hand spheres, all on state held in fields of the mod instance. A spin
 * begins by saving every physics-rig body and switching the rig to Static. Each frame it is held
 * at an offset from a hand centre until it is released with a launch velocity, and it ends on
 * contact or timeout, when the saved body state is restored. Sound clips are cached in fields on
 * first use and played from short-lived spatial audio objects. The remote effects are timed: one
 * ignores collisions and disables the sender's grips, and the other hides the sender's renderers
 * and restores their earlier enabled states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Player;
using LabFusion.Preferences;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

namespace TimeStopPublic
{
    public sealed partial class TimeStopPublicMod : MelonMod
    {
        /// <summary>
        /// Builds one 64-bit key for a pair of colliders that is the same whichever collider is
        /// passed first.
        /// </summary>
        private static ulong GetPublicCollisionPairKey(Collider first, Collider second)
        {
            // The unchecked casts keep each instance ID's bits, so a negative ID such as -1
            // becomes a large unsigned value and the ordering below compares unsigned numbers.
            uint firstId = unchecked((uint)first.GetInstanceID());
            uint secondId = unchecked((uint)second.GetInstanceID());
            // Swapping puts the smaller ID in the high half, so (A, B) and (B, A) give equal keys.
            if (firstId > secondId)
            {
                uint temporary = firstId;
                firstId = secondId;
                secondId = temporary;
            }
            // Example: IDs 7 and 3 are swapped to 3 and 7, giving (3 << 32) | 7 =
            // 0x0000000300000007.
            return ((ulong)firstId << 32) | secondId;
        }

        /// <summary>
        /// Detaches every hand from every Grip under root, inactive children included; a null root
        /// does nothing.
        /// </summary>
        private static void ForceDetachAllPublicHands(GameObject root)
        {
            if (root == null) return;
            Grip[] grips = root.GetComponentsInChildren<Grip>(true);
            for (int i = 0; i < grips.Length; i++)
            {
                Grip grip = grips[i];
                if (grip?.attachedHands == null) continue;
                // The hands are copied into a managed list first, so detaching never runs while
                // attachedHands is being enumerated.
                List<Hand> attached = new List<Hand>();
                Il2CppSystem.Collections.Generic.List<Hand>.Enumerator enumerator = grip.attachedHands.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Hand hand = enumerator.Current;
                    if (hand != null) attached.Add(hand);
                }
                foreach (Hand hand in attached)
                {
                    try
                    {
                        grip.TryDetach(hand);
                        // A hand that still holds root or one of its descendants after TryDetach
                        // is also told to drop its object directly.
                        if (hand.m_CurrentAttachedGO != null &&
                            (hand.m_CurrentAttachedGO == root || hand.m_CurrentAttachedGO.transform.IsChildOf(root.transform)))
                            hand.DetachObject();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Starts a held spin: saves the rig's body state, stills every physics-rig body, adds
        /// contact relays and switches the rig to Static.
        /// </summary>
        private void BeginLocalSpin(byte attacker, Vector3 handCenter, float duration)
        {
            // Any earlier spin is ended and restored first, so only one spin state exists at a
            // time.
            EndLocalSpin();
            if (BoneLib.Player.RigManager == null || BoneLib.Player.PhysicsRig == null) return;
            // The feet rigidbody is preferred as the reference point, with the rig root as a
            // fallback; the stored offset lets UpdateLocalSpin keep the feet at the same place
            // relative to the hand centre.
            Vector3 feetPosition = BoneLib.Player.PhysicsRig._feetRb != null
                ? BoneLib.Player.PhysicsRig._feetRb.position
                : BoneLib.Player.RigManager.transform.position;
            LocalSpinState spin = new LocalSpinState
            {
                Attacker = attacker,
                HandCenter = handCenter,
                PlayerOffset = feetPosition - handCenter,
                SafetyEndsAt = Time.realtimeSinceStartup + Mathf.Clamp(duration, 1f, 16f),
                OriginalBodyState = BoneLib.Player.RigManager.bodyState
            };
            // Bodies are deduplicated by instance ID, so a rigidbody listed twice is saved and
            // gets a relay only once.
            HashSet<int> seenBodies = new HashSet<int>();
            Rigidbody[] bodies = BoneLib.Player.PhysicsRig.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || !seenBodies.Add(body.GetInstanceID())) continue;
                // Kinematic bodies record zero velocities, because their velocities are not
                // meaningful to restore.
                spin.Bodies.Add(new BodyState
                {
                    Body = body,
                    Kinematic = body.isKinematic,
                    Constraints = body.constraints,
                    Velocity = body.isKinematic ? Vector3.zero : body.velocity,
                    AngularVelocity = body.isKinematic ? Vector3.zero : body.angularVelocity
                });
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                // A new relay each spin, as an earlier spin's relay is destroyed at the end of the
                // frame; every relay in the list is destroyed when the spin ends.
                var relay = body.gameObject.AddComponent<SpinRagdollContactRelay>();
                spin.ContactRelays.Add(relay);
            }
            // A failed switch to Static is only logged; the spin is still stored and runs.
            try { BoneLib.Player.RigManager.SwitchBodyState(RigManager.BodyState.Static); }
            catch (Exception exception) { LoggerInstance.Warning("Could not enter Spin ragdoll: " + exception.Message); }
            // The state is published last, so UpdateLocalSpin ignores the spin until setup has
            // finished.
            _localSpin = spin;
        }

        /// <summary>
        /// Runs once per frame in two phases: while held it pins the rig near the hand centre with
        /// a small jitter, and after release it waits for contact or a timeout.
        /// </summary>
        private void UpdateLocalSpin()
        {
            LocalSpinState spin = _localSpin;
            if (spin == null) return;
            if (BoneLib.Player.RigManager == null) { EndLocalSpin(); return; }
            float now = Time.realtimeSinceStartup;
            if (spin.Released)
            {
                bool airborne = ShouldFreezeLocalPlayer();
                if (airborne)
                {
                    // While ShouldFreezeLocalPlayer returns true, both timestamps move forward by
                    // the frame's unscaled time, so that time counts toward neither the get-up
                    // delay nor the 30 second limit.
                    if (spin.ContactAt >= 0f) spin.ContactAt += Time.unscaledDeltaTime;
                    spin.ReleasedAt += Time.unscaledDeltaTime;
                    return;
                }
                // Ready only once a contact after release was recorded and
                // SpinRagdollContactGetUpDelay seconds have passed since it.
                bool impactReady = spin.HasContact && spin.ContactAt >= 0f && now - spin.ContactAt >= SpinRagdollContactGetUpDelay;
                // A released spin with no qualifying contact still ends 30 seconds after release.
                if (impactReady || now - spin.ReleasedAt >= 30f) { EndLocalSpin(); return; }
                // Static is re-applied each frame in case something else switched the rig out of
                // it during the flight.
                try { if (BoneLib.Player.RigManager.bodyState != RigManager.BodyState.Static) BoneLib.Player.RigManager.SwitchBodyState(RigManager.BodyState.Static); }
                catch { }
                return;
            }
            // A held spin that is never released ends at the clamped safety time set in
            // BeginLocalSpin.
            if (now >= spin.SafetyEndsAt) { EndLocalSpin(); return; }
            // While ShouldFreezeLocalPlayer returns true, the rig is neither moved nor spun this
            // frame.
            if (ShouldFreezeLocalPlayer()) return;
            try { if (BoneLib.Player.RigManager.bodyState != RigManager.BodyState.Static) BoneLib.Player.RigManager.SwitchBodyState(RigManager.BodyState.Static); }
            catch { }
            // The angle comes from real time, so the jitter continues across frames; x and z of
            // the pulse reach at most 0.012 and y at most 0.006.
            float angle = now * 60f;
            Vector3 pulse = new Vector3(
                Mathf.Sin(angle),
                Mathf.Cos(angle * 1.31f) * 0.5f,
                Mathf.Sin(angle * 1.67f)) * 0.012f;
            // The rig is teleported so its feet sit at the hand centre plus the saved offset,
            // shifted by the pulse.
            BoneLib.Player.RigManager.Teleport(spin.HandCenter + spin.PlayerOffset + pulse, false);
            foreach (BodyState state in spin.Bodies)
            {
                if (state.Body == null || state.Body.isKinematic) continue;
                // Velocity is set so the body moves by about the pulse in one frame; the 0.001
                // floor avoids dividing by zero. Example: a 0.012 pulse at a delta time of 0.011
                // gives roughly 1.09 m/s.
                state.Body.velocity = pulse / Mathf.Max(0.001f, Time.deltaTime);
                // The angular velocity's x and z parts stay within ±1 and its y part within ±2
                // radians per second.
                state.Body.angularVelocity = new Vector3(
                    Mathf.Sin(angle * 0.77f),
                    Mathf.Cos(angle) * 2f,
                    Mathf.Sin(angle * 1.23f));
                state.Body.WakeUp();
            }
        }

        /// <summary>
        /// Switches a held spin to the released phase and launches every non-kinematic saved body
        /// with the same velocity.
        /// </summary>
        private void ReleaseLocalSpin(Vector3 launchVelocity)
        {
            LocalSpinState spin = _localSpin;
            if (spin == null) return;
            // A launch slower than 0.1 m/s (squared magnitude below 0.01) ends the spin at once
            // instead of releasing it.
            if (launchVelocity.sqrMagnitude < 0.01f) { EndLocalSpin(); return; }
            spin.Released = true;
            // Contact is reset here, so any contact reported before release does not count toward
            // getting up.
            spin.HasContact = false;
            spin.ContactAt = -1f;
            spin.ReleasedAt = Time.realtimeSinceStartup;
            // The held-phase timeout is disabled; from here on the released phase uses its own 30
            // second limit.
            spin.SafetyEndsAt = float.PositiveInfinity;
            foreach (BodyState state in spin.Bodies)
            {
                if (state.Body == null || state.Body.isKinematic) continue;
                state.Body.velocity = launchVelocity;
                state.Body.WakeUp();
            }
        }

        /// <summary>
        /// Records the time of the first contact after release that is not with the local player's
        /// own rig; it is ignored before release and for a null collision.
        /// </summary>
        internal void NotifyLocalSpinContact(Collision collision)
        {
            LocalSpinState spin = _localSpin;
            if (spin == null || !spin.Released || collision == null) return;
            // The hit collider's transform is preferred, falling back to the collision's
            // transform.
            Transform other = collision.collider != null ? collision.collider.transform : collision.transform;
            if (other != null)
            {
                Transform localPhysics = BoneLib.Player.PhysicsRig != null ? BoneLib.Player.PhysicsRig.transform : null;
                Transform localRig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null;
                if ((localPhysics != null && (other == localPhysics || other.IsChildOf(localPhysics))) ||
                    (localRig != null && (other == localRig || other.IsChildOf(localRig)))) return;
            }
            // Only the first contact is kept, so later contacts never push the get-up time back.
            if (!spin.HasContact) { spin.HasContact = true; spin.ContactAt = Time.realtimeSinceStartup; }
        }

        /// <summary>
        /// Ends the current spin, if any, and restores the saved rig and body state.
        /// </summary>
        private void EndLocalSpin()
        {
            LocalSpinState spin = _localSpin;
            // The field is cleared before restoring, so a repeated call returns immediately.
            _localSpin = null;
            if (spin == null) return;
            // A released spin keeps the bodies' in-flight velocities; a spin ended while held gets
            // the velocities saved at its start back.
            bool preserveVelocity = spin.Released;
            foreach (SpinRagdollContactRelay relay in spin.ContactRelays)
                if (relay != null) UnityEngine.Object.Destroy(relay);
            spin.ContactRelays.Clear();
            try
            {
                // A saved state of Static is replaced with Main, so ending a spin never leaves the
                // rig in Static.
                RigManager.BodyState original = spin.OriginalBodyState == RigManager.BodyState.Static
                    ? RigManager.BodyState.Main
                    : spin.OriginalBodyState;
                BoneLib.Player.RigManager?.SwitchBodyState(original);
            }
            catch (Exception exception) { LoggerInstance.Warning("Could not leave Spin ragdoll: " + exception.Message); }
            foreach (BodyState state in spin.Bodies)
            {
                if (state.Body == null) continue;
                // Kinematic flags and constraints are restored in both cases, before any velocity
                // is written back.
                state.Body.isKinematic = state.Kinematic;
                state.Body.constraints = state.Constraints;
                if (!preserveVelocity && !state.Kinematic)
                {
                    state.Body.velocity = state.Velocity;
                    state.Body.angularVelocity = state.AngularVelocity;
                    state.Body.WakeUp();
                }
            }
            // Each saved animator speed is restored where its animator still exists.
            foreach (AnimatorState state in spin.Animators)
                if (state.Animator != null) state.Animator.speed = state.Speed;
        }

        /// <summary>
        /// A coroutine that decodes the clip in its first step, hands it to assign and logs the
        /// result; on a decode error or null clip it only logs a warning and assign is never
        /// called.
        /// </summary>
        private IEnumerator LoadLooseSound(string fileName, Action<AudioClip> assign)
        {
            AudioClip clip = null;
            try { clip = TimeStopAudio.LoadClip(fileName, "Time Stop " + fileName); }
            catch (Exception exception) { LoggerInstance.Warning("Could not decode " + fileName + ": " + exception.Message); }
            if (clip != null)
            {
                assign(clip);
                LoggerInstance.Msg("Loaded embedded/public sound " + fileName + ".");
            }
            else
            {
                LoggerInstance.Warning("Missing or invalid public sound: " + fileName);
            }
            yield break;
        }

        /// <summary>
        /// Searches four candidate folders, each named TimeStopMod, for the file and returns the
        /// first path that exists. If none exists it returns the working-directory candidate even
        /// though that file is missing.
        /// </summary>
        private static string ResolveLooseSoundPath(string fileName)
        {
            string modsDirectory = Path.GetDirectoryName(typeof(TimeStopPublicMod).Assembly.Location);
            string[] candidates =
            {
                Path.Combine(Directory.GetCurrentDirectory(), "TimeStopMod", fileName),
                Path.Combine(AppContext.BaseDirectory, "TimeStopMod", fileName),
                string.IsNullOrEmpty(modsDirectory) ? string.Empty : Path.GetFullPath(Path.Combine(modsDirectory, "..", "TimeStopMod", fileName)),
                string.IsNullOrEmpty(modsDirectory) ? string.Empty : Path.Combine(modsDirectory, "TimeStopMod", fileName)
            };
            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) return candidate;
            }
            return candidates[0];
        }

        /// <summary>
        /// Uses the player's head position when a rig with a head is found, otherwise the given
        /// fallback.
        /// </summary>
        private static Vector3 ResolvePlayerSoundPosition(byte playerId, Vector3 fallback)
        {
            if (NetworkPlayerManager.TryGetPlayer(playerId, out NetworkPlayer player) &&
                player != null && player.HasRig && player.RigRefs.Head != null)
                return player.RigRefs.Head.position;
            return fallback;
        }

        /// <summary>
        /// Plays a clip once from a temporary, fully 3D object at a fixed point, fading linearly
        /// from 1 metre out to maxDistance; a null clip does nothing.
        /// </summary>
        private static void PlaySpatialSound(AudioClip clip, Vector3 position, string objectName, float volume, float maxDistance)
        {
            if (clip == null) return;
            GameObject soundObject = new GameObject(objectName) { transform = { position = position } };
            AudioSource source = soundObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = maxDistance;
            source.volume = volume;
            source.Play();
            // The object is destroyed shortly after the clip ends, with a 0.25 second minimum; a 2
            // second clip gives 2.1 seconds.
            UnityEngine.Object.Destroy(soundObject, Mathf.Max(0.25f, clip.length + 0.1f));
        }

        /// <summary>
        /// Plays one of the three spin cues, attached to a transform when one is given. A cached
        /// clip plays at once, otherwise the clip is loaded, cached and played by a coroutine, and
        /// other action values play nothing.
        /// </summary>
        internal void PlaySpinCue(TimeStopPublicAction action, Vector3 position, Transform attachment)
        {
            AudioClip clip;
            string fileName;
            string objectName;
            switch (action)
            {
                case TimeStopPublicAction.SpinStartCue:
                    clip = _spinStartSound; fileName = "start_spin.wav"; objectName = "Spin Start Sound"; break;
                case TimeStopPublicAction.SpinFlyingCue:
                    clip = _spinFlyingSound; fileName = "flying.wav"; objectName = "Spin Flying Sound"; break;
                case TimeStopPublicAction.SpinHomingCue:
                    clip = _spinHomingSound; fileName = "modore.wav"; objectName = "Spin Homing Sound"; break;
                default: return;
            }
            if (clip != null) { PlayAttachedSpatialSound(clip, position, attachment, objectName, 1.2f, 55f); return; }
            MelonCoroutines.Start(LoadAndPlaySpinSound(action, fileName, position, attachment, objectName));
        }

        private IEnumerator LoadAndPlaySpinSound(TimeStopPublicAction action, string fileName, Vector3 position,
            Transform attachment, string objectName)
        {
            AudioClip clip = null;
            try { clip = TimeStopAudio.LoadClip(fileName, objectName); }
            catch (Exception exception) { LoggerInstance.Warning("Could not decode Spin sound " + fileName + ": " + exception.Message); }
            // If loading fails, nothing is cached, so the next cue of this kind tries to load
            // again.
            if (clip == null) yield break;
            switch (action)
            {
                case TimeStopPublicAction.SpinStartCue: _spinStartSound = clip; break;
                case TimeStopPublicAction.SpinFlyingCue: _spinFlyingSound = clip; break;
                case TimeStopPublicAction.SpinHomingCue: _spinHomingSound = clip; break;
            }
            PlayAttachedSpatialSound(clip, position, attachment, objectName, 1.2f, 55f);
        }

        /// <summary>
        /// Like PlaySpatialSound, but the sound is parented to the attachment so it follows it; the
        /// given position is used only when the attachment is null.
        /// </summary>
        private static void PlayAttachedSpatialSound(AudioClip clip, Vector3 position, Transform attachment,
            string objectName, float volume, float maxDistance)
        {
            if (clip == null) return;
            GameObject soundObject = new GameObject(objectName);
            soundObject.transform.position = attachment != null ? attachment.position : position;
            // SetParent keeps the world position, so the sound starts exactly at the attachment.
            if (attachment != null) soundObject.transform.SetParent(attachment, true);
            AudioSource source = soundObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = maxDistance;
            source.volume = volume;
            source.Play();
            UnityEngine.Object.Destroy(soundObject, Mathf.Max(0.25f, clip.length + 0.1f));
        }

        /// <summary>
        /// Returns the right-hand transform for a player ID: the local hand for the local ID, the
        /// rig's right hand for a remote player with a rig, and otherwise null.
        /// </summary>
        private static Transform ResolvePlayerHand(byte playerId)
        {
            if (playerId == PlayerIDManager.LocalSmallID) return BoneLib.Player.RightHand?.transform;
            if (NetworkPlayerManager.TryGetPlayer(playerId, out NetworkPlayer player) && player != null && player.HasRig && player.RigRefs.RightHand != null)
                return player.RigRefs.RightHand.transform;
            return null;
        }

        /// <summary>
        /// Finds the rigidbody within 1.25 metres, triggers included, whose centre of mass is
        /// closest to the position, skipping bodies under a RigManager; it returns null when none
        /// qualifies.
        /// </summary>
        private static Rigidbody FindNearestSpinSoundBody(Vector3 position)
        {
            Collider[] hits = Physics.OverlapSphere(position, 1.25f, ~0, QueryTriggerInteraction.Collide);
            Rigidbody bestBody = null;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider hit = hits[i];
                if (hit == null) continue;
                // A collider without an attached rigidbody falls back to the nearest Rigidbody
                // among its parents.
                Rigidbody body = hit.attachedRigidbody ?? hit.GetComponentInParent<Rigidbody>();
                if (body == null || body.GetComponentInParent<RigManager>() != null) continue;
                // Squared distances are compared, which gives the same ordering as real distances.
                float distance = (body.worldCenterOfMass - position).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestBody = body;
                bestDistance = distance;
            }
            return bestBody;
        }

        /// <summary>
        /// Plays the stop cue from the cache, or loads it on demand and stores it in the cache
        /// field before playing.
        /// </summary>
        internal void PlayPrivateStopCue(Vector3 position)
        {
            if (_privateStopSound != null) PlaySpatialSound(_privateStopSound, position, "My Time Stop Sound", 1.35f, 65f);
            else MelonCoroutines.Start(LoadAndPlayLooseSound("mytime.wav", clip => _privateStopSound = clip,
                position, "My Time Stop Sound", 1.35f, 65f));
        }

        internal void PlayPrivateResumeCue(Vector3 position, bool useZero)
        {
            // useZero picks both the cached clip and the file name, and the callback stores a
            // newly loaded clip in the matching field.
            AudioClip clip = useZero ? _privateResumeZeroSound : _privateResumeTokiSound;
            string fileName = useZero ? "zero.wav" : "toki wa ugukidas.wav";
            if (clip != null) PlaySpatialSound(clip, position, "Time Resume Sound", 1.35f, 65f);
            else MelonCoroutines.Start(LoadAndPlayLooseSound(fileName, loaded =>
            {
                if (useZero) _privateResumeZeroSound = loaded; else _privateResumeTokiSound = loaded;
            }, position, "Time Resume Sound", 1.35f, 65f));
        }

        /// <summary>
        /// Decodes a clip in the coroutine's first step, caches it through assign and plays it
        /// once; a missing or failed clip is logged and nothing plays.
        /// </summary>
        private IEnumerator LoadAndPlayLooseSound(string fileName, Action<AudioClip> assign,
            Vector3 position, string objectName, float volume, float maxDistance)
        {
            AudioClip clip = null;
            try { clip = TimeStopAudio.LoadClip(fileName, "Time Stop " + fileName); }
            catch (Exception exception) { LoggerInstance.Warning("Could not decode " + fileName + " on demand: " + exception.Message); }
            if (clip == null)
            {
                LoggerInstance.Warning("Missing public sound at all supported paths: " + fileName);
                yield break;
            }
            assign(clip);
            LoggerInstance.Msg("Loaded and playing embedded/public sound " + fileName + ".");
            PlaySpatialSound(clip, position, objectName, volume, maxDistance);
            yield break;
        }

        /// <summary>
        /// Makes a remote player pass through the local rig for a while: collisions between every
        /// local and remote collider are ignored and every Grip on the remote rig is disabled. An
        /// earlier ghost is restored first.
        /// </summary>
        private void BeginRemoteCounterGhost(byte sender, float duration)
        {
            RestoreRemoteCounterGhost();
            if (BoneLib.Player.RigManager == null || !NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer player) ||
                player == null || !player.HasRig) return;
            Collider[] localColliders = BoneLib.Player.RigManager.GetComponentsInChildren<Collider>(true);
            Collider[] remoteColliders = player.RigRefs.RigManager.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < localColliders.Length; i++)
            {
                if (localColliders[i] == null) continue;
                for (int j = 0; j < remoteColliders.Length; j++)
                {
                    if (remoteColliders[j] == null) continue;
                    // Every pair is recorded for restoring, so the list grows as the product of
                    // both counts: 100 local and 120 remote colliders give 12000 pairs.
                    Physics.IgnoreCollision(localColliders[i], remoteColliders[j], true);
                    _ghostPairs.Add(new CollisionPair { Local = localColliders[i], Remote = remoteColliders[j] });
                }
            }
            Grip[] grips = player.RigRefs.RigManager.GetComponentsInChildren<Grip>(true);
            for (int i = 0; i < grips.Length; i++)
            {
                if (grips[i] == null) continue;
                grips[i].DisableInteraction();
                _ghostDisabledGrips.Add(grips[i]);
            }
            // The end time has a 0.1 second minimum, so a zero duration still ghosts for 0.1
            // seconds.
            _ghostUntil = Time.realtimeSinceStartup + Mathf.Max(0.1f, duration);
        }

        private void UpdateRemoteCounterGhost()
        {
            // A value of -1 marks no ghost as active, so nothing is restored twice.
            if (_ghostUntil > 0f && Time.realtimeSinceStartup >= _ghostUntil) RestoreRemoteCounterGhost();
        }

        /// <summary>
        /// Turns collisions back on for each recorded pair whose colliders both still exist,
        /// re-enables each grip that still exists, and clears the records.
        /// </summary>
        private void RestoreRemoteCounterGhost()
        {
            for (int i = 0; i < _ghostPairs.Count; i++)
                if (_ghostPairs[i].Local != null && _ghostPairs[i].Remote != null)
                    Physics.IgnoreCollision(_ghostPairs[i].Local, _ghostPairs[i].Remote, false);
            for (int i = 0; i < _ghostDisabledGrips.Count; i++)
                if (_ghostDisabledGrips[i] != null) _ghostDisabledGrips[i].EnableInteraction();
            _ghostPairs.Clear();
            _ghostDisabledGrips.Clear();
            _ghostUntil = -1f;
        }

        /// <summary>
        /// The counter vanish lasts at least 0.05 seconds.
        /// </summary>
        private void BeginRemoteCounterVanish(byte sender, float duration)
        {
            BeginRemoteVanish(sender, Time.realtimeSinceStartup + Mathf.Max(0.05f, duration));
        }

        private void BeginRemoteTimeStopVanish(byte sender)
        {
            // With an infinite end time, UpdateRemoteCounterVanish never ends this vanish; only
            // another BeginRemoteVanish or a direct RestoreRemoteCounterVanish does.
            BeginRemoteVanish(sender, float.PositiveInfinity);
        }

        /// <summary>
        /// Only one player can be hidden at a time, because any earlier vanish is restored first.
        /// </summary>
        private void BeginRemoteVanish(byte sender, float until)
        {
            RestoreRemoteCounterVanish();
            _vanishSender = sender;
            _vanishUntil = until;
            _nextVanishRefresh = 0f;
            RefreshRemoteVanish();
        }

        /// <summary>
        /// Hides every renderer on the sender's rig and schedules the next pass; byte.MaxValue
        /// means no sender is set.
        /// </summary>
        private void RefreshRemoteVanish()
        {
            if (_vanishSender == byte.MaxValue) return;
            if (!NetworkPlayerManager.TryGetPlayer(_vanishSender, out NetworkPlayer player) ||
                player == null || !player.HasRig) return;
            Renderer[] renderers = player.RigRefs.RigManager.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                // The original enabled state is saved only the first time a renderer is seen, so
                // later passes do not overwrite it with false.
                if (_vanishedRenderers.IndexOf(renderer) < 0)
                {
                    _vanishedRenderers.Add(renderer);
                    _vanishedRendererStates.Add(renderer.enabled);
                }
                renderer.enabled = false;
            }
            // Passes repeat every 0.25 seconds while the vanish lasts.
            _nextVanishRefresh = Time.realtimeSinceStartup + 0.25f;
        }

        private void UpdateRemoteCounterVanish()
        {
            // A negative end time means inactive; an infinite one never passes this check.
            if (_vanishUntil > 0f && Time.realtimeSinceStartup >= _vanishUntil)
            {
                RestoreRemoteCounterVanish();
                return;
            }
            // Re-apply periodically so renderers that appear later are hidden as well.
            if (_vanishSender != byte.MaxValue && Time.realtimeSinceStartup >= _nextVanishRefresh)
                RefreshRemoteVanish();
        }

        private void RestoreRemoteCounterVanish()
        {
            for (int i = 0; i < _vanishedRenderers.Count; i++)
            {
                Renderer renderer = _vanishedRenderers[i];
                // The two lists are kept in step by index; a renderer without a saved state is
                // left disabled.
                if (renderer != null) renderer.enabled = i < _vanishedRendererStates.Count && _vanishedRendererStates[i];
            }
            _vanishedRenderers.Clear();
            _vanishedRendererStates.Clear();
            _vanishUntil = -1f;
            _vanishSender = byte.MaxValue;
            _nextVanishRefresh = -1f;
        }

        /// <summary>
        /// Keeps at most one glow per remote sender in the dictionary, and passing false removes
        /// that sender's glow.
        /// </summary>
        private void SetRemoteSuperPunchGlow(byte sender, bool active)
        {
            // An existing glow is kept when its parent is the hand from ResolvePlayerHand;
            // otherwise it is replaced. No glow is made for a sender without a rig.
            Transform hand = active ? ResolvePlayerHand(sender, false) : null;
            if (_remoteSuperPunchGlows.TryGetValue(sender, out GameObject glow))
            {
                if (active && glow != null && glow.transform.parent == hand) return;
                if (glow != null) UnityEngine.Object.Destroy(glow);
                _remoteSuperPunchGlows.Remove(sender);
            }
            if (!active || !NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer player) ||
                player == null || !player.HasRig || player.RigRefs.RightHand == null) return;
            GameObject created = CreateHandGlow(player.RigRefs.RightHand.transform, "Remote Super Punch Glow");
            if (created != null) _remoteSuperPunchGlows[sender] = created;
        }

        /// <summary>
        /// Makes a small sphere parented just in front of the hand, gives it a translucent unlit
        /// material when a suitable shader is found, and adds a short-range point light; a null
        /// hand gives null.
        /// </summary>
        private static GameObject CreateHandGlow(Transform hand, string objectName)
        {
            if (hand == null) return null;
            GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            glow.name = objectName;
            glow.transform.SetParent(hand, false);
            glow.transform.localPosition = new Vector3(0f, 0f, 0.06f);
            glow.transform.localRotation = Quaternion.identity;
            glow.transform.localScale = Vector3.one * 0.19f;
            Collider collider = glow.GetComponent<Collider>();
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame.
            if (collider != null) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            MeshRenderer renderer = glow.GetComponent<MeshRenderer>();
            // The shaders are tried in order, and the material is skipped if none is found,
            // leaving the sphere's default material.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (renderer != null && shader != null)
            {
                Material material = new Material(shader);
                Color color = new Color(0.680f, 0.120f, 1f, 0.52f);
                material.color = color;
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                // Where the shader supports it, the material is switched to transparent and drawn
                // in render queue 3000, Unity's transparent queue.
                if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.renderQueue = 3000;
                renderer.material = material;
            }
            Light light = glow.AddComponent<Light>();
            light.color = new Color(0.680f, 0.120f, 1f);
            light.range = 1.6f;
            light.intensity = 7f;
            return glow;
        }

        /// <summary>
        /// Destroys every remote glow that still exists and empties the dictionary.
        /// </summary>
        private void ClearRemoteSuperPunchGlows()
        {
            foreach (GameObject glow in _remoteSuperPunchGlows.Values)
                if (glow != null) UnityEngine.Object.Destroy(glow);
            _remoteSuperPunchGlows.Clear();
        }

        /// <summary>
        /// Shows or hides the glow on the local spin hand, which is the right hand when
        /// _privateAbilityOwner is true and PublicSpinHand otherwise. An existing glow already on
        /// that hand is kept, and any other glow is destroyed before a new one is made.
        /// </summary>
        internal void SetLocalSpinGlow(bool active)
        {
            Hand hand = _privateAbilityOwner ? BoneLib.Player.RightHand : PublicSpinHand;
            if (active && _localSpinGlow != null && hand != null && _localSpinGlow.transform.parent == hand.transform) return;
            if (_localSpinGlow != null)
            {
                UnityEngine.Object.Destroy(_localSpinGlow);
                _localSpinGlow = null;
            }
            if (active && hand != null) _localSpinGlow = CreateHandGlow(hand.transform, "Local Spin Glow");
        }
    }
}

/*
 * Runs a hand-held spin ability and the return flight that can follow a prop throw.
 * UpdatePublicSpin runs each frame: once armed and the grip closes on an object, BeginPublicSpin
 * snapshots its rigidbodies and animators, turns off collisions with the local rig and detaches
 * the hand into a virtual hold. UpdateActivePublicSpinPhysics then spins the bodies about the
 * hand's forward axis at a rising angular speed. EndPublicSpin either throws the target or
 * restores the snapshot, and a thrown prop is queued in _publicSpinReturns.
 * UpdatePublicSpinReturns and UpdatePublicSpinReturnPhysics later home that prop back to the same
 * hand and grab it again.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Network;
using Player = BoneLib.Player;

namespace TimeStopPublic
{
    public sealed partial class TimeStopPublicMod : MelonMod
    {
        /// <summary>
        /// Per-frame state machine for the spin: it handles arming expiry, starting, and the end
        /// conditions. It does nothing while _privateAbilityOwner is set.
        /// </summary>
        private void UpdatePublicSpin()
        {
            if (_privateAbilityOwner)
            {
                return;
            }
            // A running time stop cancels any spin and also unwinds every pending return, so no
            // spin physics overlaps a time stop.
            if (AnyTimeStopRunning())
            {
                CancelPublicSpin(true);
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Arming is a time window measured on the real-time clock. If it lapses before a
            // target is grabbed, it is cleared with a warning.
            if (_publicSpinArmed && now > _publicSpinArmedUntil)
            {
                _publicSpinArmed = false;
                _publicSpinArmedUntil = -1f;
                Notify("Spin expired", "No valid target was grabbed", NotificationType.Warning);
            }
            // A missing hand or controller ends an active spin as a cancel, not a throw.
            if (PublicSpinHand == null || PublicSpinController == null)
            {
                if (_publicSpinActive)
                {
                    EndPublicSpin(false);
                }
                return;
            }

            // Starting and holding a spin needs a grip force of at least 0.72. The looser 0.55
            // threshold is used only for reattaching and for the return logic.
            bool gripHeld = PublicSpinController.GetGripForce() >= 0.72f;
            GameObject heldNow = Player.GetObjectInHand(PublicSpinHand);
            // The spin begins only on a frame where the grip is down and the hand holds something.
            // The early return leaves hold checks for later frames.
            if (_publicSpinArmed && !_publicSpinActive && gripHeld && heldNow != null)
            {
                BeginPublicSpin(heldNow);
                return;
            }

            if (!_publicSpinActive)
            {
                return;
            }

            // During a virtual hold the hand has been detached on purpose, so the object is
            // counted as held. Otherwise the hand's object must be the grabbed one, or lie in the
            // same hierarchy as the spin root in either direction.
            bool stillHeld = _publicSpinVirtualHold ||
                             heldNow != null && (
                                 _publicSpinHeldObject == heldNow ||
                                 (heldNow.transform != null && _publicSpinRoot != null &&
                                  (heldNow.transform.IsChildOf(_publicSpinRoot) || _publicSpinRoot.IsChildOf(heldNow.transform))));
            if (!gripHeld || !stillHeld)
            {
                EndPublicSpin(true);
                return;
            }
            // A virtual hold has no joint, so a leash takes its place. If the primary body drifts
            // more than 0.9 units from the anchor point the hand carries, the spin ends as a
            // normal release, which is a throw.
            if (_publicSpinVirtualHold &&
                _publicSpinPrimaryBody != null &&
                Vector3.Distance(
                    _publicSpinPrimaryBody.position,
                    PublicSpinHand.transform.TransformPoint(_publicSpinAnchorLocalPosition)) > 0.9f)
            {
                EndPublicSpin(true);
            }
        }

        /// <summary>
        /// Sets up a spin on the held object. It is skipped when a spin is already active or a time
        /// stop is running.
        /// </summary>
        private void BeginPublicSpin(GameObject held)
        {
            if (held == null || PublicSpinHand == null || _publicSpinActive || AnyTimeStopRunning())
            {
                return;
            }
            // Objects inside another rig that maps to a network player are refused. The local
            // player's own rig passes this check.
            RigManager ownerRig = held.GetComponentInParent<RigManager>();
            if (ownerRig != null &&
                ownerRig != Player.RigManager &&
                NetworkPlayerManager.TryGetPlayer(ownerRig, out NetworkPlayer networkPlayer) &&
                networkPlayer != null)
            {
                Notify("Spin locked", "Player Spin is owner-only", NotificationType.Warning);
                return;
            }
            _publicSpinArmed = false;
            _publicSpinArmedUntil = -1f;
            _publicSpinHeldObject = held;
            // A PuppetMaster or AIBrain anywhere above the held object makes it an NPC, and the
            // PuppetMaster transform is preferred as root. Otherwise it is a prop rooted at its
            // MarrowEntity, or at the held object when there is no MarrowEntity.
            PuppetMaster master = held.GetComponentInParent<PuppetMaster>();
            AIBrain brain = held.GetComponentInParent<AIBrain>();
            if (master != null || brain != null)
            {
                _publicSpinKind = PublicSpinTargetKind.Npc;
                _publicSpinRoot = master != null ? master.transform : brain.transform;
            }
            else
            {
                _publicSpinKind = PublicSpinTargetKind.Prop;
                MarrowEntity entity = held.GetComponentInParent<MarrowEntity>();
                _publicSpinRoot = entity != null ? entity.transform : held.transform;
            }

            _publicSpinBodies.Clear();
            _publicSpinAnimators.Clear();
            // Bodies are deduplicated by instance ID. Bodies under the local rig are skipped, so
            // the player's own body is never snapshotted or spun.
            HashSet<int> seenBodies = new HashSet<int>();
            if (_publicSpinRoot != null)
            {
                foreach (Rigidbody body in _publicSpinRoot.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (body == null || (Player.RigManager != null && body.transform.IsChildOf(Player.RigManager.transform)) || !seenBodies.Add(body.GetInstanceID()))
                    {
                        continue;
                    }
                    // Kinematic bodies record zero velocities, so a later cancel puts no motion
                    // back into them.
                    _publicSpinBodies.Add(new PublicSpinBodyState
                    {
                        Body = body,
                        OriginalKinematic = body.isKinematic,
                        OriginalConstraints = body.constraints,
                        Velocity = body.isKinematic ? Vector3.zero : body.velocity,
                        AngularVelocity = body.isKinematic ? Vector3.zero : body.angularVelocity,
                        OriginalMaxAngularVelocity = body.maxAngularVelocity
                    });
                    // Raises the angular velocity cap to at least PublicSpinPhysicsAngularLimit so
                    // the rising spin speed is not cut off. EndPublicSpin puts the original cap
                    // back.
                    body.maxAngularVelocity = Mathf.Max(body.maxAngularVelocity, PublicSpinPhysicsAngularLimit);
                }
                if (_publicSpinKind == PublicSpinTargetKind.Npc)
                {
                    // NPC animators are frozen at speed 0 for the spin, and their previous speed
                    // is stored for restoring.
                    foreach (Animator animator in _publicSpinRoot.GetComponentsInChildren<Animator>(true))
                    {
                        if (animator == null)
                        {
                            continue;
                        }
                        _publicSpinAnimators.Add(new AnimatorState { Animator = animator, Speed = animator.speed });
                        animator.speed = 0f;
                    }
                }
            }

            // The primary body is the nearest rigidbody above the held object, or else the first
            // one under the root. It drives the leash, the throw and the return.
            _publicSpinPrimaryBody = held.GetComponentInParent<Rigidbody>();
            if (_publicSpinPrimaryBody == null && _publicSpinRoot != null)
            {
                _publicSpinPrimaryBody = _publicSpinRoot.GetComponentInChildren<Rigidbody>(true);
            }
            // Stores the body's offset in hand space, so the target point follows the hand as it
            // moves and turns. With no body the offset is the hand origin.
            _publicSpinAnchorLocalPosition = _publicSpinPrimaryBody == null
                ? Vector3.zero
                : PublicSpinHand.transform.InverseTransformPoint(_publicSpinPrimaryBody.position);
            // The collision ghost needs _publicSpinRoot, and the virtual hold needs
            // _publicSpinPrimaryBody, so both run after those fields are set.
            BeginPublicSpinCollisionGhost();
            BeginPublicVirtualSpinHold();
            _publicSpinAngularSpeedDegrees = 0f;
            _publicSpinActive = true;
            TimeStopPublicBridge.PlayAndBroadcastSpinStart(
                PublicSpinHand.transform.position,
                _publicSpinLeft);
            Notify("SPIN!", _publicSpinKind.ToString(), NotificationType.Success);
        }

        /// <summary>
        /// Runs per fixed step, since it advances by Time.fixedDeltaTime. It moves the spun bodies
        /// only while a spin is active and no time stop runs.
        /// </summary>
        private void UpdateActivePublicSpinPhysics()
        {
            if (!_publicSpinActive || AnyTimeStopRunning() || PublicSpinHand == null)
            {
                return;
            }

            // For props, a frame is skipped whenever the bridge does not report control of the
            // primary body.
            if (_publicSpinKind == PublicSpinTargetKind.Prop &&
                !TimeStopPublicBridge.MaintainBodyControl(_publicSpinPrimaryBody))
            {
                return;
            }

            Transform hand = PublicSpinHand.transform;
            // The spin axis is the hand's forward direction. Vector3.up is the fallback when
            // forward is near zero length.
            Vector3 axis = hand.forward.sqrMagnitude > 0.001f ? hand.forward.normalized : Vector3.up;
            Vector3 origin = hand.position;
            Vector3 desiredAnchor = hand.TransformPoint(_publicSpinAnchorLocalPosition);
            // Speed ramps linearly with no cap in this method. After n steps it equals n ×
            // PublicSpinAngularAcceleration × fixedDeltaTime degrees per second, and deltaRotation
            // is that speed turned into one step's angle.
            _publicSpinAngularSpeedDegrees += PublicSpinAngularAcceleration * Time.fixedDeltaTime;
            float angularSpeed = _publicSpinAngularSpeedDegrees * Mathf.Deg2Rad;
            Quaternion deltaRotation = Quaternion.AngleAxis(_publicSpinAngularSpeedDegrees * Time.fixedDeltaTime, axis);

            if (_publicSpinKind == PublicSpinTargetKind.Prop && _publicSpinPrimaryBody != null)
            {
                if (!_publicSpinPrimaryBody.isKinematic)
                {
                    Vector3 handVelocity = PublicSpinController == null
                        ? Vector3.zero
                        : PublicSpinController.GetRelativeVelocityInWorld();
                    // A spring toward the anchor at gain 14, added to the hand's velocity and
                    // capped at magnitude 14. With a still hand, an offset of 0.5 gives 7, while
                    // an offset of 2 gives 28, which is capped to 14.
                    _publicSpinPrimaryBody.velocity = Vector3.ClampMagnitude(
                        handVelocity + (desiredAnchor - _publicSpinPrimaryBody.position) * 14f,
                        14f);
                    _publicSpinPrimaryBody.angularVelocity = axis * angularSpeed;
                }
                // The rotation is applied by MoveRotation even when the body is kinematic. In that
                // case its velocities are left untouched.
                _publicSpinPrimaryBody.MoveRotation(deltaRotation * _publicSpinPrimaryBody.rotation);
                return;
            }

            if (_publicSpinKind != PublicSpinTargetKind.Npc)
            {
                return;
            }
            // Kinematic or destroyed NPC bodies are skipped, so only simulated limbs are driven.
            foreach (PublicSpinBodyState state in _publicSpinBodies)
            {
                Rigidbody body = state.Body;
                if (body == null || body.isKinematic)
                {
                    continue;
                }
                // The NPC's primary body gets the same anchor spring as a prop, so the rest of the
                // ragdoll hangs off it.
                if (body == _publicSpinPrimaryBody)
                {
                    Vector3 handVelocity = PublicSpinController == null
                        ? Vector3.zero
                        : PublicSpinController.GetRelativeVelocityInWorld();
                    body.velocity = Vector3.ClampMagnitude(
                        handVelocity + (desiredAnchor - body.position) * 14f,
                        14f);
                    body.angularVelocity = axis * angularSpeed;
                    body.MoveRotation(deltaRotation * body.rotation);
                    body.WakeUp();
                    continue;
                }
                // Other limbs orbit the hand. They move tangentially at 7, and are pulled toward
                // the hand at 11 times their distance, capped at 9. The current velocity moves 72%
                // of the way to that blend each step.
                Vector3 radial = body.worldCenterOfMass - origin;
                Vector3 tangential = Vector3.Cross(axis, radial).normalized;
                Vector3 follow = Vector3.ClampMagnitude((origin - body.worldCenterOfMass) * 11f, 9f);
                body.velocity = Vector3.Lerp(body.velocity, follow + tangential * 7f, 0.72f);
                body.angularVelocity = axis * angularSpeed;
                // The body's position is rotated about the hand origin by this step's angle, so
                // limbs sweep around the hand rather than only turning in place.
                body.MovePosition(origin + deltaRotation * (body.position - origin));
                body.MoveRotation(deltaRotation * body.rotation);
                body.WakeUp();
            }
        }

        /// <summary>
        /// With releasedNormally true the target is thrown. With false it is a cancel that restores
        /// the snapshotted velocities. Calling it when no spin is active still releases body
        /// control, undoes the collision ghost and clears arming.
        /// </summary>
        private void EndPublicSpin(bool releasedNormally)
        {
            TimeStopPublicBridge.ReleaseBodyControl(_publicSpinPrimaryBody);
            if (!_publicSpinActive)
            {
                RestorePublicSpinCollisionGhost();
                _publicSpinArmed = false;
                _publicSpinArmedUntil = -1f;
                return;
            }

            // The axis and hand velocity are captured before any body state is restored. Without a
            // hand, the axis falls back to Vector3.forward.
            Vector3 axis = PublicSpinHand == null
                ? Vector3.forward
                : PublicSpinHand.transform.forward.normalized;
            Vector3 handVelocity = PublicSpinController == null
                ? Vector3.zero
                : PublicSpinController.GetRelativeVelocityInWorld();
            foreach (PublicSpinBodyState state in _publicSpinBodies)
            {
                if (state.Body == null)
                {
                    continue;
                }
                // Bodies the bridge refuses to restore keep their current physics settings.
                if (!TimeStopPublicBridge.CanRestoreBodyPhysics(state.Body))
                {
                    continue;
                }
                state.Body.isKinematic = state.OriginalKinematic;
                state.Body.constraints = state.OriginalConstraints;
                state.Body.maxAngularVelocity = state.OriginalMaxAngularVelocity;
                // The current useGravity and drag are passed through, because the spin does not
                // change them.
                RestoreControlledProp(
                    state.Body,
                    state.OriginalKinematic,
                    state.OriginalConstraints,
                    state.Body.useGravity,
                    state.Body.drag);
                // On a cancel, only bodies that were originally non-kinematic get their pre-spin
                // velocities back.
                if (!releasedNormally && !state.OriginalKinematic)
                {
                    state.Body.velocity = state.Velocity;
                    state.Body.angularVelocity = state.AngularVelocity;
                    state.Body.WakeUp();
                }
            }
            foreach (AnimatorState state in _publicSpinAnimators)
            {
                if (state.Animator != null)
                {
                    state.Animator.speed = state.Speed;
                }
            }
            if (releasedNormally && _publicSpinKind == PublicSpinTargetKind.Npc)
            {
                // An NPC throw gives every non-kinematic limb the same velocity: the configured
                // speed clamped to at least 1 and at most MaximumPublicSpinThrowSpeed along the
                // axis, plus 1.5 upward. A setting of 0.5 gives axis × 1 + up × 1.5.
                Vector3 throwVelocity = axis * Mathf.Clamp(_publicSpinNpcThrowSpeed.Value, 1f, MaximumPublicSpinThrowSpeed) +
                                        Vector3.up * 1.5f;
                float angularSpeed = _publicSpinAngularSpeedDegrees * Mathf.Deg2Rad;
                foreach (PublicSpinBodyState state in _publicSpinBodies)
                {
                    if (state.Body != null && !state.OriginalKinematic)
                    {
                        state.Body.velocity = throwVelocity;
                        state.Body.angularVelocity = axis * angularSpeed;
                        state.Body.WakeUp();
                    }
                }
                TimeStopPublicBridge.PlayAndBroadcastSpinFlying(_publicSpinPrimaryBody);
            }
            else if (releasedNormally && _publicSpinKind == PublicSpinTargetKind.Prop && _publicSpinPrimaryBody != null)
            {
                // A prop flies along the hand's velocity when the hand moves at 1 or faster, and
                // along the spin axis otherwise.
                Vector3 releaseDir = handVelocity.magnitude >= 1f ? handVelocity.normalized : axis;
                if (!_publicSpinPrimaryBody.isKinematic)
                {
                    _publicSpinPrimaryBody.velocity = releaseDir * Mathf.Clamp(
                        _publicSpinThrowSpeed.Value,
                        1f,
                        MaximumPublicSpinThrowSpeed);
                    _publicSpinPrimaryBody.angularVelocity = axis *
                                                             (_publicSpinAngularSpeedDegrees * Mathf.Deg2Rad);
                    _publicSpinPrimaryBody.WakeUp();
                }
                TimeStopPublicBridge.PlayAndBroadcastSpinFlying(_publicSpinPrimaryBody);
                // An existing relay is reused, so repeated throws of the same prop do not stack
                // components.
                SpinThrownImpactRelay impactRelay =
                    _publicSpinPrimaryBody.GetComponent<SpinThrownImpactRelay>() ??
                    _publicSpinPrimaryBody.gameObject.AddComponent<SpinThrownImpactRelay>();
                impactRelay.Initialize(
                    _publicSpinPrimaryBody,
                    PublicSpinNpcImpactHeight,
                    PublicSpinPlayerImpactHeight,
                    15f);
                // ReturnAt is clamped between 0.25 s and 10 s, and the
                // entry is dropped after 20 s regardless. RequireGrabRelease is set when the grip
                // is still down at release, so a throw made with the grip held cannot start homing
                // until the grip is let go once.
                _publicSpinReturns.Add(new PublicSpinReturnState
                {
                    LeftHand = _publicSpinLeft,
                    Root = _publicSpinRoot == null ? _publicSpinHeldObject : _publicSpinRoot.gameObject,
                    GrabObject = _publicSpinHeldObject,
                    Body = _publicSpinPrimaryBody,
                    ReturnAt = Time.realtimeSinceStartup + Mathf.Clamp(
                        _publicSpinHomingDelay.Value,
                        0.25f,
                        10f),
                    ExpiresAt = Time.realtimeSinceStartup + 20f,
                    OriginalUseGravity = _publicSpinPrimaryBody.useGravity,
                    OriginalDrag = _publicSpinPrimaryBody.drag,
                    RequireGrabRelease = PublicSpinController != null &&
                                         PublicSpinController.GetGripForce() >= 0.55f
                });
            }
            // When a cancel ends a virtual hold while the grip is still down and the hand is
            // empty, the object is reattached to the hand. A failed attach is only logged.
            if (!releasedNormally && _publicSpinVirtualHold && _publicSpinHeldObject != null &&
                PublicSpinHand != null && PublicSpinController != null &&
                Player.GetObjectInHand(PublicSpinHand) == null &&
                PublicSpinController.GetGripForce() >= 0.55f)
            {
                try
                {
                    PublicSpinHand.AttachObject(_publicSpinHeldObject);
                }
                catch (Exception ex)
                {
                    LoggerInstance.Warning("Could not restore public Spin grab: " + ex.Message);
                }
            }

            // Spin fields are reset last because every step above reads them. The next spin starts
            // from an unarmed, zero-speed state.
            RestorePublicSpinCollisionGhost();
            _publicSpinBodies.Clear();
            _publicSpinAnimators.Clear();
            _publicSpinActive = false;
            _publicSpinVirtualHold = false;
            _publicSpinArmed = false;
            _publicSpinArmedUntil = -1f;
            _publicSpinAngularSpeedDegrees = 0f;
            _publicSpinHeldObject = null;
            _publicSpinRoot = null;
            _publicSpinPrimaryBody = null;
        }

        /// <summary>
        /// Replaces the hand's grab with physics-driven holding: the grip is detached and the
        /// primary body's motion zeroed. Each detach step swallows its own exceptions. If
        /// DetachObject throws, the failure is logged and _publicSpinVirtualHold stays false, so
        /// UpdatePublicSpin goes back to checking the hand's actual held object.
        /// </summary>
        private void BeginPublicVirtualSpinHold()
        {
            _publicSpinVirtualHold = false;
            if (PublicSpinHand == null || _publicSpinPrimaryBody == null)
            {
                return;
            }
            try
            {
                Grip receiver = PublicSpinHand.AttachedReceiver as Grip;
                if (receiver != null)
                {
                    try { receiver.TryDetach(PublicSpinHand); } catch { }
                    try { PublicSpinHand.DetachJoint(true, receiver); } catch { }
                }
                try { PublicSpinHand.DetachIgnoreBodyJoints(); } catch { }
                PublicSpinHand.DetachObject();
                _publicSpinPrimaryBody.velocity = Vector3.zero;
                _publicSpinPrimaryBody.angularVelocity = Vector3.zero;
                _publicSpinVirtualHold = true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Public Spin virtual hold fallback: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores any earlier pairs first, so no ignored pair is left behind. Every local-rig
        /// collider is then paired with every collider under the spin root, except those under the
        /// rig itself, so the work grows with the product of the two counts.
        /// </summary>
        private void BeginPublicSpinCollisionGhost()
        {
            RestorePublicSpinCollisionGhost();
            if (Player.RigManager == null || _publicSpinRoot == null)
            {
                return;
            }
            Collider[] localColliders = Player.RigManager.GetComponentsInChildren<Collider>(true);
            Collider[] remoteColliders = _publicSpinRoot.GetComponentsInChildren<Collider>(true);
            foreach (Collider local in localColliders)
            {
                foreach (Collider remote in remoteColliders)
                {
                    if (local == null || remote == null || local == remote ||
                        remote.transform.IsChildOf(Player.RigManager.transform))
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(local, remote, true);
                    // Each ignored pair is recorded so RestorePublicSpinCollisionGhost can turn
                    // collision back on.
                    _publicSpinIgnoredCollisions.Add(new CollisionPair { Local = local, Remote = remote });
                }
            }
        }

        /// <summary>
        /// Re-enables every recorded pair and skips pairs whose colliders were destroyed. The list
        /// is cleared afterward, so calling this twice is harmless.
        /// </summary>
        private void RestorePublicSpinCollisionGhost()
        {
            foreach (CollisionPair pair in _publicSpinIgnoredCollisions)
            {
                if (pair.Local != null && pair.Remote != null)
                {
                    Physics.IgnoreCollision(pair.Local, pair.Remote, false);
                }
            }
            _publicSpinIgnoredCollisions.Clear();
        }

        /// <summary>
        /// Ends any spin as a non-throw and clears arming. With restoreReturns true, it also
        /// restores and drops every pending return.
        /// </summary>
        private void CancelPublicSpin(bool restoreReturns)
        {
            EndPublicSpin(false);
            _publicSpinArmed = false;
            _publicSpinArmedUntil = -1f;
            if (!restoreReturns)
            {
                return;
            }
            foreach (PublicSpinReturnState state in _publicSpinReturns)
            {
                RestorePublicSpinReturn(state);
            }
            _publicSpinReturns.Clear();
        }

        /// <summary>
        /// Loops backward so RemoveAt does not skip entries. Each return waits for the grip release
        /// it may require, then its delay, then a closed grip. It then homes the prop and ends it
        /// on reaching the hand.
        /// </summary>
        private void UpdatePublicSpinReturns()
        {
            float now = Time.realtimeSinceStartup;
            for (int index = _publicSpinReturns.Count - 1; index >= 0; index--)
            {
                PublicSpinReturnState state = _publicSpinReturns[index];
                Hand hand = state.LeftHand ? Player.LeftHand : Player.RightHand;
                BaseController controller = state.LeftHand ? Player.LeftController : Player.RightController;
                // An entry is dropped, with its body state restored, when its body or root is
                // destroyed or after 20 seconds.
                if (state.Body == null || state.Root == null || now >= state.ExpiresAt)
                {
                    RestorePublicSpinReturn(state);
                    _publicSpinReturns.RemoveAt(index);
                    continue;
                }

                bool gripHeldNow = controller != null && controller.GetGripForce() >= 0.55f;
                // The frame on which the grip is first seen below 0.55 only clears the flag.
                // Homing can start on a later frame at the earliest.
                if (state.RequireGrabRelease)
                {
                    if (!gripHeldNow)
                    {
                        state.RequireGrabRelease = false;
                    }
                    continue;
                }
                if (now < state.ReturnAt)
                {
                    continue;
                }
                if (hand == null)
                {
                    continue;
                }
                // Letting go of the grip stops a homing prop. The part of its velocity aimed at
                // the hand is removed first, so it does not keep flying into the player. Before
                // homing starts, an open grip just keeps the entry waiting.
                if (!gripHeldNow)
                {
                    if (state.Homing)
                    {
                        Vector3 backward = hand.transform.position - state.Body.worldCenterOfMass;
                        if (backward.sqrMagnitude > 0.0001f)
                        {
                            Vector3 backwardDir = backward.normalized;
                            float backwardSpeed = Vector3.Dot(state.Body.velocity, backwardDir);
                            if (backwardSpeed > 0f)
                            {
                                state.Body.velocity -= backwardDir * backwardSpeed;
                            }
                        }
                        RestorePublicSpinReturn(state);
                        _publicSpinReturns.RemoveAt(index);
                    }
                    continue;
                }
                // In a networked session the prop's NetworkEntity is looked up through a
                // MarrowEntity above or below the root. Homing waits until that entity is
                // registered and locally owned.
                if (NetworkInfo.HasServer)
                {
                    if (state.Entity == null || !state.Entity.IsRegistered)
                    {
                        MarrowEntity marrow = state.Root.GetComponentInParent<MarrowEntity>() ??
                                              state.Root.GetComponentInChildren<MarrowEntity>(true);
                        if (marrow != null && IMarrowEntityExtender.Cache.TryGet(marrow, out NetworkEntity foundEntity))
                        {
                            state.Entity = foundEntity;
                        }
                    }
                    if (state.Entity == null || !state.Entity.IsRegistered)
                    {
                        continue;
                    }
                    if (!state.Entity.IsOwner)
                    {
                        // Ownership is requested at most every 0.5 seconds, and not at all while
                        // the entity is owner-locked.
                        if (now >= state.NextOwnership && !state.Entity.IsOwnerLocked)
                        {
                            state.NextOwnership = now + 0.5f;
                            NetworkEntityManager.TakeOwnership(state.Entity);
                        }
                        continue;
                    }
                    NetworkProp controlledProp = state.Entity.GetExtender<NetworkProp>();
                    controlledProp?.Unfreeze();
                    TimeStopPublicBridge.MaintainPropControl(state.Entity);
                }
                // Other hands are pried off the root on the first homing frame and then every 0.5
                // seconds.
                if (!state.Homing || now >= state.NextDetachAt)
                {
                    ForceDetachAllPublicHands(state.Root);
                    state.NextDetachAt = now + 0.5f;
                }
                // The homing effect is played and broadcast once, on the frame homing starts.
                bool firstHomingFrame = !state.Homing;
                state.Homing = true;
                if (firstHomingFrame)
                {
                    TimeStopPublicBridge.PlayAndBroadcastSpinHoming(state.Body, state.LeftHand);
                }
                // Gravity is turned off and drag set low while homing. RestorePublicSpinReturn
                // restores the saved original values.
                state.Body.useGravity = false;
                state.Body.drag = 0.15f;
                if (now >= state.NextPropCollisionScan)
                {
                    state.NextPropCollisionScan = now + 0.5f;
                    IgnorePublicSpinReturnPropCollisions(state);
                }

                Vector3 delta = hand.transform.position - state.Body.worldCenterOfMass;

                // Within 0.22 of the hand, the prop is stopped and grabbed if the hand is empty.
                // The entry is removed only once the hand actually holds something; otherwise the
                // grab is retried next frame.
                if (delta.magnitude <= 0.22f)
                {
                    state.Body.velocity = Vector3.zero;
                    state.Body.angularVelocity = Vector3.zero;
                    GameObject handHeldNow = Player.GetObjectInHand(hand);
                    if (handHeldNow == null && gripHeldNow)
                    {
                        try
                        {
                            hand.AttachObject(state.GrabObject ?? state.Root);
                        }
                        catch (Exception ex)
                        {
                            LoggerInstance.Warning("Public Spin auto-grab fallback: " + ex.Message);
                        }
                    }
                    if (Player.GetObjectInHand(hand) != null)
                    {
                        RestorePublicSpinReturn(state);
                        _publicSpinReturns.RemoveAt(index);
                    }
                }
            }
        }

        /// <summary>
        /// Per fixed step, each homing prop is steered toward its hand while the bridge keeps
        /// control of its body. Nothing moves during a time stop.
        /// </summary>
        private void UpdatePublicSpinReturnPhysics()
        {
            if (AnyTimeStopRunning())
            {
                return;
            }
            foreach (PublicSpinReturnState state in _publicSpinReturns)
            {
                Hand hand = state.LeftHand ? Player.LeftHand : Player.RightHand;
                if (hand == null)
                {
                    continue;
                }
                Vector3 target = hand.transform.position;
                if (state.Homing && state.Body != null && !state.Body.isKinematic &&
                    TimeStopPublicBridge.MaintainBodyControl(state.Body))
                {
                    Vector3 delta = target - state.Body.worldCenterOfMass;
                    // The speed ceiling is the configured speed clamped to at least 2 and at most
                    // MaximumPublicSpinHomingSpeed. The target speed is six times the distance,
                    // clamped to at least 1.5 and at most that ceiling: a distance of 0.1 gives
                    // 1.5, and a distance of 1 gives 6 when the ceiling allows it.
                    float homingSpeed = Mathf.Clamp(_publicSpinHomingSpeed.Value, 2f, MaximumPublicSpinHomingSpeed);
                    float desiredMagnitude = Mathf.Clamp(delta.magnitude * 6f, 1.5f, homingSpeed);
                    Vector3 homingVelocity = delta.sqrMagnitude > 0.0001f
                        ? delta.normalized * desiredMagnitude
                        : Vector3.zero;
                    // Velocity changes by at most 32 × fixedDeltaTime per step, so the prop curves
                    // toward the hand instead of snapping. At a step of 0.02 that is 0.64 per
                    // step.
                    state.Body.velocity = Vector3.MoveTowards(
                        state.Body.velocity,
                        homingVelocity,
                        32f * Time.fixedDeltaTime);
                    // A fixed spin of 12 radians per second about the hand's forward axis keeps
                    // the prop turning while it returns.
                    state.Body.angularVelocity = hand.transform.forward * 12f;
                    state.Body.WakeUp();
                }
            }
        }

        /// <summary>
        /// Releases the network and body control, undoes the prop-collision ignores, and then
        /// restores gravity and drag. When the body has a MarrowBody with default rigidbody info,
        /// the kinematic flag and constraints are reset from that info.
        /// </summary>
        private static void RestorePublicSpinReturn(PublicSpinReturnState state)
        {
            if (state == null)
            {
                return;
            }
            TimeStopPublicBridge.ReleasePropControl(state.Entity);
            TimeStopPublicBridge.ReleaseBodyControl(state.Body);
            RestorePublicSpinReturnPropCollisions(state);
            if (state.Body == null)
            {
                return;
            }
            state.Body.useGravity = state.OriginalUseGravity;
            state.Body.drag = state.OriginalDrag;
            RigidbodyInfo rigidbodyInfo = state.Body.GetComponent<MarrowBody>()?._defaultRigidbodyInfo;
            if (rigidbodyInfo != null)
            {
                Instance?.RestoreControlledProp(
                    state.Body,
                    rigidbodyInfo.isKinematic,
                    rigidbodyInfo.constraints,
                    state.OriginalUseGravity,
                    state.OriginalDrag);
            }
        }

        /// <summary>
        /// Turns off collisions between the returning prop and nearby rigidbodies within 9 units on
        /// every layer, with triggers ignored. Its own hierarchy, other players' rigs and NPCs are
        /// left colliding, while the local rig's bodies are included.
        /// </summary>
        private static void IgnorePublicSpinReturnPropCollisions(PublicSpinReturnState state)
        {
            if (state?.Root == null || state.Body == null)
            {
                return;
            }
            // The prop's colliders are gathered once and cached on the state.
            // RestorePublicSpinReturnPropCollisions clears that cache.
            Collider[] returningColliders = state.ReturningColliders ??= state.Root.GetComponentsInChildren<Collider>(true);
            Collider[] nearbyColliders = Physics.OverlapSphere(
                state.Body.worldCenterOfMass,
                9f,
                ~0,
                QueryTriggerInteraction.Ignore);
            foreach (Collider other in nearbyColliders)
            {
                // Scanning stops once 512 ignored pairs have been recorded, which bounds the work
                // done on repeated scans.
                if (other == null || state.IgnoredPropCollisions.Count >= 512)
                {
                    break;
                }
                Rigidbody otherBody = other.attachedRigidbody ?? other.GetComponentInParent<Rigidbody>();
                if (otherBody == null || otherBody == state.Body ||
                    other.transform.IsChildOf(state.Root.transform) ||
                    state.Root.transform.IsChildOf(other.transform))
                {
                    continue;
                }
                RigManager otherRig = otherBody.GetComponentInParent<RigManager>();
                if (otherRig != null && otherRig != Player.RigManager)
                {
                    continue;
                }
                if (otherBody.GetComponentInParent<PuppetMaster>() != null ||
                    otherBody.GetComponentInParent<AIBrain>() != null)
                {
                    continue;
                }
                foreach (Collider mine in returningColliders)
                {
                    if (mine == null || other == null || mine == other)
                    {
                        continue;
                    }
                    // The pair key deduplicates pairs across scans, so rescans every 0.5 seconds
                    // do not add the same pair again.
                    ulong key = GetPublicCollisionPairKey(mine, other);
                    if (!state.IgnoredPropCollisionKeys.Add(key))
                    {
                        continue;
                    }
                    Physics.IgnoreCollision(mine, other, true);
                    state.IgnoredPropCollisions.Add(new CollisionPair { Local = mine, Remote = other });
                }
            }
        }

        /// <summary>
        /// Re-enables every ignored pair and resets the scan and detach timers and the collider
        /// cache. An entry restored here starts fresh if it keeps being processed.
        /// </summary>
        private static void RestorePublicSpinReturnPropCollisions(PublicSpinReturnState state)
        {
            if (state == null)
            {
                return;
            }
            foreach (CollisionPair pair in state.IgnoredPropCollisions)
            {
                if (pair.Local != null && pair.Remote != null)
                {
                    Physics.IgnoreCollision(pair.Local, pair.Remote, false);
                }
            }
            state.IgnoredPropCollisions.Clear();
            state.IgnoredPropCollisionKeys.Clear();
            state.NextPropCollisionScan = 0f;
            state.NextDetachAt = 0f;
            state.ReturningColliders = null;
        }
    }
}

/*
 * Connects local ability actions to the multiplayer layer. Most public methods first apply an
 * effect locally through TimeStopPublicMod.Instance. They then pack their parameters into a
 * TimeStopPublicData message and relay it reliably to the other clients. The numeric fields of
 * that message are reused per action: Radius may carry an entity ID, a fraction, a height or a
 * launch speed, and Duration or MoveDuration often carry 1/0 flags. Send relays only when the
 * local player is the private ability owner and a server exists. SendPublicSpin and
 * SendPublicHealing relay only their own whitelisted actions, and SendControl only needs a server.
 * The remaining types hold small timing and healing rules plus Harmony patches that let the mod
 * veto projectile updates, explosions and ownership requests.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Il2CppSLZ.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

namespace TimeStopPublic
{
    internal static class TimeStopPublicBridge
    {
        internal static Func<Rigidbody, bool> PrivateBodyDriven;
        /// <summary>
        /// Byte sentinel for "no player".
        /// </summary>
        public const byte NoTarget = 255;

        internal static bool IsAbilityAura(GameObject root) => TimeStopPublicMod.IsAbilityAura(root);
        /// <summary>
        /// Applies the hand effect for the local player first, then broadcasts it. Duration encodes
        /// the state: 3 while active, 0 to switch off.
        /// </summary>
        public static void SetHealHands(bool active)
        {
            TimeStopPublicMod.Instance?.SetHealHands(PlayerIDManager.LocalSmallID, active);
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.HealHands, Duration = active ? 3f : 0f });
        }
        /// <summary>
        /// The local change happens even for unsynced props. Only a registered entity is broadcast,
        /// because the message identifies the prop by entity.ID stored in Radius. Initiator is the
        /// native aura transport byte when that transport is enabled, otherwise 0.
        /// </summary>
        public static void SetHealProp(GameObject root, LabFusion.Entities.NetworkEntity entity, bool active)
        {
            TimeStopPublicMod.Instance?.SetHealProp(root, active, true);
            if (entity == null || !entity.IsRegistered) return;
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.HealProp, Initiator = TimeStopPublicMod.UseNativeAuraTransport ? TimeStopPublicMod.NativeAuraTransport : (byte)0,
                Radius = entity.ID, Duration = active ? 30f : 0f
            });
        }

        /// <summary>
        /// When the target is the local player, the effect is received directly and nothing goes on
        /// the network. Otherwise the heal fraction travels in Radius.
        /// </summary>
        public static void HealPlayer(byte player, float fraction)
        {
            TimeStopPublicData data = new TimeStopPublicData
            { Action = TimeStopPublicAction.HealPlayer, TargetPlayer = player, Radius = fraction };
            if (player == PlayerIDManager.LocalSmallID) TimeStopPublicMod.Instance?.ReceiveHealEffect(PlayerIDManager.LocalSmallID, data);
            else Send(data);
        }
        public static void HealPlayerStrike(byte player, float amount)
        {
            // Radius is an absolute amount here; MoveDuration marks a strike.
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.HealPlayer, TargetPlayer = player,
                Radius = Mathf.Clamp(amount, 0f, 100000f), MoveDuration = 1f });
        }
        /// <summary>
        /// Rejects null, NaN or infinite amounts, and amounts of zero or less. Without a registered
        /// Fusion entity for the brain's PuppetMaster, the heal is queued locally instead of sent.
        /// </summary>
        public static void HealBrain(AIBrain brain, float amount)
        {
            if (brain == null || !float.IsFinite(amount) || amount <= 0f) return;
            NetworkEntity entity = null;
            if (brain.puppetMaster != null) PuppetMasterExtender.Cache.TryGet(brain.puppetMaster, out entity);
            if (entity == null || !entity.IsRegistered)
            {
                TimeStopPublicMod.Instance?.QueueLocalHealing(brain, amount);
                return;
            }
            SendNpcHeal(entity, amount);
        }
        public static void HealEnemy(Il2CppSLZ.Bonelab.Enemy_Health health, float amount)
        {
            if (health == null || !float.IsFinite(amount) || amount <= 0f) return;
            // Bonelab's health component sometimes lives on the entity child,
            // not on the MarrowEntity root. Search instead of assuming layout.
            MarrowEntity marrowEntity = health.GetComponentInParent<MarrowEntity>() ?? health.GetComponentInChildren<MarrowEntity>(true);
            // If the health component has no MarrowEntity anywhere nearby, or that entity is not a
            // registered network entity, the heal stays local.
            if (marrowEntity == null || !IMarrowEntityExtender.Cache.TryGet(marrowEntity, out var entity) || !entity.IsRegistered)
            {
                TimeStopPublicMod.Instance?.QueueLocalHealing(health, amount);
                return;
            }
            SendNpcHeal(entity, amount);
        }
        /// <summary>
        /// Heals on this client first and then broadcasts. The entity ID goes in Radius and the
        /// amount, capped at 100000, in Duration. Because Send requires the private ability owner,
        /// other players only get the local part.
        /// </summary>
        private static void SendNpcHeal(NetworkEntity entity, float amount)
        {
            TimeStopPublicData data = new TimeStopPublicData
            {
                Action = TimeStopPublicAction.HealNpc, Radius = entity.ID,
                Duration = Mathf.Min(amount, 100000f)
            };
            TimeStopPublicMod.Instance?.ReceiveNpcHealing(data);
            Send(data);
        }
        /// <summary>
        /// Finds the network entity in this order: a PuppetMaster in the parents or children, then
        /// the PuppetMaster of a nearby AIBrain, and finally a parent MarrowEntity. The
        /// MarrowEntity is consulted only when the PuppetMaster route found nothing.
        /// </summary>
        public static void HealNpc(Il2CppSLZ.Marrow.Health health, float amount)
        {
            if (health == null || !float.IsFinite(amount) || amount <= 0f) return;
            NetworkEntity entity = null;
            PuppetMaster puppetMaster = health.GetComponentInParent<PuppetMaster>() ?? health.GetComponentInChildren<PuppetMaster>(true);
            AIBrain brain = health.GetComponentInParent<AIBrain>() ?? health.GetComponentInChildren<AIBrain>(true);
            if (puppetMaster == null) puppetMaster = brain?.puppetMaster;
            if (puppetMaster != null) PuppetMasterExtender.Cache.TryGet(puppetMaster, out entity);
            MarrowEntity marrowEntity = health.GetComponentInParent<MarrowEntity>();
            if (entity == null && marrowEntity != null) IMarrowEntityExtender.Cache.TryGet(marrowEntity, out entity);
            if (entity == null || !entity.IsRegistered)
            {
                TimeStopPublicMod.Instance?.QueueLocalHealing(health, amount);
                return;
            }
            SendNpcHeal(entity, amount);
        }

        /// <summary>
        /// Same pattern as the heal glow: the local glow always changes, and only registered
        /// entities are broadcast. Duration 3 means on and 0 means off.
        /// </summary>
        public static void SetMassSpinTargetGlow(GameObject root, NetworkEntity entity, bool active)
        {
            TimeStopPublicMod.Instance?.SetMassSpinTargetGlow(root, active);
            if (entity == null || !entity.IsRegistered) return;
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.MassSpinTargetGlow, Radius = entity.ID,
                Duration = active ? 3f : 0f, TargetPlayer = NoTarget
            });
        }

        public static void SetMassSpinHandGlow(bool active)
        {
            TimeStopPublicMod.Instance?.SetMassSpinHandGlow(PlayerIDManager.LocalSmallID, active);
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.MassSpinHandGlow,
                Duration = active ? 3f : 0f, TargetPlayer = NoTarget
            });
        }

        /// <summary>
        /// TargetPlayer is reused as a hand flag, 1 for left and 0 for right. MoveDuration is 1
        /// when the glow is attached and 0 otherwise. Radius carries the entity ID.
        /// </summary>
        public static void SetNaosuGlow(GameObject root, NetworkEntity entity, bool left, bool active, bool attached = true)
        {
            TimeStopPublicMod.Instance?.SetNaosuGlow(PlayerIDManager.LocalSmallID, root, left, active, attached, true);
            if (entity == null || !entity.IsRegistered) return;
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.NaosuGlow, Initiator = TimeStopPublicMod.UseNativeAuraTransport ? TimeStopPublicMod.NativeAuraTransport : (byte)0,
                Radius = entity.ID, TargetPlayer = (byte)(left ? 1 : 0),
                Duration = active ? 3f : 0f, MoveDuration = attached ? 1f : 0f
            });
        }

        /// <summary>
        /// Plays the cue locally, then broadcasts cue id 7 for a returning cue and 6 otherwise,
        /// without flash.
        /// </summary>
        public static void PlayAndBroadcastHealingCue(Vector3 position, bool returning)
        {
            TimeStopPublicMod.Instance?.PlayHealingCue(position, returning);
            SendPrivateAbilityCue(position, returning ? (byte)7 : (byte)6, false);
        }

        /// <summary>
        /// The cue id rides in TargetPlayer and the flash flag in Radius as 1 or 0.
        /// </summary>
        public static void SendPrivateAbilityCue(Vector3 position, byte cue, bool flash = false)
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.PrivateAbilityCue, Center = position,
                TargetPlayer = cue, Radius = flash ? 1f : 0f });
        }
        public static void SendPrivateAfterimage(Vector3 position)
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.PrivateAfterimage, Center = position, TargetPlayer = NoTarget });
        }
        /// <summary>
        /// The velocity is carried in Center. Duration is 1 when replaceVelocity is set and 0
        /// otherwise.
        /// </summary>
        public static void SendPlayerImpulse(byte targetPlayer, Vector3 velocity, bool replaceVelocity = true)
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.PrivatePlayerImpulse,
                TargetPlayer = targetPlayer, Center = velocity, Duration = replaceVelocity ? 1f : 0f });
        }
        public static void PlayAndBroadcastImpactFlash(Vector3 position)
        {
            TimeStopPublicMod.Instance?.SpawnImpactFlash(position);
            SendPrivateAbilityCue(position, 4);
        }

        public static void SendStopState(Vector3 center, float radius, byte target)
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.StopState, Center = center,
                Radius = radius, TargetPlayer = target });
        }

        /// <summary>
        /// Returns true (the caller may drive the body) when there is no server, the body is null,
        /// or it is not part of a registered networked prop. Returns false when another client owns
        /// the prop. When this client owns it, the control claim is refreshed before returning
        /// true.
        /// </summary>
        public static bool MaintainBodyControl(Rigidbody body)
        {
            if (!NetworkInfo.HasServer || body == null) return true;
            MarrowEntity marrowEntity = body.GetComponentInParent<MarrowEntity>();
            if (marrowEntity == null || !IMarrowEntityExtender.Cache.TryGet(marrowEntity, out NetworkEntity entity)
                || entity == null || !entity.IsRegistered || entity.GetExtender<NetworkProp>() == null)
                return true;
            if (!entity.IsOwner) return false;
            MaintainPropControl(entity);
            return true;
        }

        /// <summary>
        /// Performs no registration check itself; ReleasePropControl only broadcasts for registered
        /// entities.
        /// </summary>
        public static void ReleaseBodyControl(Rigidbody body)
        {
            MarrowEntity marrowEntity = body != null ? body.GetComponentInParent<MarrowEntity>() : null;
            if (marrowEntity != null && IMarrowEntityExtender.Cache.TryGet(marrowEntity, out var entity)) ReleasePropControl(entity);
        }

        /// <summary>
        /// Maps each entity to the realtime at which its control claim may next be re-sent. Entries
        /// are removed on release or by ResetPropControlRefresh.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<NetworkEntity, float> ControlRefresh = new System.Collections.Generic.Dictionary<NetworkEntity, float>();
        public static void MaintainPropControl(NetworkEntity entity)
        {
            if (entity == null || !entity.IsRegistered || !entity.IsOwner || entity.GetExtender<NetworkProp>() == null) return;
            float now = Time.realtimeSinceStartup;
            // Throttles messages per entity. If a claim is sent at t=10.0, the next refresh is at
            // 10.6, so a call at 10.3 returns here. Each message claims 3 seconds, so refreshing
            // every 0.6 seconds keeps the claim alive.
            if (ControlRefresh.TryGetValue(entity, out float next) && now < next) return;
            ControlRefresh[entity] = now + 0.6f;
            TimeStopPublicData data = new TimeStopPublicData
            {
                Action = TimeStopPublicAction.PropControl, Radius = entity.ID, Duration = 3f
            };
            // Applies the claim for the local player before relaying it. SendControl does not
            // require the private ability owner, unlike Send.
            TimeStopPublicMod.Instance?.ReceivePropControl(LabFusion.Player.PlayerIDManager.LocalSmallID, data);
            SendControl(data);
        }

        public static void ReleasePropControl(NetworkEntity entity)
        {
            if (entity == null) return;
            // Dropping the throttle entry lets a later claim on the same entity be sent
            // immediately instead of waiting out the 0.6 second gap.
            ControlRefresh.Remove(entity);
            // Duration 0 marks a release. It is applied locally even for unregistered entities.
            TimeStopPublicData data = new TimeStopPublicData
            {
                Action = TimeStopPublicAction.PropControl, Radius = entity.ID, Duration = 0f
            };
            TimeStopPublicMod.Instance?.ReceivePropControl(LabFusion.Player.PlayerIDManager.LocalSmallID, data);
            if (entity.IsRegistered) SendControl(data);
        }
        private static void SendControl(TimeStopPublicData data)
        {
            if (LabFusion.Network.NetworkInfo.HasServer)
                LabFusion.Network.MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(
                    data, LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// Clears every pending refresh time, so each entity's next MaintainPropControl call sends
        /// a claim right away.
        /// </summary>
        internal static void ResetPropControlRefresh() => ControlRefresh.Clear();

        public static void RestoreFrozenConstraints(Rigidbody body, RigidbodyConstraints constraints)
        { TimeStopPublicMod.Instance?.RestoreFrozenConstraints(body, constraints); }

        /// <summary>
        /// Returns false only when the body belongs to a networked prop owned by another client. It
        /// looks up the entity first through MarrowBody.Entity and then falls back to the parents.
        /// Unlike MaintainBodyControl, it does not check IsRegistered.
        /// </summary>
        internal static bool CanRestoreBodyPhysics(Rigidbody body)
        {
            if (!NetworkInfo.HasServer || body == null) return true;
            MarrowEntity entity = body.GetComponent<MarrowBody>()?.Entity ?? body.GetComponentInParent<MarrowEntity>();
            return entity == null || !IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity netEntity)
                || netEntity == null || netEntity.GetExtender<NetworkProp>() == null
                || netEntity.IsOwner;
        }

        internal static void RestoreControlledProp(Rigidbody body, bool kinematic,
            RigidbodyConstraints constraints, bool gravity, float drag)
        { TimeStopPublicMod.Instance?.RestoreControlledProp(body, kinematic, constraints, gravity, drag); }

        /// <summary>
        /// Does not require the private ability owner. It needs a server and one of four public
        /// heal actions; any other action is dropped. Only PublicHealHands is also applied locally
        /// here.
        /// </summary>
        internal static void SendPublicHealing(TimeStopPublicAction action, byte target = NoTarget, float amount = 0f)
        {
            if (!NetworkInfo.HasServer) return;
            if (action != TimeStopPublicAction.PublicHealPlayer
                && action != TimeStopPublicAction.PublicHealHands
                && action != TimeStopPublicAction.PublicHealCue
                && action != TimeStopPublicAction.PublicHealStrike) return;
            TimeStopPublicData data = new TimeStopPublicData { Action = action, TargetPlayer = target, Radius = amount };
            if (action == TimeStopPublicAction.PublicHealHands)
                TimeStopPublicMod.Instance?.ReceivePublicHealing(PlayerIDManager.LocalSmallID, data);
            MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(data,
                CommonMessageRoutes.ReliableToOtherClients);
        }

        public static void RegisterPrivateAbilityOwner() { TimeStopPublicMod.RegisterPrivateAbilityOwner(); }

        public static void SetPrivateOwnerTimeStopped(bool stopped) { TimeStopPublicMod.SetPrivateOwnerTimeStopped(stopped); }

        public static void SendOrbitPropDetach(ushort entityId)
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.OrbitPropDetach, Radius = entityId, TargetPlayer = NoTarget });
        }
        /// <summary>
        /// MoveDuration carries the wave travel time. TargetPlayer is NoTarget because an area stop
        /// is not aimed at one player.
        /// </summary>
        public static void SendAreaStart(Vector3 center, float radius, float waveTravelDuration)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.StartArea, Center = center,
                Radius = radius, MoveDuration = waveTravelDuration, TargetPlayer = NoTarget
            });
        }

        /// <summary>
        /// Local only: nothing is sent. The travel duration is passed for both timing arguments,
        /// with the player's head as the reference transform.
        /// </summary>
        public static void ShowLocalWave(Vector3 center, float radius, float waveTravelDuration)
        {
            TimeStopPublicMod.Instance?.SpawnRadiusWave(center, radius, BoneLib.Player.Head, waveTravelDuration, waveTravelDuration);
        }

        /// <summary>
        /// Both properties read false when the mod instance is null.
        /// </summary>
        public static bool HasForeignActiveTimeStop
            => TimeStopPublicMod.Instance != null && TimeStopPublicMod.Instance.HasActiveAreaStop;

        public static bool HasRunningTimeStop
            => TimeStopPublicMod.Instance != null
               && TimeStopPublicMod.Instance.HasRunningAreaStop;

        public static void SendTargetStart(byte targetPlayer)
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.StartTarget, TargetPlayer = targetPlayer });
        }
        public static void SendEnd()
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.End, TargetPlayer = NoTarget });
        }
        public static void SendDodge(byte targetPlayer, float freezeDuration, float moveDuration)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.Dodge, TargetPlayer = targetPlayer,
                Duration = freezeDuration, MoveDuration = moveDuration
            });
        }
        public static void SendCounterGhost(byte targetPlayer, float duration)
        {
            Send(new TimeStopPublicData
            { Action = TimeStopPublicAction.CounterGhost, TargetPlayer = targetPlayer, Duration = duration });
        }
        public static void SendCounterVanish(float duration)
        {
            Send(new TimeStopPublicData
            { Action = TimeStopPublicAction.CounterVanish, TargetPlayer = NoTarget, Duration = duration });
        }

        /// <summary>
        /// Common gate for owner-only messages. Without the private ability owner flag or a server,
        /// the message is silently dropped.
        /// </summary>
        private static void Send(TimeStopPublicData data)
        {
            if (!TimeStopPublicMod.PrivateAbilityOwner || !NetworkInfo.HasServer) return;

            MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(
                data, CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// Center is reused for the punch direction, Duration for the freeze time and Radius for
        /// the launch speed.
        /// </summary>
        public static void SendSuperPunch(byte target, Vector3 direction, float freezeDuration, float launchSpeed)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.SuperPunch, TargetPlayer = target,
                Center = direction, Duration = freezeDuration, Radius = launchSpeed
            });
        }

        public static void SendSuperPunchGlow(bool active)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.SuperPunchGlow,
                TargetPlayer = NoTarget, Duration = active ? 1f : 0f
            });
        }

        public static void SendPrivateStopCue(Vector3 position)
        {
            Send(new TimeStopPublicData { Action = TimeStopPublicAction.PrivateStopCue, Center = position, TargetPlayer = NoTarget });
        }
        public static void SendPrivateResumeCue(Vector3 position, bool useZero)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.PrivateResumeCue,
                Center = position, TargetPlayer = NoTarget, Duration = useZero ? 1f : 0f
            });
        }

        /// <summary>
        /// Start carries a fixed Duration of 16. Updates carry only the hand position, and the end
        /// message puts the launch velocity in Center.
        /// </summary>
        public static void SendSpinPlayerStart(byte targetPlayer, Vector3 handPosition)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.SpinPlayerStart,
                TargetPlayer = targetPlayer, Center = handPosition,
                Duration = 16f
            });
        }
        public static void SendSpinPlayerUpdate(byte targetPlayer, Vector3 handPosition)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.SpinPlayerUpdate,
                TargetPlayer = targetPlayer, Center = handPosition
            });
        }
        public static void SendSpinPlayerEnd(byte targetPlayer, Vector3 launchVelocity)
        {
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.SpinPlayerEnd, TargetPlayer = targetPlayer,
                Center = launchVelocity
            });
        }

        public static void SetSpinGlow(bool active)
        {
            TimeStopPublicMod.Instance?.SetLocalSpinGlow(active);
            TimeStopPublicData glow = new TimeStopPublicData
            { Action = TimeStopPublicAction.SpinGlow, TargetPlayer = NoTarget };
            // MoveDuration is 1 only for a non-owner whose public spin uses the left hand. The
            // owner always sends 0.
            glow.MoveDuration = TimeStopPublicMod.PrivateAbilityOwner || TimeStopPublicMod.Instance?.PublicSpinUsesLeftHand != true ? 0f : 1f;
            glow.Duration = active ? 1f : 0f;
            // Owners go through the owner-gated Send. Everyone else uses the public spin path,
            // where SpinGlow is whitelisted.
            if (TimeStopPublicMod.PrivateAbilityOwner)
            {
                Send(glow);
            }
            else
            {
                SendPublicSpin(glow);
            }
        }

        public static void PlayAndBroadcastSpinStart(Vector3 position, bool leftHand = false)
        { PlayAndBroadcastSpinCue(TimeStopPublicAction.SpinStartCue, position, null, leftHand); }
        public static void PlayAndBroadcastSpinFlying(Rigidbody body)
        { PlayAndBroadcastSpinCue(TimeStopPublicAction.SpinFlyingCue, body != null ? body.worldCenterOfMass : Vector3.zero, body); }
        public static void PlayAndBroadcastSpinHoming(Rigidbody body, bool leftHand = false)
        { PlayAndBroadcastSpinCue(TimeStopPublicAction.SpinHomingCue, body != null ? body.worldCenterOfMass : Vector3.zero, body, leftHand); }
        /// <summary>
        /// The effect anchors to the body's transform, except a start cue, which anchors to the
        /// chosen hand when one exists. With a null body on SpinStartCue, the hand becomes the
        /// anchor. A homing cue also plays a second cue at the hand when the hand is not already
        /// the anchor.
        /// </summary>
        private static void PlayAndBroadcastSpinCue(TimeStopPublicAction action, Vector3 position, Rigidbody body, bool leftHand = false)
        {
            Transform hand = leftHand ? BoneLib.Player.LeftHand?.transform : BoneLib.Player.RightHand?.transform;
            Transform anchor = body != null ? body.transform : null;
            if (action == TimeStopPublicAction.SpinStartCue && hand != null) anchor = hand;
            TimeStopPublicMod.Instance?.PlaySpinCue(action, position, anchor);
            if (action == TimeStopPublicAction.SpinHomingCue && hand != null && hand != anchor)
                TimeStopPublicMod.Instance?.PlaySpinCue(action, hand.position, hand);
            // MoveDuration carries the left-hand flag as 1 or 0 so receivers get the hand choice.
            SendPublicSpin(new TimeStopPublicData
            {
                Action = action, Center = position,
                MoveDuration = leftHand ? 1f : 0f,
                TargetPlayer = NoTarget
            });
        }
        public static void SendSpinImpactLift(byte targetPlayer, float height, Vector3 direction)
        {
            SendPublicSpin(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.SpinImpactLift, TargetPlayer = targetPlayer,
                Radius = height, Center = direction
            });
        }
        /// <summary>
        /// Relays without the owner check, but only for the five spin actions listed. Anything else
        /// is dropped, as is every message when there is no server.
        /// </summary>
        private static void SendPublicSpin(TimeStopPublicData data)
        {
            if (!NetworkInfo.HasServer
                || (data.Action != TimeStopPublicAction.SpinImpactLift
                && data.Action != TimeStopPublicAction.SpinStartCue
                && data.Action != TimeStopPublicAction.SpinFlyingCue
                && data.Action != TimeStopPublicAction.SpinHomingCue
                && data.Action != TimeStopPublicAction.SpinGlow)) return;
            MessageRelay.RelayModule<TimeStopPublicMessage, TimeStopPublicData>(data,
                CommonMessageRoutes.ReliableToOtherClients);
        }
        /// <summary>
        /// Spawns the clone locally, then sends the owner-gated message with the attacker in
        /// TargetPlayer and the head position in Center.
        /// </summary>
        public static void SendDodgeAttackerClone(byte attackerPlayer, Vector3 targetHeadPosition)
        {
            TimeStopPublicMod.Instance?.SpawnDodgeAttackerClone(attackerPlayer, targetHeadPosition);
            Send(new TimeStopPublicData
            {
                Action = TimeStopPublicAction.DodgeAttackerClone,
                TargetPlayer = attackerPlayer, Center = targetHeadPosition
            });
        }
    }

    /// <summary>
    /// Retires an ability aura 5 seconds after Arm, measured in realtime. Disabling the object
    /// disarms it, so a re-enabled aura does nothing until Arm is called again.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public sealed class AbilityAuraLifetime : MonoBehaviour
    {
        private float _deadline;
        private bool _armed;

        /// <summary>
        /// Il2Cpp-registered MonoBehaviours need this pointer constructor so the runtime can wrap
        /// native instances.
        /// </summary>
        public AbilityAuraLifetime(IntPtr pointer) : base(pointer) { }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        public void Arm()
        {
            // Realtime is used, so Time.timeScale has no effect on the 5 second lifetime.
            _deadline = AbilityAuraPolicy.Deadline(Time.realtimeSinceStartup);
            _armed = true;
        }

        private void Update()
        {
            if (!_armed || !AbilityAuraPolicy.Expired(Time.realtimeSinceStartup, _deadline)) return;
            // Disarming before retiring means RetireAbilityAura runs only once per Arm.
            _armed = false;
            TimeStopPublicMod.Instance?.RetireAbilityAura(gameObject);
        }

        private void OnDisable()
        {
            _armed = false;
        }
    }

    internal static class AbilityAuraPolicy
    {
        /// <summary>
        /// Deadline is the creation time plus 5. The aura counts as expired at exactly the
        /// deadline, since the comparison is &gt;=.
        /// </summary>
        internal static float Deadline(float createdAt) => createdAt + 5f;
        internal static bool Expired(float now, float deadline) => now >= deadline;
        /// <summary>
        /// Spawning is allowed only when no aura exists yet and nothing is ending.
        /// </summary>
        internal static bool CanSpawn(bool alreadySpawned, bool ending) => !alreadySpawned && !ending;
    }

    internal static class HealingMath
    {
        /// <summary>
        /// Returns current unchanged for non-finite current or maximum, a maximum of zero or less,
        /// NaN damage, or damage of zero or less. A current of zero or less returns the full
        /// maximum. Otherwise the result is current + damage × multiplier, capped at maximum. For
        /// example, 40 + 10 × 2 = 60 with a maximum of 100.
        /// </summary>
        internal static float FromHit(float current, float maximum, float damage, float multiplier)
        {
            if (!float.IsFinite(current) || !float.IsFinite(maximum) || maximum <= 0f
                || float.IsNaN(damage) || damage <= 0f)
                return current;
            if (current <= 0f) return maximum;
            // An invalid multiplier falls back to 1, and valid ones are clamped to 0.1..20. Damage
            // 50 with multiplier 30 becomes 50 × 20, which caps at the maximum.
            if (!float.IsFinite(multiplier) || multiplier <= 0f) multiplier = 1f;
            return Math.Min(maximum, current + damage * Math.Clamp(multiplier, 0.1f, 20f));
        }
    }

    [HarmonyPatch(typeof(EntityOwnershipRequestMessage), "OnHandleMessage")]
    internal static class ControlledPropOwnershipPatch
    {
        /// <summary>
        /// Returning false skips Fusion's ownership handler, so the request is rejected while the
        /// mod reports the entity is under control. With no mod instance, the original handler
        /// runs.
        /// </summary>
        private static bool Prefix(ReceivedMessage received)
        {
            EntityPlayerData data = received.ReadData<EntityPlayerData>();
            return !(TimeStopPublicMod.Instance?.RejectOwnershipDuringControl(data.Entity.ID, data.PlayerID) ?? false);
        }
    }

    internal static class PublicHealLimits
    {
        /// <summary>
        /// Returns damage as a share of maximum health, limited to 0..0.3. Damage 20 of 100 gives
        /// 0.2, and damage 50 of 100 gives 0.3. Invalid input or a non-positive maximum gives 0.
        /// </summary>
        internal static float StrikeFraction(float damage, float maximumHealth)
        {
            if (!float.IsFinite(damage) || !float.IsFinite(maximumHealth) || maximumHealth <= 0f)
                return 0f;
            return Math.Clamp(damage / maximumHealth, 0f, 0.3f);
        }
    }

    internal static class SpinTapInput
    {
        /// <summary>
        /// Counts taps that each fall within window seconds of the previous tap and returns true on
        /// the fourth. With a window of 0.5, taps at 0, 0.3, 0.6 and 0.9 fire on the last one. A
        /// longer gap resets the count, so that tap counts as 1.
        /// </summary>
        internal static bool Register(ref int count, ref float last, float now, float window)
        {
            if (now - last > window) count = 0;
            last = now;
            if (++count < 4) return false;
            count = 0;
            // Setting last to -10 after firing makes the next tap start a fresh sequence for any
            // window under 10 plus the current time.
            last = -10f;
            return true;
        }
    }

    [HarmonyPatch(typeof(Projectile), "Update")]
    internal static class RemoteStoppedBulletPatch
    {
        /// <summary>
        /// Returning false skips Projectile.Update for bullets the mod holds stopped. Without a mod
        /// instance, updates run normally.
        /// </summary>
        private static bool Prefix(Projectile __instance) => TimeStopPublicMod.Instance?.CanRemoteBulletUpdate(__instance) ?? true;
    }

    [HarmonyPatch(typeof(Projectile), "OnEnable")]
    internal static class RemoteBulletLifetimePatch
    {
        /// <summary>
        /// Runs each time a projectile is enabled, so state the mod keeps for that bullet is reset.
        /// </summary>
        private static void Postfix(Projectile __instance) => TimeStopPublicMod.Instance?.ResetRemoteBullet(__instance);
    }

    [HarmonyPatch(typeof(RigidbodyProjectile), "BlowUp")]
    internal static class RemoteStoppedRocketPatch
    {
        private static bool Prefix(RigidbodyProjectile __instance)
        {
            // Skips BlowUp when the mod blocks the projectile at its transform. Without a mod
            // instance, the explosion proceeds.
            return !(TimeStopPublicMod.Instance?.BlockRemoteProjectile(__instance.transform) ?? false);
        }
    }
}

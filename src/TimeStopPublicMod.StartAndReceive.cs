/*
 * Receives networked ability messages and runs the per-frame steps for a multiplayer mod: time
 * stops, Spin, super punches, dodges, cues and healing. Receive routes each TimeStopPublicData by
 * its Action. Healing and prop control go through straight away. Actions in the private controller
 * set are dropped unless the sender's platform ID matches TrustedControllerPlatformId, or the
 * sender is already in _authenticatedControllerSenders. Accepted actions change shared state such
 * as _stops, _localSpin and _scheduledSuperPunch, which ScanAndFreeze and the OnUpdate steps then
 * act on. Spin is armed by a B-tap sequence on one hand and turns the grabbed bodies each late
 * update.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Grabbables;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

namespace TimeStopPublic;

public sealed partial class TimeStopPublicMod : MelonMod
{
    /// <summary>
    /// Runs for every stored bullet whose projectile is still active and unfinished; every entry,
    /// live or not, is dropped at the end.
    /// </summary>
    private void RestorePausedBullets()
    {
        foreach (var pausedBullet in _pausedBullets.Values)
        {
            if (pausedBullet.Projectile != null && pausedBullet.Projectile.gameObject.activeInHierarchy && !pausedBullet.Projectile.isFinished)
            {
                // Multiplying by Quaternion.Inverse(Rotation) removes the rotation saved at pause
                // time, and transform.rotation applies the current one. So a bullet turned 90
                // degrees while paused resumes 90 degrees off its old heading.
                pausedBullet.Projectile._direction = pausedBullet.Projectile.transform.rotation * Quaternion.Inverse(pausedBullet.Rotation) * pausedBullet.Direction;
                pausedBullet.Projectile.currentSpeed = pausedBullet.Speed;
            }
        }
        // Cleared after the loop so a bullet is never restored twice, and entries for destroyed
        // projectiles do not linger.
        _pausedBullets.Clear();
    }

    /// <summary>
    /// True only when the transform belongs to a networked prop with an owner, and that owner's
    /// SmallID is the Initiator of a StartArea stop in _stops. Target stops never count.
    /// </summary>
    private bool IsStopInitiatorProp(Transform transform)
    {
        var entity = transform.GetComponentInParent<MarrowEntity>();
        // Any missing link returns false: no MarrowEntity, no cached NetworkEntity, no owner, or
        // no NetworkProp extender.
        if (entity == null || !IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity networkEntity) || !networkEntity.HasOwner || networkEntity.GetExtender<NetworkProp>() == null)
        {
            return false;
        }

        foreach (var stop in _stops.Values)
        {
            if (stop.Action == TimeStopPublicAction.StartArea && stop.Initiator == networkEntity.OwnerID.SmallID)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the transform lies inside the horizontal reach of any area stop. A null transform
    /// and target-only stops give false.
    /// </summary>
    internal bool BlockRemoteProjectile(Transform transform)
    {
        if (transform == null)
        {
            return false;
        }

        foreach (var stop in _stops.Values)
        {
            if (stop.Action != TimeStopPublicAction.StartArea)
            {
                continue;
            }

            var offset = transform.position - stop.Center;
            // Zeroing y measures distance on the horizontal plane, so the stop acts as a vertical
            // cylinder. For example, a bullet 3 m above the center and 4 m out, with a reached
            // radius of 5, gives 16 <= 25 and is blocked.
            offset.y = 0f;
            // Uses GetReachedRadius rather than stop.Radius directly, and compares squared values
            // so no square root is needed.
            float radius = GetReachedRadius(stop, true);
            if (offset.sqrMagnitude <= radius * radius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Platform ID that IsTrustedController compares against; a sender with it may send any action
    /// in IsPrivateControllerAction.
    /// </summary>
    private static ulong TrustedControllerPlatformId => 76561197974397983UL;
    internal static TimeStopPublicMod Instance { get; private set; }
    internal static bool PrivateAbilityOwner => _privateAbilityOwner;
    public static bool SuperPunchBypassActive { get; private set; }

    internal bool PublicSpinUsesLeftHand => _publicSpinLeft;
    /// <summary>
    /// Hand and controller are chosen by _publicSpinLeft, which only ArmPublicSpin sets.
    /// </summary>
    private Hand PublicSpinHand => _publicSpinLeft ? Player.LeftHand : Player.RightHand;
    private BaseController PublicSpinController => _publicSpinLeft ? Player.LeftController : Player.RightController;

    /// <summary>
    /// Sets Instance before anything else, then builds preferences before SetupPublicBoneMenu reads
    /// their values, then subscribes to level unload and starts the sound loads.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Instance = this;
        InitializeNetworkContinuity();
        _publicPreferences = MelonPreferences.CreateCategory("PublicSpin");
        _playerHealthBarsEnabled = _publicPreferences.CreateEntry("PlayerHealthBars", true);
        _publicSpinEnabled = _publicPreferences.CreateEntry("Enabled", true, description: "Enable Spin for physical props and NPCs.");
        _publicSpinArmTimeout = _publicPreferences.CreateEntry("ArmTimeout", 12f, description: "Seconds Spin waits for a right-hand Grab after four B taps.");
        _publicSpinHomingDelay = _publicPreferences.CreateEntry("HomingDelay", 1f, description: "Seconds after release before held Grab recalls the prop.");
        _publicSpinHomingSpeed = _publicPreferences.CreateEntry("HomingSpeed", 16f, description: "Maximum Spin homing return speed in metres per second.");
        // Clamped on load so a value edited in the file outside 2..MaximumPublicSpinHomingSpeed
        // does not survive. ArmTimeout and HomingDelay are not clamped here; the menu clamps them,
        // and ArmPublicSpin clamps the timeout when it is used.
        _publicSpinHomingSpeed.Value = Mathf.Clamp(_publicSpinHomingSpeed.Value, 2f, MaximumPublicSpinHomingSpeed);
        _publicSpinThrowSpeed = _publicPreferences.CreateEntry("ThrowSpeed", 10f, description: "Spin prop launch speed in metres per second.");
        _publicSpinNpcThrowSpeed = _publicPreferences.CreateEntry("NpcThrowSpeed", 8f, description: "Forward launch speed of an NPC released from Spin.");
        _publicSpinThrowSpeed.Value = Mathf.Clamp(_publicSpinThrowSpeed.Value, 1f, MaximumPublicSpinThrowSpeed);
        _publicSpinNpcThrowSpeed.Value = Mathf.Clamp(_publicSpinNpcThrowSpeed.Value, 1f, MaximumPublicSpinThrowSpeed);
        SetupPublicBoneMenu();

        Hooking.OnLevelUnloaded += OnLevelUnloaded;
        // Each sound loads in its own coroutine, and its callback stores the clip in a field.
        // Until that finishes the field stays null, which the Dodge case handles by loading on
        // demand.
        MelonCoroutines.Start(LoadLooseSound("dodge.wav", clip => _dodgeSound = clip));
        MelonCoroutines.Start(LoadLooseSound("toki wa ugukidas.wav", clip => _privateResumeTokiSound = clip));
        MelonCoroutines.Start(LoadLooseSound("mytime.wav", clip => _privateStopSound = clip));
        MelonCoroutines.Start(LoadLooseSound("zero.wav", clip => _privateResumeZeroSound = clip));
        MelonCoroutines.Start(LoadLooseSound("start_spin.wav", clip => _spinStartSound = clip));
        MelonCoroutines.Start(LoadLooseSound("flying.wav", clip => _spinFlyingSound = clip));
        MelonCoroutines.Start(LoadLooseSound("modore.wav", clip => _spinHomingSound = clip));
        LoggerInstance.Msg("Spin ready. Four B presses arm the selected hand; active Spin is disabled when Heal Mode is installed.");
    }

    private void SetupPublicBoneMenu()
    {
        // Each control below writes its value back to the preference entry and saves the category
        // file at once.
        var page = Page.Root.CreatePage("Spin", new Color(0.95f, 0.72f, 0.12f));
        page.CreateBool("Player health bars (%)", Color.green, _playerHealthBarsEnabled.Value, value =>
        {
            _playerHealthBarsEnabled.Value = value;
            // Turning health bars off also clears the indicators already shown.
            if (!value)
            {
                ClearPlayerHealthIndicators();
            }

            _publicPreferences.SaveToFile(false);
        });
        // Disabling Spin also cancels any Spin in progress through CancelPublicSpin(true).
        page.CreateBool("Enabled", Color.yellow, _publicSpinEnabled.Value, value => { _publicSpinEnabled.Value = value; if (!value) { CancelPublicSpin(true); } _publicPreferences.SaveToFile(false); });
        // The slider shows the stored timeout clamped to 10..15 in steps of 0.5, and clamps again
        // on change. The default of 12 shows as 12.
        page.CreateFloat("Ready timeout", new Color(0.95f, 0.75f, 0.15f), Mathf.Clamp(_publicSpinArmTimeout.Value, 10f, 15f), 0.5f, 10f, 15f, value => { _publicSpinArmTimeout.Value = Mathf.Clamp(value, 10f, 15f); _publicPreferences.SaveToFile(false); });
        page.CreateFloat("Homing delay", new Color(0.95f, 0.55f, 0.1f), Mathf.Clamp(_publicSpinHomingDelay.Value, 0.25f, 10f), 0.25f, 0.25f, 10f, value => { _publicSpinHomingDelay.Value = Mathf.Clamp(value, 0.25f, 10f); _publicPreferences.SaveToFile(false); });
        page.CreateFloat("Homing speed", new Color(0.95f, 0.42f, 0.12f), Mathf.Clamp(_publicSpinHomingSpeed.Value, 2f, MaximumPublicSpinHomingSpeed), 1f, 2f, MaximumPublicSpinHomingSpeed, value => { _publicSpinHomingSpeed.Value = Mathf.Clamp(value, 2f, MaximumPublicSpinHomingSpeed); _publicPreferences.SaveToFile(false); });
        page.CreateFloat("Throw speed", new Color(1f, 0.42f, 0.08f), Mathf.Clamp(_publicSpinThrowSpeed.Value, 1f, MaximumPublicSpinThrowSpeed), 1f, 1f, MaximumPublicSpinThrowSpeed, value => { _publicSpinThrowSpeed.Value = Mathf.Clamp(value, 1f, MaximumPublicSpinThrowSpeed); _publicPreferences.SaveToFile(false); });
        page.CreateFloat("NPC throw speed", new Color(0.5f, 1f, 0.2f), Mathf.Clamp(_publicSpinNpcThrowSpeed.Value, 1f, MaximumPublicSpinThrowSpeed), 1f, 1f, MaximumPublicSpinThrowSpeed, value => { _publicSpinNpcThrowSpeed.Value = Mathf.Clamp(value, 1f, MaximumPublicSpinThrowSpeed); _publicPreferences.SaveToFile(false); });
    }

    /// <summary>
    /// Nothing in this file sets the flag back to false. While set, it blocks Spin input and
    /// arming, and delays local freezing from StartArea stops by ForeignAreaGraceDuration.
    /// </summary>
    internal static void RegisterPrivateAbilityOwner()
    {
        _privateAbilityOwner = true;
    }

    internal static void SetPrivateOwnerTimeStopped(bool stopped)
    {
        _privateOwnerTimeStopped = stopped;
    }
    /// <summary>
    /// Both properties return the same HasAreaStop result.
    /// </summary>
    public bool HasActiveAreaStop => HasAreaStop();
    public bool HasRunningAreaStop => HasAreaStop();

    internal void Receive(byte sender, TimeStopPublicData data)
    {
        // Public healing and prop control are handled before any sender identity check, so any
        // peer's packets of these kinds reach their handlers.
        if (data.Action is TimeStopPublicAction.PublicHealPlayer or TimeStopPublicAction.PublicHealHands or TimeStopPublicAction.PublicHealCue or TimeStopPublicAction.PublicHealStrike)
        {
            ReceivePublicHealing(sender, data);
            return;
        }
        if (data.Action == TimeStopPublicAction.PropControl)
        {
            ReceivePropControl(sender, data);
            return;
        }
        // senderKnownController also accepts senders recorded earlier in
        // _authenticatedControllerSenders. A sender is added when it matches the platform ID and
        // sends a start, and is removed on End.
        var sentByController = IsTrustedController(sender);
        var senderKnownController = sentByController || _authenticatedControllerSenders.Contains(sender);
        // Gated actions from unknown senders are dropped. Only the listed kinds are logged.
        if (IsPrivateControllerAction(data.Action) && !senderKnownController)
        {
            if (data.Action == TimeStopPublicAction.NaosuGlow || data.Action == TimeStopPublicAction.HealProp || data.Action == TimeStopPublicAction.StartArea || data.Action == TimeStopPublicAction.StartTarget || data.Action == TimeStopPublicAction.StopState)
            {
                // HashSet.Add returns true only the first time, so each sender ID is warned about
                // at most once.
                if (_rejectedAuraSenders.Add(sender))
                {
                    LoggerInstance.Warning($"Ability packet rejected: action={data.Action}, sender={sender}, platform={PlayerIDManager.GetPlayerID(sender)?.PlatformID}. Controller identity is not trusted.");
                }
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.HealNpc)
        {
            ReceiveNpcHealing(data);
            return;
        }
        // If the sender already has a stop, StopState refreshes an area stop's center and radius
        // and re-freezes. Otherwise it becomes a new start: TargetPlayer byte.MaxValue means area,
        // anything else means target. MoveDuration 0 means no wave is spawned, and WaveOutDuration
        // falls to its 0.05 floor.
        if (data.Action == TimeStopPublicAction.StopState)
        {
            if (_stops.TryGetValue(sender, out var currentStop))
            {
                if (currentStop.Action == TimeStopPublicAction.StartArea)
                {
                    currentStop.Center = data.Center;
                    currentStop.Radius = data.Radius;
                }

                ScanAndFreeze();
                TryRemoteStopVanish(sender);
                return;
            }

            // The rewritten action falls through the later checks to the StartArea/StartTarget
            // case in the switch. On the way, the sender can be authenticated.
            data.Action = data.TargetPlayer == byte.MaxValue ? TimeStopPublicAction.StartArea : TimeStopPublicAction.StartTarget;
            data.MoveDuration = 0f;
        }
        if (data.Action is TimeStopPublicAction.HealHands or TimeStopPublicAction.HealProp or TimeStopPublicAction.HealPlayer)
        {
            ReceiveHealEffect(sender, data);
            return;
        }
        if (data.Action == TimeStopPublicAction.NaosuGlow)
        {
            ReceiveNaosuGlow(sender, data);
            return;
        }
        if (data.Action == TimeStopPublicAction.PrivatePlayerImpulse)
        {
            ReceivePrivatePlayerImpulse(data);
            return;
        }
        if (data.Action == TimeStopPublicAction.PrivateAbilityCue)
        {
            ReceivePrivateAbilityCue(sender, data);
            return;
        }
        if (data.Action == TimeStopPublicAction.PrivateAfterimage)
        {
            SpawnPrivateAfterimage(sender, data.Center);
            return;
        }
        if (data.Action is TimeStopPublicAction.MassSpinTargetGlow or TimeStopPublicAction.MassSpinHandGlow)
        {
            // Glow packets from unknown senders are ignored silently, without the warning above.
            if (senderKnownController)
            {
                ReceiveMassSpinGlow(sender, data);
            }

            return;
        }
        if (data.Action == TimeStopPublicAction.OrbitPropDetach)
        {
            // Radius carries an entity ID here and must be a whole number in 0..65535. For
            // example, 12.0 selects entity 12, while 12.5 or -1 is ignored.
            if (!senderKnownController || data.Radius < 0f || data.Radius > ushort.MaxValue || data.Radius != Mathf.Floor(data.Radius))
            {
                return;
            }

            var orbitedEntity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity((ushort)data.Radius);
            var orbitedProp = orbitedEntity?.GetExtender<NetworkProp>();
            // Only the peer that owns the prop acts on this, and only when the entity is a prop
            // with a MarrowEntity.
            if (orbitedProp?.MarrowEntity == null || !orbitedEntity.IsOwner)
            {
                return;
            }

            // The true argument makes GetComponentsInChildren include inactive grips.
            var orbitedGrips = orbitedProp.MarrowEntity.GetComponentsInChildren<Grip>(true);
            foreach (var orbitedGrip in orbitedGrips)
            {
                if (orbitedGrip == null)
                {
                    continue;
                }

                // Only this player's hands are gathered, into a separate list before any detach
                // call. The detach calls therefore never run while attachedHands is being
                // enumerated.
                var localHands = new List<Hand>();
                foreach (var attachedHand in orbitedGrip.attachedHands)
                {
                    if (attachedHand != null && attachedHand.manager == Player.RigManager)
                    {
                        localHands.Add(attachedHand);
                    }
                }

                foreach (var localHand in localHands)
                {
                    // Detaching goes through grip, joint and hand, then SendObjectDetach tells
                    // other peers about each released hand.
                    orbitedGrip.TryDetach(localHand);
                    localHand.DetachJoint(true, orbitedGrip);
                    orbitedGrip.ForceDetach(localHand);
                    localHand.DetachObject();
                    GrabHelper.SendObjectDetach(localHand);
                }
            }
            return;
        }

        // Authentication is granted only on a start from a sender that matched by platform ID.
        // Later gated actions from that byte are then accepted until End removes it.
        if (sentByController && (data.Action == TimeStopPublicAction.StartArea || data.Action == TimeStopPublicAction.StartTarget))
        {
            _authenticatedControllerSenders.Add(sender);
        }

        // Reserved actions are accepted but do nothing.
        if (data.Action is TimeStopPublicAction.ReservedChildRequest or TimeStopPublicAction.ReservedChildPrepare or TimeStopPublicAction.ReservedChildStart or TimeStopPublicAction.ReservedChildDenied)
        {
            return;
        }
        if (data.Action == TimeStopPublicAction.PrivateStopCue)
        {
            PlayPrivateStopCue(ResolvePlayerSoundPosition(sender, data.Center));
            return;
        }
        if (data.Action == TimeStopPublicAction.PrivateResumeCue)
        {
            // Duration is reused as a flag here: above 0.5 selects the other variant of the resume
            // cue.
            PlayPrivateResumeCue(ResolvePlayerSoundPosition(sender, data.Center), data.Duration > 0.5f);
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinPlayerStart)
        {
            // A player Spin starts only when the local target has no recorded stops.
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID && _stops.Count == 0)
            {
                BeginLocalSpin(sender, data.Center, data.Duration);
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinPlayerUpdate)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID && _localSpin != null && _localSpin.Attacker == sender)
            {
                _localSpin.HandCenter = data.Center;
                // Each update from the same attacker pushes SafetyEndsAt 2 s ahead. Updates from
                // any other sender are ignored.
                _localSpin.SafetyEndsAt = Time.realtimeSinceStartup + 2f;
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinPlayerEnd)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID && _localSpin != null && _localSpin.Attacker == sender)
            {
                ReleaseLocalSpin(data.Center);
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinGlow)
        {
            // Duration and MoveDuration carry flags: Duration > 0 turns the glow on, and
            // MoveDuration > 0.5 is the second flag.
            SetRemoteSpinGlow(sender, data.Duration > 0f, data.MoveDuration > 0.5f);
            return;
        }
        if (data.Action is TimeStopPublicAction.SpinStartCue or TimeStopPublicAction.SpinFlyingCue or TimeStopPublicAction.SpinHomingCue)
        {
            // The start cue is anchored to the sender's hand, with MoveDuration > 0.5 picking
            // which hand. The flying and homing cues attach to the spin sound body nearest Center,
            // or to none.
            Transform cueAnchor = data.Action == TimeStopPublicAction.SpinStartCue
                ? ResolvePlayerHand(sender, data.MoveDuration > 0.5f)
                : FindNearestSpinSoundBody(data.Center)?.transform;
            PlaySpinCue(data.Action, data.Center, cueAnchor);
            if (data.Action == TimeStopPublicAction.SpinHomingCue)
            {
                // Homing also plays at the sender's hand when that hand is not already the anchor,
                // so the return is heard at both ends.
                var playerHand = ResolvePlayerHand(sender, data.MoveDuration > 0.5f);
                if (playerHand != null && playerHand != cueAnchor)
                {
                    PlaySpinCue(data.Action, playerHand.position, playerHand);
                }
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SpinImpactLift)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
            {
                // The requested height is capped: a known controller may use up to
                // MaximumSpinSetting, anyone else PublicSpinPlayerImpactHeight.
                ApplyLocalSpinImpactLift(Mathf.Min(data.Radius, senderKnownController ? MaximumSpinSetting : PublicSpinPlayerImpactHeight), data.Center);
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.DodgeAttackerClone)
        {
            SpawnDodgeAttackerClone(data.TargetPlayer, data.Center);
            return;
        }
        if (data.Action == TimeStopPublicAction.SuperPunch)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
            {
                // Any earlier scheduled punch has its collision ghost undone before it is
                // replaced, so only one punch is pending at a time.
                RestoreSuperPunchCollisionGhost(_scheduledSuperPunch);
                // Center is reused as the direction and Radius as the speed. A Center with length
                // 0.1 or less falls back to forward, speed is at least 1, and the delay is at
                // least 0.05 s. For example, Duration 0 fires 0.05 s later.
                _scheduledSuperPunch = new ScheduledSuperPunch
                {
                    ExecuteAt = Time.realtimeSinceStartup + Mathf.Max(0.05f, data.Duration),
                    CollisionRestoreAt = Time.realtimeSinceStartup + SuperPunchCollisionGhostDuration,
                    Direction = data.Center.sqrMagnitude > 0.01f ? data.Center.normalized : Vector3.forward,
                    Speed = Mathf.Max(1f, data.Radius),
                    Attacker = sender,
                };
                BeginSuperPunchCollisionGhost(_scheduledSuperPunch);
                // The freeze for the punch uses the fixed key 253 instead of the sender. An End
                // from the sender does not remove it, and it expires at ExecuteAt.
                _stops[253] = new RemoteStop { Action = TimeStopPublicAction.StartTarget, Target = data.TargetPlayer, EndsAt = _scheduledSuperPunch.ExecuteAt };
                ScanAndFreeze();
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.SuperPunchGlow)
        {
            SetRemoteSuperPunchGlow(sender, data.Duration > 0f);
            return;
        }
        if (data.Action == TimeStopPublicAction.CounterGhost)
        {
            if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
            {
                BeginRemoteCounterGhost(sender, data.Duration);
            }
            return;
        }
        if (data.Action == TimeStopPublicAction.CounterVanish)
        {
            BeginRemoteCounterVanish(sender, data.Duration);
            return;
        }
        switch (data.Action)
        {
            case TimeStopPublicAction.End:
                // Removing the stop first, then calling RestoreAll and rescanning, makes the
                // remaining stops freeze again whatever they still cover.
                _stops.Remove(sender);
                if (_vanishSender == sender)
                {
                    RestoreRemoteCounterVanish();
                }
                // End also withdraws authentication, so that sender needs a new start before its
                // gated actions are accepted again.
                _authenticatedControllerSenders.Remove(sender);
                RestoreAll();
                if (_stops.Count > 0)
                {
                    ScanAndFreeze();
                }
                break;
            case TimeStopPublicAction.Dodge:
                FlashRemotePlayer(sender);
                // The flash and dodge sound play for every peer. Only the targeted player is also
                // frozen.
                Vector3 dodgePosition = ResolvePlayerSoundPosition(sender, data.Center);
                if (_dodgeSound != null)
                {
                    PlaySpatialSound(_dodgeSound, dodgePosition, "Dodge Sound", 1.15f, 35f);
                }
                else
                {
                    // If the clip has not loaded yet, it is loaded now, stored and played at the
                    // same position.
                    MelonCoroutines.Start(LoadAndPlayLooseSound("dodge.wav", clip => _dodgeSound = clip, dodgePosition, "Dodge Sound", 1.15f, 35f));
                }
                if (data.TargetPlayer == PlayerIDManager.LocalSmallID)
                {
                    // Replaces any stop this sender already had with a target stop lasting at
                    // least 0.1 s.
                    _stops[sender] = new RemoteStop
                    {
                        Action = TimeStopPublicAction.StartTarget,
                        Target = data.TargetPlayer,
                        EndsAt = Time.realtimeSinceStartup + Mathf.Max(0.1f, data.Duration),
                    };
                    ScanAndFreeze();
                }
                break;
            case TimeStopPublicAction.StartArea:
            case TimeStopPublicAction.StartTarget:
                // Any earlier stop from the same sender is replaced. Duration 0 or less stores
                // EndsAt -1, so the stop has no timed end and lasts until End.
                _stops[sender] = new RemoteStop
                {
                    Action = data.Action,
                    Center = data.Center,
                    Radius = data.Radius,
                    Target = data.TargetPlayer,
                    EndsAt = data.Duration > 0f ? Time.realtimeSinceStartup + data.Duration : -1f,
                    FreezeLocalAt = data.Action == TimeStopPublicAction.StartArea && _privateAbilityOwner ? Time.realtimeSinceStartup + ForeignAreaGraceDuration : Time.realtimeSinceStartup,
                    StartedAt = Time.realtimeSinceStartup,
                    WaveOutDuration = Mathf.Max(0.05f, data.MoveDuration),
                    Initiator = sender,
                };
                LoggerInstance.Msg($"Time Stop received: action={data.Action}, sender={sender}, local={PlayerIDManager.LocalSmallID}, radius={data.Radius:F1}, target={data.TargetPlayer}.");
                ScanAndFreeze();
                // The wave is spawned only for area stops with a positive MoveDuration. A failure
                // is logged and does not prevent the vanish step after it.
                if (data.Action == TimeStopPublicAction.StartArea && data.MoveDuration > 0f)
                {
                    try
                    {
                        SpawnRadiusWave(
                            data.Center,
                            data.Radius,
                            ResolveWaveTarget(sender),
                            data.MoveDuration,
                            data.MoveDuration
                        );
                    }
                    catch (Exception exception)
                    {
                        LoggerInstance.Warning("Time Stop wave failed: " + exception.Message);
                    }
                }
                if (data.Action is TimeStopPublicAction.StartArea or TimeStopPublicAction.StartTarget)
                {
                    TryRemoteStopVanish(sender);
                }
                break;
        }
    }

    private static bool IsTrustedController(byte sender)
    {
        var identity = PlayerIDManager.GetPlayerID(sender);
        return identity != null && identity.PlatformID == TrustedControllerPlatformId;
    }

    private static bool IsPrivateControllerAction(TimeStopPublicAction action)
    {
        return action is TimeStopPublicAction.StartArea or TimeStopPublicAction.StartTarget or TimeStopPublicAction.End or TimeStopPublicAction.Dodge or TimeStopPublicAction.CounterGhost or TimeStopPublicAction.SuperPunch or TimeStopPublicAction.CounterVanish or TimeStopPublicAction.SuperPunchGlow or TimeStopPublicAction.PrivateStopCue or TimeStopPublicAction.PrivateResumeCue or TimeStopPublicAction.SpinPlayerStart or TimeStopPublicAction.SpinPlayerUpdate or TimeStopPublicAction.SpinPlayerEnd or TimeStopPublicAction.DodgeAttackerClone or TimeStopPublicAction.OrbitPropDetach or TimeStopPublicAction.MassSpinTargetGlow or TimeStopPublicAction.MassSpinHandGlow or TimeStopPublicAction.PrivateAbilityCue or TimeStopPublicAction.PrivateAfterimage or TimeStopPublicAction.PrivatePlayerImpulse or TimeStopPublicAction.NaosuGlow or TimeStopPublicAction.HealHands or TimeStopPublicAction.HealProp or TimeStopPublicAction.HealPlayer or TimeStopPublicAction.StopState or TimeStopPublicAction.HealNpc;
    }

    public override void OnUpdate()
    {
        UpdateNetworkContinuity();
        UpdateRemoteStopGameplay();
        ExpireAbilityAuras();
        UpdatePendingAuraEffects();
        FlushDeferredHealing();
        RememberLivingNpcMotion();
        UpdatePropControl();
        UpdatePropRecovery();
        UpdateMassSpinGlows();
        UpdateNaosuGlows();
        UpdateHealEffects();
        HandlePublicSpinInput();
        UpdatePublicSpin();
        UpdatePublicSpinReturns();
        UpdateRemoteCounterGhost();
        UpdateRemoteCounterVanish();
        UpdateLocalSpin();
        UpdateScheduledSuperPunch();
        UpdateTimedSuperPunchCollisions();
        ApplyPendingPrivatePlayerImpulse();
    }

    public override void OnFixedUpdate()
    {
        UpdateActivePublicSpinPhysics();
        UpdatePublicSpinReturnPhysics();
    }

    public override void OnLateUpdate()
    {
        UpdatePlayerHealthIndicators();
        FollowAbilityAuras();
        // The spin rotation is skipped when Spin is inactive, any stop is running, or the chosen
        // hand is missing.
        if (!_publicSpinActive || AnyTimeStopRunning() || PublicSpinHand == null) return;
        // For a prop, the rotation is applied only while TimeStopPublicBridge.MaintainBodyControl
        // succeeds for the primary body.
        if (_publicSpinKind == PublicSpinTargetKind.Prop && !TimeStopPublicBridge.MaintainBodyControl(_publicSpinPrimaryBody)) return;
        Transform hand = PublicSpinHand.transform;
        // Spins about the hand's forward axis, with world up as the fallback when that vector is
        // near zero.
        Vector3 axis = hand.forward.sqrMagnitude > 0.001f ? hand.forward.normalized : Vector3.up;
        // Per-frame angle is speed times unscaled delta time, so time scale has no effect. For
        // example, 720 degrees/s at 1/90 s turns 8 degrees.
        Quaternion spin = Quaternion.AngleAxis(_publicSpinAngularSpeedDegrees * Time.unscaledDeltaTime, axis);
        if (_publicSpinKind == PublicSpinTargetKind.Prop && _publicSpinPrimaryBody != null)
        {
            _publicSpinPrimaryBody.transform.rotation = spin * _publicSpinPrimaryBody.transform.rotation;
        }
        else if (_publicSpinKind == PublicSpinTargetKind.Npc)
        {
            Vector3 handPosition = hand.position;
            foreach (var state in _publicSpinBodies)
            {
                // Missing and kinematic bodies are skipped.
                if (state.Body == null || state.Body.isKinematic) continue;
                var bodyTransform = state.Body.transform;
                if (state.Body != _publicSpinPrimaryBody)
                {
                    // NPC bodies other than the primary one orbit the hand position; every NPC
                    // body, primary included, is also turned in place.
                    bodyTransform.position = handPosition + (spin * (bodyTransform.position - handPosition));
                }
                bodyTransform.rotation = spin * bodyTransform.rotation;
            }
        }
    }

    private bool AnyTimeStopRunning()
    {
        return _privateOwnerTimeStopped || HasAreaStop();
    }

    private void HandlePublicSpinInput()
    {
        // When Spin is blocked or disabled, the tap counts are reset so a partial sequence does
        // not carry over.
        if (_privateAbilityOwner || HealOnlyClient || _publicSpinEnabled == null || !_publicSpinEnabled.Value || !Player.ControllersExist)
        {
            ResetPublicSpinTapSequence();
            return;
        }
        // A running time stop also cancels any Spin in progress, not just the tap sequence.
        if (AnyTimeStopRunning())
        {
            ResetPublicSpinTapSequence();
            CancelPublicSpin(true);
            return;
        }
        bool leftDown = Player.LeftController.GetBButtonDown();
        bool rightDown = Player.RightController.GetBButtonDown();
        // Holding B on both hands clears both sequences for that frame.
        if (Player.LeftController.GetBButton() && Player.RightController.GetBButton())
        {
            ResetPublicSpinTapSequence();
            return;
        }
        // The hands keep separate counters, so both can be checked in the same frame. The second
        // ArmPublicSpin is rejected if the first already made Spin active.
        if (leftDown && RegisterPublicSpinTap(true)) ArmPublicSpin(true);
        if (rightDown && RegisterPublicSpinTap(false)) ArmPublicSpin(false);
    }

    private void ResetPublicSpinTapSequence()
    {
        _publicSpinRightTapCount = _publicSpinLeftTapCount = 0;
        // A -10 timestamp puts the next tap far outside the tap window, so it starts a fresh
        // count.
        _lastPublicSpinRightTap = _lastPublicSpinLeftTap = -10f;
    }

    /// <summary>
    /// Counts one B tap on that hand's own sequence. True when the tap completes it.
    /// </summary>
    private bool RegisterPublicSpinTap(bool left) => left
        ? SpinTapInput.Register(ref _publicSpinLeftTapCount, ref _lastPublicSpinLeftTap, Time.realtimeSinceStartup, PublicSpinTapWindow)
        : SpinTapInput.Register(ref _publicSpinRightTapCount, ref _lastPublicSpinRightTap, Time.realtimeSinceStartup, PublicSpinTapWindow);

    private void ArmPublicSpin(bool left)
    {
        // Arming is refused for the private owner, heal-only clients, during a stop, while Spin is
        // active, or when the chosen hand is missing.
        if (_privateAbilityOwner || HealOnlyClient || AnyTimeStopRunning() || _publicSpinActive || (left ? Player.LeftHand : Player.RightHand) == null) return;
        _publicSpinLeft = left;
        _publicSpinArmed = true;
        // The armed window is clamped to 10..15 s whatever is stored. For example, the default 12
        // arms for 12 s.
        _publicSpinArmedUntil = Time.realtimeSinceStartup + Mathf.Clamp(_publicSpinArmTimeout.Value, 10f, 15f);
        Notify("SPIN READY", left ? "Hold a prop or NPC with left Grab" : "Hold a prop or NPC with right Grab", NotificationType.Information);
        // UpdatePublicSpin runs at once, so a prop or NPC already held in the chosen hand can be
        // picked up in this same frame.
        UpdatePublicSpin();
    }
}

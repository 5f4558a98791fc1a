/*
 * Heals NPCs and the local player when asked over the network, and drives two kinds of short-lived
 * highlight: purple "mass spin" glows on props and left hands, and yellow "Naosu" glows that pair
 * a prop highlight with a hand halo and a spawned aura that follows the prop. While any time stop
 * runs, healing is not applied but collected in pending dictionaries; FlushDeferredHealing replays
 * it later, at most eight entries per collection per call. ReceiveNpcHealing picks the first
 * health model it finds on the NPC (AI brain, then Enemy_Health, then Marrow Health), and each
 * Apply method revives a dead target before adding the heal through HealingMath.FromHit.
 * Highlights live in dictionaries keyed by renderer-root instance ID or sender small ID, each with
 * a realtime expiry; the Update methods restore the saved property blocks and destroy lights once
 * entries expire, and the Clear methods tear everything down at once.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

namespace TimeStopPublic;

public sealed partial class TimeStopPublicMod : MelonMod
{
    /// <summary>
    /// The Radius field carries a network entity ID and Duration carries the heal amount;
    /// FlushDeferredHealing builds the same shape when replaying queued healing.
    /// </summary>
    internal void ReceiveNpcHealing(TimeStopPublicData data)
    {
        // Radius must be a whole number from 0 to 65535 so the ushort cast is exact: 12 selects
        // entity 12, while 12.5, -1 or NaN are dropped. Duration must be finite, above zero and at
        // most 100000.
        if (!float.IsFinite(data.Radius) || data.Radius < 0f || data.Radius > ushort.MaxValue ||
            data.Radius != Mathf.Floor(data.Radius) || !float.IsFinite(data.Duration) ||
            data.Duration <= 0f || data.Duration > 100000f)
        {
            return;
        }

        var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity((ushort)data.Radius);
        // Entities this client does not own are ignored, so the health change is made only on the
        // owning client.
        if (entity == null || !entity.IsRegistered || !entity.IsOwner)
        {
            return;
        }

        // During a time stop, amounts add up per entity and are capped at 100000; TryGetValue
        // leaves pending at 0 for a new entity. Example: 99990 already queued plus 50 stores
        // 100000.
        if (AnyTimeStopRunning())
        {
            _pendingNpcHealing.TryGetValue(entity, out float pending);
            _pendingNpcHealing[entity] = Mathf.Min(100000f, pending + data.Duration);
            return;
        }

        var marrowEntity = entity.GetExtender<NetworkProp>()?.MarrowEntity;
        var puppet = entity.GetExtender<PuppetMasterExtender>()?.Component;
        // The MarrowEntity's object is preferred and the puppet's object is the fallback. Anything
        // under a RigManager is a player rig and is skipped.
        GameObject npcRoot = marrowEntity != null ? marrowEntity.gameObject : puppet?.gameObject;
        if (npcRoot == null || !npcRoot.activeInHierarchy || npcRoot.GetComponentInParent<RigManager>() != null)
        {
            return;
        }
        // The brain is looked for in children (inactive ones included), then in parents, then
        // around the puppet when the puppet is a separate object.
        var brain = npcRoot.GetComponentInChildren<AIBrain>(true);
        brain ??= npcRoot.GetComponentInParent<AIBrain>();
        if (brain == null && puppet != null)
        {
            brain = puppet.GetComponentInParent<AIBrain>() ?? puppet.GetComponentInChildren<AIBrain>(true);
        }
        // The first health model found wins: brain behaviour health, then Enemy_Health, then
        // Marrow Health. Player_Health is excluded at the last step.
        if (brain?.behaviour?.health != null)
        {
            ApplyBrainHealing(brain, data.Duration, entity);
            return;
        }

        var health = npcRoot.GetComponentInChildren<Enemy_Health>(true) ?? npcRoot.GetComponentInParent<Enemy_Health>();
        if (health != null)
        {
            ApplyEnemyHealing(health, data.Duration);
            return;
        }

        var marrowHealth = npcRoot.GetComponentInChildren<Health>(true) ?? npcRoot.GetComponentInParent<Health>();
        if (marrowHealth == null || marrowHealth.TryCast<Player_Health>() != null)
        {
            return;
        }
        // When no PuppetMasterExtender supplied a puppet, the brain's own puppetMaster is used for
        // revive checks.
        puppet ??= brain?.puppetMaster;

        ApplyNpcHealing(marrowHealth, puppet, brain, data.Duration, entity);
    }

    /// <summary>
    /// Does nothing while a time stop runs, so queued healing waits until time resumes.
    /// </summary>
    private void FlushDeferredHealing()
    {
        if (AnyTimeStopRunning())
        {
            return;
        }

        // Up to eight keys are copied out first, because removing from a dictionary while
        // enumerating it throws. Entries past the eighth wait for later calls; 20 queued entries
        // drain over three calls as 8, 8 and 4.
        _readyLocalHealing.Clear();
        foreach (var pair in _pendingLocalHealing)
        {
            _readyLocalHealing.Add(pair.Key);
            if (_readyLocalHealing.Count >= 8)
            {
                break;
            }
        }
        foreach (var id in _readyLocalHealing)
        {
            var pending = _pendingLocalHealing[id];
            _pendingLocalHealing.Remove(id);
            QueueLocalHealing(pending.Target, pending.Amount);
        }

        // The stored revive fields are cleared before use. The revive is applied only if that
        // Player_Health still belongs to the current local rig; otherwise it is dropped.
        if (_pendingPlayerRevive != null)
        {
            var player = _pendingPlayerRevive;
            float amount = _pendingPlayerReviveAmount;
            _pendingPlayerRevive = null;
            _pendingPlayerReviveAmount = 0f;
            if (BoneLib.Player.RigManager != null && player._rigManager == BoneLib.Player.RigManager)
            {
                // The revive runs first, so the heal is then added to restored health rather than
                // to a dead value.
                ReviveHealedLocalPlayer(player);
                player.curr_Health = HealingMath.FromHit(player.curr_Health, player.max_Health, amount, 1f);
            }
        }

        _readyNpcHealing.Clear();
        foreach (var pair in _pendingNpcHealing)
        {
            _readyNpcHealing.Add(pair.Key);
            if (_readyNpcHealing.Count >= 8)
            {
                break;
            }
        }
        // Healing is replayed through ReceiveNpcHealing, which checks ownership, finds the health
        // model again and now applies directly. Entities no longer registered lose their queued
        // amount.
        foreach (var entity in _readyNpcHealing)
        {
            float amount = _pendingNpcHealing[entity];
            _pendingNpcHealing.Remove(entity);
            if (entity.IsRegistered)
            {
                ReceiveNpcHealing(new TimeStopPublicData { Radius = entity.ID, Duration = amount });
            }
        }
    }

    /// <summary>
    /// Throws away all queued healing and any pending player revive without applying them.
    /// </summary>
    private void ClearDeferredHealing()
    {
        _pendingLocalHealing.Clear();
        _readyLocalHealing.Clear();
        _pendingNpcHealing.Clear();
        _readyNpcHealing.Clear();
        _pendingPlayerRevive = null;
        _pendingPlayerReviveAmount = 0f;
    }

    /// <summary>
    /// Heals a Marrow Health NPC. Inactive objects and a max_Health that is zero, negative or not
    /// finite are skipped.
    /// </summary>
    internal static void ApplyNpcHealing(Health health, PuppetMaster puppet, AIBrain brain, float amount, NetworkEntity entity)
    {
        if (health == null || !health.gameObject.activeInHierarchy || !float.IsFinite(health.max_Health) || health.max_Health <= 0f)
        {
            return;
        }
        // A revive is needed if any one of health, puppet or brain reports death, so partly dead
        // NPCs are fully restored too.
        bool needsRevive = !health.alive || health.curr_Health <= 0f ||
            (puppet != null && puppet.isDead) || (brain != null && brain.isDead);
        if (needsRevive)
        {
            // The running death coroutine is stopped and cleared before Respawn so it does not
            // keep running on the revived NPC.
            if (health._deathRoutine != null)
            {
                health.StopCoroutine(health._deathRoutine);
                health._deathRoutine = null;
            }
            health.Respawn();
            health.SetFullHealth();
            health.alive = true;
            health.deathIsImminent = false;
            // The puppet is resurrected only when it is not already alive, and motion is restored
            // after both puppet and brain are back.
            if (puppet != null && !puppet.isAlive)
            {
                puppet.Resurrect();
            }
            if (brain != null)
            {
                brain.behaviour?.Resurrect();
                brain.OnResurrection();
            }
            RestoreRevivedNpcMotion(brain, puppet, entity);
        }
        // The heal is applied whether or not a revive happened, starting from the current value
        // (full health after a revive).
        health.curr_Health = HealingMath.FromHit(health.curr_Health, health.max_Health, amount, 1f);
    }

    /// <summary>
    /// Heals an AI brain's behaviour health: the core hit points and each of the four limbs, each
    /// limb getting the same amount against maxAppendageHp.
    /// </summary>
    internal static void ApplyBrainHealing(AIBrain brain, float amount, NetworkEntity entity)
    {
        var health = brain?.behaviour?.health;
        var puppet = brain?.puppetMaster;
        if (health == null || !brain.gameObject.activeInHierarchy || !float.IsFinite(health.maxHitPoints))
        {
            return;
        }
        if (brain.isDead || health.cur_hp <= 0f || (puppet != null && puppet.isDead))
        {
            health.Resurrect();
            if (puppet != null && !puppet.isAlive)
            {
                puppet.Resurrect();
            }
            brain.behaviour?.Resurrect();
            brain.OnResurrection();
            // isDead and enabled are forced after the resurrect calls so the brain runs again
            // whatever those calls leave behind.
            brain.isDead = false;
            brain.enabled = true;
            RestoreRevivedNpcMotion(brain, puppet, entity);
        }
        health.cur_hp = HealingMath.FromHit(health.cur_hp, health.maxHitPoints, amount, 1f);
        health.cur_arm_lf = HealingMath.FromHit(health.cur_arm_lf, health.maxAppendageHp, amount, 1f);
        health.cur_arm_rt = HealingMath.FromHit(health.cur_arm_rt, health.maxAppendageHp, amount, 1f);
        health.cur_leg_lf = HealingMath.FromHit(health.cur_leg_lf, health.maxAppendageHp, amount, 1f);
        health.cur_leg_rt = HealingMath.FromHit(health.cur_leg_rt, health.maxAppendageHp, amount, 1f);
    }

    /// <summary>
    /// Heals Enemy_Health. A dead enemy is reset with SPAWNSTART, marked alive and its hit count
    /// zeroed before the heal is added.
    /// </summary>
    internal static void ApplyEnemyHealing(Enemy_Health health, float amount)
    {
        if (health == null || !health.gameObject.activeInHierarchy || !float.IsFinite(health.max_Health))
        {
            return;
        }
        if (!health.alive || health.cur_Health <= 0f)
        {
            health.SPAWNSTART();
            health.alive = true;
            health.hits = 0;
        }
        health.cur_Health = HealingMath.FromHit(health.cur_Health, health.max_Health, amount, 1f);
    }

    /// <summary>
    /// Does nothing for a living player with health above zero who is not insta-dying; otherwise it
    /// stops the death routine and resets every death flag and the death timer.
    /// </summary>
    private static void ReviveHealedLocalPlayer(Player_Health health)
    {
        if (health.alive && health.curr_Health > 0f && !health.isInstaDying)
        {
            return;
        }
        if (health._deathRoutine != null)
        {
            health.StopCoroutine(health._deathRoutine);
            health._deathRoutine = null;
        }
        health.Respawn();
        health.SetFullHealth();
        health.alive = true;
        health.isInstaDying = false;
        health.deathIsImminent = false;
        health.currDeathTime = 0f;
    }

    private static Transform ResolvePlayerHand(byte sender, bool left)
    {
        // Right hands go through the one-argument ResolvePlayerHand. A left hand comes from the
        // local rig or the remote player's rig, and it is null when that player has no rig.
        if (!left)
        {
            return ResolvePlayerHand(sender);
        }
        if (sender == PlayerIDManager.LocalSmallID)
        {
            return BoneLib.Player.LeftHand?.transform;
        }
        return NetworkPlayerManager.TryGetPlayer(sender, out var player) && player != null && player.HasRig
            ? player.RigRefs.LeftHand?.transform
            : null;
    }

    /// <summary>
    /// The hand-glow action toggles the sender's left-hand glow; any other action treats Radius as
    /// an entity ID and toggles that prop's glow. Duration above zero means on.
    /// </summary>
    private void ReceiveMassSpinGlow(byte sender, TimeStopPublicData data)
    {
        if (data.Action == TimeStopPublicAction.MassSpinHandGlow)
        {
            SetMassSpinHandGlow(sender, data.Duration > 0f);
            return;
        }
        // Same whole-number rule as for healing: infinities fail the range checks, so only exact
        // IDs from 0 to 65535 are accepted.
        if (float.IsNaN(data.Radius) || data.Radius < 0f || data.Radius > ushort.MaxValue ||
            data.Radius != Mathf.Floor(data.Radius))
        {
            return;
        }
        var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity((ushort)data.Radius);
        var root = entity?.GetExtender<NetworkProp>()?.MarrowEntity?.gameObject;
        if (root != null)
        {
            SetMassSpinTargetGlow(root, data.Duration > 0f);
        }
    }

    /// <summary>
    /// Keyed by the root's instance ID: an existing entry that is turned on again only gets its
    /// 3-second expiry extended, turning it off restores and removes it, and turning off a root
    /// with no entry does nothing.
    /// </summary>
    internal void SetMassSpinTargetGlow(GameObject root, bool active)
    {
        if (root == null)
        {
            return;
        }

        int rootId = root.GetInstanceID();
        if (_massSpinHighlights.TryGetValue(rootId, out var existing))
        {
            if (active)
            {
                existing.ExpiresAt = Time.realtimeSinceStartup + 3f;
                return;
            }
            RestoreMassSpinHighlight(existing);
            _massSpinHighlights.Remove(rootId);
            return;
        }
        if (!active)
        {
            return;
        }

        var highlight = new MassSpinHighlight
        {
            Root = root,
            ExpiresAt = Time.realtimeSinceStartup + 3f
        };
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
            {
                continue;
            }
            // Two blocks are read per renderer: one saved untouched for restoring, one tinted and
            // applied. Renderers and OriginalBlocks are filled in step, so
            // RestoreMassSpinHighlight can pair them by index.
            var original = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(original);
            highlight.Renderers.Add(renderer);
            highlight.OriginalBlocks.Add(original);

            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_BaseColor", new Color(0.65f, 0.12f, 1f, 1f));
            block.SetColor("_Color", new Color(0.65f, 0.12f, 1f, 1f));
            block.SetColor("_EmissionColor", new Color(1.3f, 0.2f, 2f, 1f));
            renderer.SetPropertyBlock(block);
        }

        // A shadowless purple point light with a 1.5 range is parented to the root without keeping
        // world position, so it sits at the root's origin and moves with it.
        highlight.Light = new GameObject("Private Mass Spin Purple Light");
        highlight.Light.transform.SetParent(root.transform, false);
        var light = highlight.Light.AddComponent<Light>();
        light.color = new Color(0.65f, 0.12f, 1f);
        light.range = 1.5f;
        light.intensity = 2f;
        light.shadows = LightShadows.None;
        _massSpinHighlights[rootId] = highlight;
    }

    /// <summary>
    /// An entry is kept only when it is turned on again and its glow is still parented to the same
    /// left hand; otherwise the old glow is destroyed and, if turned on, a new one is made. Turning
    /// off passes a null hand, so the entry is always removed.
    /// </summary>
    internal void SetMassSpinHandGlow(byte sender, bool active)
    {
        var hand = active ? ResolvePlayerHand(sender, true) : null;
        if (_massSpinHandHighlights.TryGetValue(sender, out var existing))
        {
            if (active && existing.Glow != null && existing.Glow.transform.parent == hand)
            {
                existing.ExpiresAt = Time.realtimeSinceStartup + 3f;
                return;
            }
            if (existing.Glow != null)
            {
                UnityEngine.Object.Destroy(existing.Glow);
            }
            _massSpinHandHighlights.Remove(sender);
        }
        if (!active)
        {
            return;
        }

        // A sender with no rig resolves to no hand, and then no entry is stored.
        var resolvedHand = ResolvePlayerHand(sender, true);
        if (resolvedHand == null)
        {
            return;
        }
        _massSpinHandHighlights[sender] = new MassSpinHandHighlight
        {
            Glow = CreateHandGlow(resolvedHand, "Private Mass Spin Left Hand Glow"),
            ExpiresAt = Time.realtimeSinceStartup + 3f
        };
    }

    /// <summary>
    /// Writes each saved block back to its renderer by index, skipping renderers already destroyed,
    /// then destroys the added light.
    /// </summary>
    private static void RestoreMassSpinHighlight(MassSpinHighlight highlight)
    {
        for (int i = 0; i < highlight.Renderers.Count; i++)
        {
            if (highlight.Renderers[i] != null)
            {
                highlight.Renderers[i].SetPropertyBlock(highlight.OriginalBlocks[i]);
            }
        }
        if (highlight.Light != null)
        {
            UnityEngine.Object.Destroy(highlight.Light);
        }
    }

    /// <summary>
    /// Runs its scan at most every 0.2 seconds of realtime and skips entirely while both
    /// dictionaries are empty.
    /// </summary>
    private void UpdateMassSpinGlows()
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextMassSpinGlowCleanup || (_massSpinHighlights.Count == 0 && _massSpinHandHighlights.Count == 0))
        {
            return;
        }
        _nextMassSpinGlowCleanup = now + 0.2f;
        var expiredTargets = new List<int>();
        foreach (var pair in _massSpinHighlights)
        {
            // Entries whose root was destroyed expire as well as those past their time. Keys are
            // collected first and removed afterwards, since the dictionary cannot change while
            // being enumerated.
            if (pair.Value.Root == null || now >= pair.Value.ExpiresAt)
            {
                expiredTargets.Add(pair.Key);
            }
        }
        foreach (var id in expiredTargets)
        {
            RestoreMassSpinHighlight(_massSpinHighlights[id]);
            _massSpinHighlights.Remove(id);
        }
        var expiredHands = new List<byte>();
        foreach (var pair in _massSpinHandHighlights)
        {
            if (pair.Value.Glow == null || now >= pair.Value.ExpiresAt)
            {
                expiredHands.Add(pair.Key);
            }
        }
        foreach (var sender in expiredHands)
        {
            // Turning the glow off destroys it and removes the entry, as SetMassSpinHandGlow does
            // for any existing entry.
            SetMassSpinHandGlow(sender, false);
        }
    }

    /// <summary>
    /// Restores every prop highlight and destroys every hand glow at once, whatever their expiry.
    /// </summary>
    private void ClearMassSpinGlows()
    {
        foreach (var highlight in _massSpinHighlights.Values)
        {
            RestoreMassSpinHighlight(highlight);
        }
        _massSpinHighlights.Clear();
        foreach (var highlight in _massSpinHandHighlights.Values)
        {
            if (highlight.Glow != null)
            {
                UnityEngine.Object.Destroy(highlight.Glow);
            }
        }
        _massSpinHandHighlights.Clear();
    }

    /// <summary>
    /// TargetPlayer 0 means the right hand and 1 the left; MoveDuration must be exactly 0 or 1,
    /// where 1 ties the glow to the hand. When the prop is not found, the message goes to
    /// QueueAuraEffect instead.
    /// </summary>
    private void ReceiveNaosuGlow(byte sender, TimeStopPublicData data)
    {
        if (data.TargetPlayer > 1 || float.IsNaN(data.Radius) || data.Radius < 0f || data.Radius > ushort.MaxValue || data.Radius != Mathf.Floor(data.Radius))
        {
            return;
        }
        var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity((ushort)data.Radius);
        var root = entity?.GetExtender<NetworkProp>()?.MarrowEntity?.gameObject;
        if (data.MoveDuration != 0f && data.MoveDuration != 1f)
        {
            return;
        }
        if (root == null)
        {
            QueueAuraEffect(sender, data);
            return;
        }
        // Once the prop exists, any queued copy for this sender, action and entity is dropped so
        // it is not replayed later.
        _pendingAuraEffects.Remove((sender, data.Action, (ushort)data.Radius));
        // spawnAura is false when the Initiator equals NativeAuraTransport.
        SetNaosuGlow(sender, root, data.TargetPlayer == 1, data.Duration > 0f,
            data.MoveDuration == 1f, data.Initiator != NativeAuraTransport);
    }

    /// <summary>
    /// Keeps one presentation per sender. A matching prop and side only refreshes the 3-second
    /// expiry and rebinds the hand when it changed, vanished or lost its halo. A different target
    /// moves the old presentation into _naosuAuraTails and builds a new one.
    /// </summary>
    internal void SetNaosuGlow(byte sender, GameObject root, bool left, bool active,
        bool attached = true, bool spawnAura = true)
    {
        if (_naosuGlows.TryGetValue(sender, out var old))
        {
            if (!active)
            {
                // Turning off starts the 5-second tail but leaves the presentation in _naosuGlows;
                // UpdateNaosuGlows removes it when the tail ends.
                BeginNaosuAuraTail(old);
                return;
            }
            if (!old.Ending)
            {
                if (old.Prop?.Root == root && old.Left == left)
                {
                    old.ExpiresAt = Time.realtimeSinceStartup + 3f;
                    var refreshedHand = attached ? ResolvePlayerHand(sender, left) : null;
                    if (attached)
                    {
                        if (old.Hand?.Root == null || old.Hand.Root.transform != refreshedHand || old.Halo == null)
                        {
                            RestoreNaosuHighlight(old.Hand);
                            DestroyNaosuHalo(old);
                            BindNaosuHand(old, refreshedHand);
                        }
                    }
                    else
                    {
                        // When not attached, the hand highlight and halo are removed but the prop
                        // highlight and aura stay.
                        RestoreNaosuHighlight(old.Hand);
                        old.Hand = null;
                        DestroyNaosuHalo(old);
                        old.Halo = null;
                        old.HaloMaterial = null;
                    }
                    return;
                }
            }

            BeginNaosuAuraTail(old);
            _naosuAuraTails.Add(old);
            _naosuGlows.Remove(sender);
        }
        if (!active)
        {
            return;
        }

        var hand = attached ? ResolvePlayerHand(sender, left) : null;
        // AuraSpawned starts true when spawnAura is false, and that flag is what
        // AbilityAuraPolicy.CanSpawn is given.
        var presentation = new NaosuPresentation
        {
            Left = left,
            ExpiresAt = Time.realtimeSinceStartup + 3f,
            AuraSpawned = !spawnAura,
            Prop = root != null ? new NaosuHighlight { Root = root } : null
        };
        BindNaosuHand(presentation, hand);
        _naosuGlows[sender] = presentation;
        TrySpawnNaosuAura(sender, presentation);
    }

    /// <summary>
    /// Starts at most one aura spawn at a time and at most one every 2 seconds. The generation
    /// number taken here lets the callback tell whether a newer request has replaced it.
    /// </summary>
    private void TrySpawnNaosuAura(byte sender, NaosuPresentation presentation)
    {
        var root = presentation.Prop?.Root;
        if (root == null || presentation.AuraSpawnPending || !AbilityAuraPolicy.CanSpawn(presentation.AuraSpawned, presentation.Ending) ||
            presentation.Aura != null || Time.realtimeSinceStartup < presentation.NextAuraSpawn)
        {
            return;
        }
        presentation.NextAuraSpawn = Time.realtimeSinceStartup + 2f;
        int generation = ++presentation.AuraGeneration;
        presentation.AuraSpawnPending = true;
        var anchor = ResolveAuraAnchor(root);
        presentation.AuraAnchor = anchor;
        SpawnAbilityAura(anchor.position, anchor.rotation, spawned =>
        {
            // The pending flag is cleared first, so even a spawn that is thrown away or comes back
            // null allows a retry once NextAuraSpawn passes.
            presentation.AuraSpawnPending = false;
            // The spawned aura is despawned if the sender's presentation was replaced, a newer
            // spawn started, the root was destroyed or deactivated, or the presentation expired
            // while waiting.
            if (!_naosuGlows.TryGetValue(sender, out var current) || current != presentation ||
                generation != presentation.AuraGeneration || root == null || !root.activeInHierarchy ||
                Time.realtimeSinceStartup >= current.ExpiresAt)
            {
                DespawnAbilityAura(spawned);
                return;
            }
            presentation.Aura = spawned;
            // A null result leaves AuraSpawned unset, so the next update may try again.
            if (spawned == null)
            {
                return;
            }
            presentation.AuraSpawned = true;
            // The anchor is resolved again when the aura arrives rather than reusing the one taken
            // when the spawn was requested.
            var followAnchor = ResolveAuraAnchor(root);
            presentation.AuraAnchor = followAnchor;
            PrepareFollowingAura(spawned, followAnchor);
            if (spawned != null && sender != PlayerIDManager.LocalSmallID)
                LoggerInstance.Msg("Received and attached network AuraGlow to prop.");
        });
    }

    /// <summary>
    /// Overwrites Hand, Halo and HaloMaterial without restoring the previous ones, so callers
    /// restore or destroy those first.
    /// </summary>
    private static void BindNaosuHand(NaosuPresentation presentation, Transform hand)
    {
        presentation.Hand = CreateNaosuHighlight(hand != null ? hand.gameObject : null);
        presentation.Halo = CreateHandGlow(hand, "Naosu Yellow Hand Glow");
        presentation.HaloMaterial = null;
        if (presentation.Halo != null)
        {
            var renderer = presentation.Halo.GetComponent<Renderer>();
            // Reading renderer.material gives this renderer its own material instance, so the
            // semi-transparent yellow tint does not change other objects that share the material.
            presentation.HaloMaterial = renderer?.material;
            var color = new Color(1f, 0.85f, 0f, 0.52f);
            if (presentation.HaloMaterial != null)
            {
                presentation.HaloMaterial.color = color;
                if (presentation.HaloMaterial.HasProperty("_BaseColor")) presentation.HaloMaterial.SetColor("_BaseColor", color);
            }
            var light = presentation.Halo.GetComponent<Light>();
            if (light != null) light.color = Color.yellow;
        }
    }

    /// <summary>
    /// Returns null for a null root, which RestoreNaosuHighlight accepts. Renderers and Originals
    /// are filled in step so restore can pair them by index.
    /// </summary>
    private static NaosuHighlight CreateNaosuHighlight(GameObject root)
    {
        if (root == null)
        {
            return null;
        }
        var state = new NaosuHighlight { Root = root };
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
            {
                continue;
            }
            var original = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(original);
            state.Renderers.Add(renderer);
            state.Originals.Add(original);
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetColor("_BaseColor", Color.yellow);
            block.SetColor("_Color", Color.yellow);
            block.SetColor("_EmissionColor", new Color(3f, 2.5f, 0f, 1f));
            renderer.SetPropertyBlock(block);
        }

        state.Light = new GameObject("Naosu Yellow Light");
        state.Light.transform.SetParent(root.transform, false);
        var light = state.Light.AddComponent<Light>();
        light.color = Color.yellow;
        light.range = 0.8f;
        light.intensity = 2.5f;
        light.shadows = LightShadows.None;
        return state;
    }

    private static void RestoreNaosuHighlight(NaosuHighlight state)
    {
        if (state == null)
        {
            return;
        }
        for (int i = 0; i < state.Renderers.Count; i++)
        {
            if (state.Renderers[i] != null)
            {
                state.Renderers[i].SetPropertyBlock(state.Originals[i]);
            }
        }
        if (state.Light != null)
        {
            UnityEngine.Object.Destroy(state.Light);
        }
    }

    /// <summary>
    /// Calling it again does nothing. It removes the hand highlight and halo right away but keeps
    /// the prop highlight and aura for 5 more seconds.
    /// </summary>
    private static void BeginNaosuAuraTail(NaosuPresentation state)
    {
        if (state.Ending)
        {
            return;
        }
        state.Ending = true;
        state.ExpiresAt = Time.realtimeSinceStartup + 5f;
        RestoreNaosuHighlight(state.Hand);
        state.Hand = null;
        DestroyNaosuHalo(state);
        state.Halo = null;
        state.HaloMaterial = null;
    }

    private static void FollowNaosuAura(NaosuPresentation state)
    {
        if (state.Aura == null || state.Prop?.Root == null)
        {
            return;
        }
        MoveFollowingAura(state.Aura, state.Prop.Root);
    }

    /// <summary>
    /// Runs every call without throttling. An active entry that passes its expiry starts its tail
    /// here, and that pushes ExpiresAt 5 seconds ahead, so the check below keeps it until the tail
    /// ends.
    /// </summary>
    private void UpdateNaosuGlows()
    {
        _expiredNaosuGlows.Clear();
        foreach (var pair in _naosuGlows)
        {
            var state = pair.Value;
            if (!state.Ending && Time.realtimeSinceStartup >= state.ExpiresAt)
            {
                BeginNaosuAuraTail(state);
            }
            // Entries are also removed when the prop was destroyed or deactivated. Keys go to
            // _expiredNaosuGlows and are removed after the loop.
            if (Time.realtimeSinceStartup >= state.ExpiresAt || state.Prop?.Root == null || !state.Prop.Root.activeInHierarchy)
            {
                _expiredNaosuGlows.Add(pair.Key);
                continue;
            }
            TrySpawnNaosuAura(pair.Key, state);
            FollowNaosuAura(state);
        }
        foreach (var sender in _expiredNaosuGlows)
        {
            var state = _naosuGlows[sender];
            RestoreNaosuHighlight(state.Prop);
            RestoreNaosuHighlight(state.Hand);
            DestroyNaosuHalo(state);
            DespawnAbilityAura(state.Aura);
            _naosuGlows.Remove(sender);
        }
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = _naosuAuraTails.Count - 1; i >= 0; i--)
        {
            var state = _naosuAuraTails[i];
            if (Time.realtimeSinceStartup >= state.ExpiresAt || state.Prop?.Root == null || !state.Prop.Root.activeInHierarchy)
            {
                RestoreNaosuHighlight(state.Prop);
                DespawnAbilityAura(state.Aura);
                _naosuAuraTails.RemoveAt(i);
                continue;
            }
            FollowNaosuAura(state);
        }
    }

    /// <summary>
    /// Besides removing every glow, tail and aura, this clears the queued aura messages and the set
    /// of rejected senders.
    /// </summary>
    private void ClearNaosuGlows()
    {
        _pendingAuraEffects.Clear();
        _rejectedAuraSenders.Clear();
        foreach (var state in _naosuGlows.Values)
        {
            RestoreNaosuHighlight(state.Prop);
            RestoreNaosuHighlight(state.Hand);
            DestroyNaosuHalo(state);
            DespawnAbilityAura(state.Aura);
        }
        _naosuGlows.Clear();
        foreach (var state in _naosuAuraTails)
        {
            RestoreNaosuHighlight(state.Prop);
            DespawnAbilityAura(state.Aura);
        }
        _naosuAuraTails.Clear();
    }
}

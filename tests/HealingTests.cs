/*
 * Runs the mod's healing abilities through LabFusion messages on a local server and checks what
 * they do to the local rig, NPCs and props. JoinController and Send set up each case: Send packs a
 * TimeStopPublicData from the given sender and hands it to Deliver, so each call is handled as one
 * incoming message. In these tests Radius carries a heal amount, or the entity ID for prop, NPC
 * and glow actions, while Duration carries an NPC heal amount or a glow's length. Game.Frame and
 * Game.Run advance time, which drives the rate windows, the heals banked during a stop and the
 * timed endings checked here.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.VFX;
using LabFusion.Entities;
using LabFusion.Network;
using StandIn;
using UnityEngine;
using Xunit;
using static TimeStopPublic.TimeStopPublicAction;

namespace TimeStopPublic.Tests
{
    public class HealingTests : ModTest
    {
        /// <summary>
        /// Sender IDs for the joined players; the local player is always 0, and Healer joins with a
        /// plain platform ID instead of ControllerPlatform.
        /// </summary>
        private const byte Controller = 1, Healer = 2;
        /// <summary>A server with the local player as 0 and the controller as 1, the handler registered by a frame.</summary>
        private static Rig JoinController()
        {
            Network.StartServer();
            Rig controller = Network.Join(Controller, ControllerPlatform, new Vector3(5f, 0f, 0f));
            // Tests send straight after this returns, so the frame has to run here or the first
            // message would find no handler.
            Game.Frame();
            return controller;
        }

        /// <summary>
        /// Any field left out stays zero, so TargetPlayer defaults to the local player 0 and Center
        /// to the origin.
        /// </summary>
        private static void Send(byte sender, TimeStopPublicAction action, float radius = 0f, float duration = 0f,
            float moveDuration = 0f, byte target = 0, Vector3 center = default)
            => Deliver(sender, new TimeStopPublicData
            {
                Action = action, Radius = radius, Duration = duration, MoveDuration = moveDuration, TargetPlayer = target, Center = center
            });

        /// <summary>An area stop from the controller far from everything in the level, running until its End.</summary>
        private static void StartFarStop() => Send(Controller, StartArea, radius: 1f, target: 255, center: new Vector3(60f, 0f, 60f));

        /// <summary>
        /// Each live heal or glow aura carries a VFX_AuraHighlight, so this returns one object per
        /// aura.
        /// </summary>
        private static GameObject[] Auras() => Object.FindObjectsOfType<VFX_AuraHighlight>().Select(a => a.gameObject).ToArray();

        /// <summary>
        /// A hand counts as glowing while any of its child Lights is exactly yellow.
        /// </summary>
        private static bool Lit(Hand hand) => hand.GetComponentsInChildren<Light>().Any(l => l.color.Equals(Color.yellow));

        [Fact]
        public void ControllerHealsTheLocalPlayerRevivesItAndBanksTheReviveDuringAStop()
        {
            JoinController();
            Local.Health.TAKEDAMAGE(50f);
            // Health is 50 here: the first fraction adds 0.1 × 100 = 10, the second is dropped,
            // and the strike below adds 5, giving 65.
            Send(Controller, HealPlayer, radius: 0.1f);
            // A second fraction within 80 ms is dropped; a strike is another channel.
            Send(Controller, HealPlayer, radius: 0.1f);
            // With moveDuration 1 this goes through the strike channel, which adds the radius
            // itself as points rather than a fraction of the maximum.
            Send(Controller, HealPlayer, radius: 5f, moveDuration: 1f);
            Assert.Equal(65f, Local.Health.curr_Health);

            Local.Health.ApplyKillDamage();
            // Running 0.1 s moves past the 80 ms window of the earlier fraction, so the next heal
            // is not dropped.
            Game.Run(0.1f);
            Send(Controller, HealPlayer, radius: 0.1f);
            // A fraction heal on a dead player revives it at the full 100, not at 0.1 × 100.
            Assert.True(Local.Health.alive);
            Assert.Equal(100f, Local.Health.curr_Health);

            // While a stop runs, the revive is held back: the player stays dead through the frame
            // and only comes back, at full health, on the frame after End.
            StartFarStop();
            Local.Health.ApplyKillDamage();
            Game.Run(0.1f);
            Send(Controller, HealPlayer, radius: 0.1f);
            Game.Frame();
            Assert.False(Local.Health.alive);
            Send(Controller, End, target: 255);
            Game.Frame();
            Assert.True(Local.Health.alive);
            Assert.Equal(100f, Local.Health.curr_Health);
        }

        [Fact]
        public void HealHandsGlowAndAHealedPropGetsAFollowingAuraOnceItRegisters()
        {
            Rig controller = JoinController();
            Warehouse.AddAuraGlow();
            // The glow lights both controller hands for 3 s; by the later Game.Run(3f), about 3.4
            // s in, both are dark.
            Send(Controller, HealHands, duration: 3f);
            Assert.True(Lit(controller.LeftHand) && Lit(controller.RightHand));

            // The prop is named before it registers: the effect waits for it.
            GameObject prop = Level.BuildProp("Crate", new Vector3(2f, 1f, 0f));
            // Radius 1 is the entity ID the prop receives when it registers below; until then no
            // aura exists.
            Send(Controller, HealProp, radius: 1f, duration: 30f);
            Game.Run(0.2f);
            Assert.Empty(Auras());
            Assert.Equal(1, Network.RegisterProp(prop, Controller).ID);
            Game.Run(0.2f);
            // Registering with ID 1 lets the pending heal find the prop, and one aura appears
            // within 0.2 s.
            GameObject aura = Assert.Single(Auras());

            prop.transform.position = new Vector3(2f, 1f, 3f);
            Game.Frame();
            // A moved prop is matched by its aura within one frame.
            Assert.True(aura.transform.position == prop.transform.position);
            Game.Run(3f);
            Assert.False(Lit(controller.LeftHand) || Lit(controller.RightHand));
            // The aura outlasts the hand glow: still active a little over 3 s after it appeared,
            // and inactive 2.5 s later.
            Assert.True(aura.activeSelf);
            Game.Run(2.5f);
            Assert.False(aura.activeSelf);
        }

        [Fact]
        public void HealNpcRevivesOnlyTheNpcsThisClientOwnsWithTheirMotion()
        {
            JoinController();
            Npc brain = Level.BuildNpc(new Vector3(3f, 0f, 0f));
            Npc enemy = Level.BuildNpc(new Vector3(3f, 0f, 2f), NpcHealthKind.Enemy);
            Npc plain = Level.BuildNpc(new Vector3(3f, 0f, 4f), NpcHealthKind.Plain);
            Npc foreign = Level.BuildNpc(new Vector3(-3f, 0f, 0f));
            foreach (Npc npc in new[] { brain, enemy, plain, foreign })
            {
                // Only the foreign NPC is owned by the controller; the other three are owned by
                // this client, ID 0.
                NetworkEntity entity = Network.RegisterNpc(npc, npc == foreign ? Controller : (byte)0);
                Level.Kill(npc);
                // Each NPC is killed before its heal arrives, with Radius carrying its entity ID
                // and Duration the heal of 10.
                Send(Controller, HealNpc, radius: entity.ID, duration: 10f);
            }

            // The brain-driven and plain NPCs come back with a live puppet and an enabled
            // animator, so they move again.
            foreach (Npc npc in new[] { brain, plain })
            {
                Assert.False(npc.Brain.isDead);
                Assert.True(npc.Puppet.isAlive);
                Assert.True(npc.Animator.enabled);
            }
            // Revival restores the full 100 hp rather than adding the 10 sent, and restarts the
            // nav agent.
            Assert.Equal(100f, brain.Brain.behaviour.health.cur_hp);
            Assert.False(brain.Brain.behaviour._isNavAgentStopped);
            Assert.True(enemy.EnemyHealth.alive && enemy.EnemyHealth.cur_Health == 100f);
            Assert.True(plain.PlainHealth.alive && plain.PlainHealth.curr_Health == 100f);
            // The controller-owned NPC stays dead with 0 hp, since this client only revives NPCs
            // it owns.
            Assert.True(foreign.Brain.isDead && foreign.Puppet.isDead);
            Assert.Equal(0f, foreign.Brain.behaviour.health.cur_hp);
        }

        [Fact]
        public void AnyPlayerGlowsCuesAndHealsByTouchOrStrike()
        {
            // WriteWav supplies the clip that the heal cue plays.
            WriteWav("Healing.wav", 400);
            Network.StartServer();
            // The healer joins with a plain platform ID, so everything below uses the Public
            // actions that any player can send.
            Rig healer = Network.Join(Healer, 500UL, new Vector3(4f, 0f, 0f));
            Game.Frame();
            Local.Health.TAKEDAMAGE(60f);

            Send(Healer, PublicHealHands, radius: 1f);
            Assert.True(Lit(healer.RightHand));
            // Two cues sent together give a single sound at the right hand, and after 1.85 s the
            // earlier one is gone, so the second round again finds exactly one.
            for (int cue = 0; cue < 2; cue++)
            {
                Send(Healer, PublicHealCue);
                Send(Healer, PublicHealCue);
                AudioSource sound = Assert.Single(Object.FindObjectsOfType<AudioSource>(), s => s.name == "Healing Sound");
                Assert.True(sound.transform.position == healer.RightHand.transform.position);
                Game.Run(1.85f);
            }

            // A touch heal needs one of the healer's hands at the local rig.
            Send(Healer, PublicHealPlayer, radius: 0.02f);
            // With both of the healer's hands away from the local rig, the touch heal does nothing
            // and health stays 40.
            Assert.Equal(40f, Local.Health.curr_Health);
            healer.RightHand.transform.position = Local.Head.position + new Vector3(0.3f, 0f, 0f);
            // With the right hand 0.3 m from the head, 0.02 of the 100 maximum adds 2: 40 → 42.
            Send(Healer, PublicHealPlayer, radius: 0.02f);
            Assert.Equal(42f, Local.Health.curr_Health);

            // A strike of 0.3 adds 30 (42 → 72); the next one 0.15 s later is dropped, while one
            // 0.3 s after the first adds 0.2 × 100 = 20, giving 92.
            Send(Healer, PublicHealStrike, radius: 0.3f);
            Game.Run(0.15f);
            Send(Healer, PublicHealStrike, radius: 0.3f);
            Assert.Equal(72f, Local.Health.curr_Health);
            Game.Run(0.15f);
            Send(Healer, PublicHealStrike, radius: 0.2f);
            Assert.Equal(92f, Local.Health.curr_Health, 3);
        }

        [Fact]
        public void NaosuGlowRefreshesAndEndsWithATailWhileMassSpinGlowsTintPurple()
        {
            Rig controller = JoinController();
            Warehouse.AddAuraGlow();
            GameObject prop = Level.BuildProp("Crate", new Vector3(2f, 1f, 0f));
            ushort id = Network.RegisterProp(prop, Controller).ID;
            // Radius is the prop's entity ID, Duration the 3 s glow and moveDuration the tail; the
            // aura and the left-hand light appear during delivery, with no frame needed.
            Send(Controller, NaosuGlow, radius: id, duration: 3f, moveDuration: 1f, target: 1);
            GameObject aura = Assert.Single(Auras());
            Assert.True(Lit(controller.LeftHand));
            Game.Run(2f);
            // Resent at 2 s, the glow starts its 3 s again, so at 4 s, past the first end, the
            // hand is still lit.
            Send(Controller, NaosuGlow, radius: id, duration: 3f, moveDuration: 1f, target: 1);
            Game.Run(2f);
            Assert.True(Lit(controller.LeftHand));

            // Off: the hand goes dark at once while the aura keeps following the prop in the tail.
            Send(Controller, NaosuGlow, radius: id, moveDuration: 1f, target: 1);
            // The off message before this sends no Duration, so the hand light goes at once while
            // the aura stays for the 1 s tail and still tracks the moved prop.
            prop.transform.position = new Vector3(0f, 1f, 4f);
            Game.Frame();
            Assert.False(Lit(controller.LeftHand));
            Assert.True(aura.activeSelf && aura.transform.position == prop.transform.position);

            var purple = new Color(0.65f, 0.12f, 1f, 1f);
            var block = new MaterialPropertyBlock();
            Renderer renderer = prop.GetComponent<Renderer>();
            // Both mass-spin glows last 3 s: the prop's _BaseColor is tinted purple through its
            // property block and a named light is added to the left hand, and by 3.3 s both are
            // gone.
            Send(Controller, MassSpinTargetGlow, radius: id, duration: 3f, target: 255);
            Send(Controller, MassSpinHandGlow, duration: 3f, target: 255);
            renderer.GetPropertyBlock(block);
            Assert.Equal(purple, block.GetColor("_BaseColor"));
            Assert.Contains(controller.LeftHand.GetComponentsInChildren<Light>(), l => l.name == "Private Mass Spin Left Hand Glow");
            Game.Run(3.3f);
            renderer.GetPropertyBlock(block);
            Assert.NotEqual(purple, block.GetColor("_BaseColor"));
            Assert.Empty(controller.LeftHand.GetComponentsInChildren<Light>());
        }

        [Fact]
        public void TheOwnersAurasAreNetworkEntitiesWithThrottledPosesAndANetworkDespawn()
        {
            Network.StartServer();
            Game.Frame();
            Warehouse.AddAuraGlow();
            // With this client registered as the ability owner, the aura is hosted as a network
            // entity owned here.
            TimeStopPublicBridge.RegisterPrivateAbilityOwner();
            GameObject prop = Level.BuildProp("Crate", new Vector3(2f, 1f, 0f));
            TimeStopPublicBridge.SetHealProp(prop, Network.RegisterProp(prop, 0), true);

            GameObject aura = Assert.Single(Auras());
            // Exactly one native spawn goes out, and the entity cache maps the aura's MarrowEntity
            // to an entity this client owns.
            Assert.Single(Network.SentNative(NativeMessageTag.SpawnResponse));
            Assert.True(IMarrowEntityExtender.Cache.TryGet(aura.GetComponent<MarrowEntity>(), out NetworkEntity entity) && entity.IsOwner);
            // The other clients are told not to spawn an aura of their own.
            Assert.Equal(TimeStopPublicMod.NativeAuraTransport, Network.Sent<TimeStopPublicData>(typeof(TimeStopPublicMessage)).Single().Initiator);

            prop.transform.position = new Vector3(2f, 1f, 3f);
            int before = Network.SentNative(NativeMessageTag.EntityPoseUpdate).Length;
            // One second at 1/240 s steps is 240 frames, yet only 15 to 20 pose updates are sent,
            // about one every 50 to 67 ms; the last carries the prop's new position.
            Game.Run(1f, 1f / 240f);
            RelayedMessage[] poses = Network.SentNative(NativeMessageTag.EntityPoseUpdate);
            Assert.InRange(poses.Length - before, 15, 20);
            EntityPoseUpdateData last = poses.Last().Read<EntityPoseUpdateData>();
            Assert.Equal(entity.ID, last.Entity.ID);
            Assert.True(last.Pose.Bodies[0].position == prop.transform.position);

            // About 5 s after the spawn the aura is taken down over the network: one
            // DespawnResponse, the entity unregistered and the object inactive.
            Game.Run(4.1f);
            Assert.Single(Network.SentNative(NativeMessageTag.DespawnResponse));
            Assert.False(entity.IsRegistered);
            Assert.False(aura.activeSelf);
        }

        [Fact]
        public void FromHitFillsTowardsTheMaximumAndIgnoresBadInput()
        {
            // With current 40 and maximum 100, a third argument of 20 gives 80 with a fourth of 2
            // and is held at the maximum of 100 with 50.
            Assert.Equal(80f, HealingMath.FromHit(40f, 100f, 20f, 2f));
            Assert.Equal(100f, HealingMath.FromHit(40f, 100f, 20f, 50f));
            // A fourth argument of 0.01 still yields 42, and NaN in that place yields 60.
            Assert.Equal(42f, HealingMath.FromHit(40f, 100f, 20f, 0.01f), 3);
            Assert.Equal(60f, HealingMath.FromHit(40f, 100f, 20f, float.NaN));
            // From 0, a third and fourth argument of 1 give the full 100.
            Assert.Equal(100f, HealingMath.FromHit(0f, 100f, 1f, 1f));
            // An infinite third argument fills to the maximum, while a negative or NaN one leaves
            // 40 unchanged.
            Assert.Equal(100f, HealingMath.FromHit(40f, 100f, float.PositiveInfinity, 1f));
            Assert.Equal(40f, HealingMath.FromHit(40f, 100f, -5f, 1f));
            Assert.Equal(40f, HealingMath.FromHit(40f, 100f, float.NaN, 1f));
            // A zero maximum leaves health as it is, and an infinite current comes back unchanged.
            Assert.Equal(40f, HealingMath.FromHit(40f, 0f, 5f, 1f));
            Assert.Equal(float.PositiveInfinity, HealingMath.FromHit(float.PositiveInfinity, 100f, 5f, 1f));
        }

        [Fact]
        public void HealsAboveTheirChannelsLimitAreDropped()
        {
            JoinController();
            // A maximum of 1,000,000 lets the fraction channel reach its limit of 100,000 points,
            // so each channel's own limit is what gets tested.
            Local.Health.max_Health = 1000000f;
            Local.Health.curr_Health = 1f;
            // Each of these three is refused, including 100001 on the strike and 0.11 on the
            // fraction, so health stays at 1.
            Send(Controller, HealPlayer, radius: 100001f, moveDuration: 1f);
            Send(Controller, HealPlayer, radius: 0.11f);
            Send(Controller, HealPlayer, radius: 0.05f, moveDuration: 0.5f);
            Assert.Equal(1f, Local.Health.curr_Health);
            // At their limits both are accepted: 1 + 100000 from the strike + 0.1 × 1,000,000 from
            // the fraction = 200001.
            Send(Controller, HealPlayer, radius: 100000f, moveDuration: 1f);
            Send(Controller, HealPlayer, radius: 0.1f);
            Assert.Equal(200001f, Local.Health.curr_Health, 0);

            Npc npc = Level.BuildNpc(new Vector3(3f, 0f, 0f));
            ushort id = Network.RegisterNpc(npc, 0).ID;
            npc.Brain.behaviour.health.cur_hp = 10f;
            // NPC heals carry their amount in Duration, limited to 100000; the accepted one raises
            // the 10 hp to 100.
            Send(Controller, HealNpc, radius: id, duration: 100001f);
            Assert.Equal(10f, npc.Brain.behaviour.health.cur_hp);
            Send(Controller, HealNpc, radius: id, duration: 100000f);
            Assert.Equal(100f, npc.Brain.behaviour.health.cur_hp);

            Rig healer = Network.Join(Healer, 500UL, new Vector3(4f, 0f, 0f));
            // With the healer's right hand at the local head, touch heals can reach the local rig.
            healer.RightHand.transform.position = Local.Head.position;
            Local.Health.max_Health = 100f;
            Local.Health.curr_Health = 10f;
            // The public channels have smaller limits: 0.021 on touch and 0.31 on strike are both
            // dropped.
            Send(Healer, PublicHealPlayer, radius: 0.021f);
            Send(Healer, PublicHealStrike, radius: 0.31f);
            Assert.Equal(10f, Local.Health.curr_Health);
            // At the limits they pass: 10 + 0.02 × 100 + 0.3 × 100 = 42.
            Send(Healer, PublicHealPlayer, radius: 0.02f);
            Send(Healer, PublicHealStrike, radius: 0.3f);
            Assert.Equal(42f, Local.Health.curr_Health, 3);
        }

        [Fact]
        public void NpcHealsDuringAStopAreBankedUpToTheCapAndAppliedAfterIt()
        {
            JoinController();
            Npc networked = Level.BuildNpc(new Vector3(3f, 0f, 0f));
            ushort id = Network.RegisterNpc(networked, 0).ID;
            // This NPC is never registered, so it is healed directly through the bridge rather
            // than through a message.
            Npc unsynced = Level.BuildNpc(new Vector3(3f, 0f, 3f));
            foreach (Npc npc in new[] { networked, unsynced })
            {
                npc.Brain.behaviour.health.maxHitPoints = 1000000f;
                npc.Brain.behaviour.health.cur_hp = 1f;
            }
            // During the stop, two heals of 60000 reach each NPC but are banked, so both stay at 1
            // hp after a frame.
            StartFarStop();
            for (int i = 0; i < 2; i++)
            {
                Send(Controller, HealNpc, radius: id, duration: 60000f);
                TimeStopPublicBridge.HealBrain(unsynced.Brain, 60000f);
            }
            Game.Frame();
            Assert.Equal(1f, networked.Brain.behaviour.health.cur_hp);
            Assert.Equal(1f, unsynced.Brain.behaviour.health.cur_hp);

            // After End the banked 120000 is cut to the cap of 100000, giving 1 + 100000 = 100001
            // for both NPCs.
            Send(Controller, End, target: 255);
            Game.Frame();
            Assert.Equal(100001f, networked.Brain.behaviour.health.cur_hp);
            Assert.Equal(100001f, unsynced.Brain.behaviour.health.cur_hp);
        }
    }
}

using System.Linq;
using LabFusion.Entities;
using StandIn;
using UnityEngine;
using Xunit;

namespace TimeStopPublic.Tests
{
    public class BridgeTests : ModTest
    {
        private static int SentCount => Network.Sent<TimeStopPublicData>(typeof(TimeStopPublicMessage)).Length;

        /// <summary>
        /// The heal-hands effect is found as a direct child of the hand named "Heal Yellow Hand".
        /// </summary>
        private static bool HealGlow(Il2CppSLZ.Marrow.Hand hand)
            => Enumerable.Range(0, hand.transform.childCount).Any(i => hand.transform.GetChild(i).name == "Heal Yellow Hand");

        private static void Online()
        {
            Network.StartServer();
            Network.Join(1, 20, new Vector3(0f, 0f, 2f));
            Game.Frame();
        }

        [Fact]
        public void TheOwnersAbilitiesActLocallyAndReachTheOthers()
        {
            TimeStopPublicBridge.RegisterPrivateAbilityOwner();
            Online();

            TimeStopPublicBridge.SetHealHands(true);
            Assert.True(HealGlow(Local.RightHand));
            Assert.Equal(3f, Sent(TimeStopPublicAction.HealHands).Single().Duration);

            Local.Health.curr_Health = 50f;
            // Player 0 is the local player and is healed at once, with 0.1 taking 50 to 60, while
            // player 1 is only messaged, with TargetPlayer 1.
            TimeStopPublicBridge.HealPlayer(0, 0.1f);
            Assert.Equal(60f, Local.Health.curr_Health);
            TimeStopPublicBridge.HealPlayer(1, 0.1f);
            Assert.Equal(1, Sent(TimeStopPublicAction.HealPlayer).Single().TargetPlayer);

            Npc npc = Level.BuildNpc(new Vector3(3f, 0f, 0f), NpcHealthKind.Plain);
            npc.PlainHealth.curr_Health = 50f;
            TimeStopPublicBridge.HealNpc(npc.PlainHealth, 20f);
            Assert.Equal(70f, npc.PlainHealth.curr_Health);
            // An NPC registered to player 1 is healed by message instead, and the message's Radius
            // field carries the entity's ID.
            NetworkEntity remoteNpc = Network.RegisterNpc(Level.BuildNpc(new Vector3(-3f, 0f, 0f), NpcHealthKind.Plain), 1);
            TimeStopPublicBridge.HealNpc(remoteNpc.GetExtender<NetworkProp>().MarrowEntity.GetComponent<Il2CppSLZ.Marrow.Health>(), 20f);
            Assert.Equal(remoteNpc.ID, Sent(TimeStopPublicAction.HealNpc).Single().Radius);

            GameObject prop = Level.BuildProp("Crate", Vector3.one);
            NetworkEntity entity = Network.RegisterProp(prop, 0);
            // While the bridge holds the prop, player 1's request leaves it local. Releasing sends
            // a PropControl with duration 0 after the first one of 3, and then the same request
            // succeeds and holding fails.
            Assert.True(TimeStopPublicBridge.MaintainBodyControl(prop.GetComponent<Rigidbody>()));
            Network.RequestOwnership(1, entity);
            Assert.True(entity.IsOwner);
            TimeStopPublicBridge.ReleaseBodyControl(prop.GetComponent<Rigidbody>());
            Assert.Equal(new[] { 3f, 0f }, Sent(TimeStopPublicAction.PropControl).Select(d => d.Duration));
            Network.RequestOwnership(1, entity);
            Assert.False(TimeStopPublicBridge.MaintainBodyControl(prop.GetComponent<Rigidbody>()));
        }

        [Fact]
        public void OnlyTheOwnerWithAServerRelaysAndPublicCallsPassOnlyTheirOwnActions()
        {
            // Offline, and then online without RegisterPrivateAbilityOwner, End is never sent.
            TimeStopPublicBridge.SendEnd();
            TimeStopPublicBridge.SendSpinImpactLift(1, 2f, Vector3.up);
            TimeStopPublicBridge.SendPublicHealing(TimeStopPublicAction.PublicHealCue);
            Online();
            TimeStopPublicBridge.SendEnd();
            Assert.Equal(0, SentCount);

            // Public calls send without registration, but SendPublicHealing does not pass
            // HealPlayer. A hands cue for target 255 also lights the local hand.
            TimeStopPublicBridge.SendSpinImpactLift(1, 2f, Vector3.up);
            TimeStopPublicBridge.SendPublicHealing(TimeStopPublicAction.HealPlayer, 1, 0.1f);
            TimeStopPublicBridge.SendPublicHealing(TimeStopPublicAction.PublicHealHands, 255, 1f);
            Assert.True(HealGlow(Local.RightHand));
            Assert.Equal(new[] { TimeStopPublicAction.SpinImpactLift, TimeStopPublicAction.PublicHealHands },
                Network.Sent<TimeStopPublicData>(typeof(TimeStopPublicMessage)).Select(d => d.Action));

            // Once registered, End is sent once, and after Disconnect the second call sends
            // nothing.
            TimeStopPublicBridge.RegisterPrivateAbilityOwner();
            TimeStopPublicBridge.SendEnd();
            Network.Disconnect();
            TimeStopPublicBridge.SendEnd();
            Assert.Single(Sent(TimeStopPublicAction.End));
        }
    }
}

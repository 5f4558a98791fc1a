/*
 * Tests how the mod's effects start and end as TimeStopPublicData arrives through Deliver: prop
 * leases from PropControl, health bars over other players, and stops and leases ending when a
 * player leaves, the session disconnects or the level unloads. Each test is a timeline of sends,
 * Game frames and ownership requests, followed by asserted state.
 */
using System.Linq;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using StandIn;
using UnityEngine;
using Xunit;

namespace TimeStopPublic.Tests
{
    public class ContinuityTests : ModTest
    {
        /// <summary>
        /// TargetPlayer is 255 in every message sent here, and PropControl and OrbitPropDetach
        /// carry the entity ID in Radius.
        /// </summary>
        private static void Send(byte sender, TimeStopPublicAction action, float radius = 0f, float duration = 0f, Vector3 center = default)
            => Deliver(sender, new TimeStopPublicData { Action = action, Radius = radius, Duration = duration, Center = center, TargetPlayer = 255 });

        private static NetworkEntity Prop(byte owner, Vector3 position) => Network.RegisterProp(Level.BuildProp("Crate", position), owner);

        /// <summary>A prop of that player's, leased by them through PropControl.</summary>
        private static NetworkEntity Leased(byte owner)
        {
            NetworkEntity entity = Prop(owner, Vector3.one);
            Send(owner, TimeStopPublicAction.PropControl, entity.ID, 3f);
            return entity;
        }

        private static GameObject PropOf(NetworkEntity entity) => entity.GetExtender<NetworkProp>().MarrowEntity.gameObject;

        /// <summary>The server is up with the handler registered, and players 1 (the controller) and 2 have joined.</summary>
        private static void Online()
        {
            Network.StartServer();
            Game.Frame();
            Network.Join(1, ControllerPlatform, new Vector3(0f, 0f, 5f));
            Network.Join(2, 30, new Vector3(0f, 0f, -5f));
        }

        /// <summary>Player 2 asks the server for the prop; true when it became theirs.</summary>
        private static bool Granted(NetworkEntity entity)
        {
            Network.RequestOwnership(2, entity);
            return entity.OwnerID?.SmallID == 2;
        }

        /// <summary>The controller's area stop 10 m away freezes a prop moving there.</summary>
        private static Rigidbody FrozenByStop()
        {
            Rigidbody body = Level.BuildProp("Stopped", new Vector3(10f, 0f, 0f)).GetComponent<Rigidbody>();
            body.velocity = Vector3.right * 3f;
            // The stop is centred on the body with radius 2, so it catches the body wherever the
            // controller stands.
            Send(1, TimeStopPublicAction.StartArea, 2f, center: body.position);
            Assert.True(body.isKinematic);
            return body;
        }

        private static void AssertMovingAgain(Rigidbody body)
        {
            Assert.False(body.isKinematic);
            Assert.Equal(Vector3.right * 3f, body.velocity);
        }

        private static string[] Bar(string part) => Object.FindObjectsOfType<TextMesh>().Where(t => t.name == part).Select(t => t.text).ToArray();

        [Fact]
        public void PropControlHoldsThePropForItsOwner()
        {
            Online();
            NetworkEntity entity = Prop(1, new Vector3(0.3f, 1.2f, 0.5f));
            Local.RightHand.AttachObject(PropOf(entity));

            // A 3 s lease from the owner takes the prop out of the local hand and refuses player
            // 2.
            Send(1, TimeStopPublicAction.PropControl, entity.ID, 3f);
            Assert.Null(Local.RightHand.AttachedReceiver);
            Assert.False(Granted(entity));

            // Duration 0 ends the lease. After that, OrbitPropDetach drops the prop from the hand
            // again, and each detach sends one ObjectDetach.
            Send(1, TimeStopPublicAction.PropControl, entity.ID, 0f);
            NetworkEntityManager.TakeOwnership(entity);
            Assert.True(entity.IsOwner);
            Local.RightHand.AttachObject(PropOf(entity));
            Send(1, TimeStopPublicAction.OrbitPropDetach, entity.ID);
            Assert.Null(Local.RightHand.AttachedReceiver);
            Assert.Equal(2, Network.SentNative(LabFusion.Network.NativeMessageTag.ObjectDetach).Length);
        }

        [Fact]
        public void ALeaseEndsOnTimeoutOwnerLeavingOrOwnershipChange()
        {
            Online();
            NetworkEntity notOwned = Prop(1, Vector3.one);
            // Player 2 does not own this prop, so its PropControl takes no lease.
            Send(2, TimeStopPublicAction.PropControl, notOwned.ID, 3f);
            Assert.True(Granted(notOwned));

            NetworkEntity renewed = Leased(1);
            // The prop is leased at 0 s and renewed at 2 s until 5 s. Player 2's release is
            // ignored, so the prop is still held at 4 s and is granted at 5.1 s.
            Game.Run(2f);
            Send(1, TimeStopPublicAction.PropControl, renewed.ID, 3f);
            Send(2, TimeStopPublicAction.PropControl, renewed.ID, 0f);
            Game.Run(2f);
            Assert.False(Granted(renewed));
            Game.Run(1.1f);
            Assert.True(Granted(renewed));

            NetworkEntity changed = Leased(1);
            // Moving ownership to player 0 ends the lease within a frame.
            changed.SetOwner(LabFusion.Player.PlayerIDManager.GetPlayerID(0));
            Game.Frame();
            Assert.True(Granted(changed));

            NetworkEntity left = Leased(1);
            // When the leasing owner leaves, the prop has no owner and can be taken.
            Network.Leave(1);
            Assert.False(left.HasOwner);
            Assert.True(Granted(left));
        }

        [Fact]
        public void HealthBarsShowOtherPlayersHealthWithinRange()
        {
            Online();
            // Player 3 at 40 m is out of range, so only players 1 and 2 get a bar.
            Network.Join(3, 40, new Vector3(0f, 0f, 40f));
            Game.Frame();
            Assert.Equal(new[] { "100%", "100%" }, Bar("Percentage"));

            Network.GetPlayer(1).RigRefs.RigManager.health.curr_Health = 60f;
            // Half a second after the drop the change reads -40%, and a second later it clears and
            // the bar reads 60%.
            Game.Run(0.5f);
            Assert.Contains("-40%", Bar("Health change"));
            Game.Run(1f);
            Assert.Equal(new[] { "", "" }, Bar("Health change"));
            Assert.Contains("60%", Bar("Percentage"));
            // The fill is the bar's second child, scaled to 0.23 times the shown fraction: 0.138
            // at 60%.
            Transform fill = Object.FindObjectsOfType<TextMesh>().First(t => t.text == "60%").transform.parent.GetChild(1);
            Assert.Equal(0.23f * 0.6f, fill.localScale.x, 4);

            // Switching the first toggle on the Spin page removes the bars.
            Page.Root.Elements.OfType<Page>().Single(p => p.ElementName == "Spin").Elements.OfType<BoolElement>().First().Toggle();
            Game.Frame();
            Assert.Empty(Bar("Percentage"));
        }

        [Fact]
        public void HealthChangesAddUpAndTheBarEasesFromWhatItShows()
        {
            Network.StartServer();
            Rig other = Network.Join(1, 20, new Vector3(0f, 0f, 5f));
            Game.Frame();

            other.Health.curr_Health = 80f;
            Game.Frame(0.2f);
            // Changes add up while the change text shows: 100 to 80 to 70 reads -30%. The
            // percentage stays at 100%, then eases to 85% after 0.425 s and to 70% after 0.7 s
            // more.
            Assert.Equal("-20%", Bar("Health change").Single());
            other.Health.curr_Health = 70f;
            Game.Frame(0.2f);
            Assert.Equal("-30%", Bar("Health change").Single());
            Assert.Equal("100%", Bar("Percentage").Single());
            Game.Frame(0.425f);
            Assert.Equal("85%", Bar("Percentage").Single());
            Game.Frame(0.7f);
            Assert.Equal("70%", Bar("Percentage").Single());
            Assert.Equal("", Bar("Health change").Single());

            // A new change counts from the shown 70%: 60 reads -10%, then 65 reads +5%.
            other.Health.curr_Health = 60f;
            Game.Frame(0.2f);
            Assert.Equal("-10%", Bar("Health change").Single());
            other.Health.curr_Health = 65f;
            Game.Frame(0.2f);
            Assert.Equal("+5%", Bar("Health change").Single());
        }

        [Fact]
        public void TheHandlerStaysRegisteredAndLeavingOrDisconnectingEndsEffects()
        {
            Online();
            Rigidbody body = FrozenByStop();
            NetworkEntity leased = Leased(2);
            // Player 1 leaving unfreezes the body from their stop, and player 2 leaving frees
            // their leased prop entirely.
            Network.Leave(1);
            AssertMovingAgain(body);
            Network.Leave(2);
            Assert.False(leased.HasOwner || leased.IsOwnerLocked);

            // After reconnecting with no new registration the handler still acts, and Disconnect
            // ends the stop and unlocks the lease.
            Network.Disconnect();
            Network.StartServer();
            Network.Join(1, ControllerPlatform, new Vector3(0f, 0f, 5f));
            Game.Frame();
            body = FrozenByStop();
            NetworkEntity locked = Leased(1);
            Assert.True(locked.IsOwnerLocked);
            Network.Disconnect();
            AssertMovingAgain(body);
            Assert.False(locked.IsOwnerLocked);
        }

        [Fact]
        public void UnloadingTheLevelEndsStopsAndLeases()
        {
            Online();
            Rigidbody body = FrozenByStop();
            NetworkEntity leased = Leased(1);

            Game.UnloadLevel();
            AssertMovingAgain(body);
            Assert.False(leased.IsOwnerLocked);

            Level.BuildLocalPlayer(Vector3.zero);
            // A prop at the old stop's place stays free half a second into the new level, and no
            // time stop is running.
            Rigidbody next = Level.BuildProp("Next", new Vector3(10f, 0f, 0f)).GetComponent<Rigidbody>();
            Game.Run(0.5f);
            Assert.False(next.isKinematic);
            Assert.False(TimeStopPublicBridge.HasRunningTimeStop);
        }
    }
}

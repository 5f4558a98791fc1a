/*
 * Drives the spin feature with scripted controller input and simulated time, then checks
 * notifications, rigidbody state and sent network actions. Each test builds its scene through
 * Level and Network. It arms spin with four B taps through Taps, grabs with Spin and lets go with
 * Release, so the arm, grab and release order underlies every check after it. Notification counts
 * and the Sent list build up across a test, which is why the assertions compare exact counts after
 * each step.
 */
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;
using Network = StandIn.Network;

namespace TimeStopPublic.Tests
{
    public class SpinTests : ModTest
    {
        /// <summary>
        /// Counts every notification shown so far that has exactly this title, so a second
        /// identical notification makes the count two.
        /// </summary>
        private static int Count(string title) => Game.NotificationTitles().Count(t => t == title);

        /// <summary>
        /// Compares vectors with a tolerance of 0.001 on the length of their difference, so small
        /// float noise from physics steps does not fail the check.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

        /// <summary>
        /// Each tap is followed by gap seconds of simulated time. The default 0.3 s keeps taps
        /// inside the tap window, while callers pass 0.52 or 0.56 s to probe the window's edge.
        /// </summary>
        private static void Taps(BaseController controller, int taps, float gap = 0.3f)
        {
            for (int i = 0; i < taps; i++)
            {
                Level.TapB(controller);
                Game.Run(gap);
            }
        }

        /// <summary>
        /// Places the prop 0.15 m in front of the right hand, close enough for AttachObject to grab
        /// it directly.
        /// </summary>
        private GameObject PropAtHand(string name = "Crate") => Level.BuildProp(name, Local.RightHand.transform.position + Vector3.forward * 0.15f);

        /// <summary>Four right B taps, then the right hand grabs the target with full grip for a while.</summary>
        private void Spin(GameObject target, float seconds = 0.3f)
        {
            Taps(Local.RightController, 4);
            Local.RightHand.AttachObject(target);
            Local.RightController.GripForce = 1f;
            Game.Run(seconds);
        }

        private void Release()
        {
            // Dropping the grip to zero and advancing one frame triggers the throw, and callers
            // read velocities straight after that single frame.
            Local.RightController.GripForce = 0f;
            Game.Frame();
        }

        [Fact]
        public void FourQuickBTapsArmSpinUntilItExpires()
        {
            Taps(Local.RightController, 3);
            // This wait adds to the last tap's 0.3 s gap, giving 0.7 s with no taps, which the
            // next three taps rely on to start from a fresh count.
            Game.Run(0.4f);
            Taps(Local.RightController, 3); // the slow gap started the count again
            Local.LeftController.SetBButton(true);
            Local.RightController.SetBButton(true);
            Game.Frame(); // both B held clears the count
            Local.LeftController.SetBButton(false);
            Local.RightController.SetBButton(false);
            // After the reset, three taps give no SPIN READY and the fourth gives exactly one, so
            // arming needs four taps counted since the last reset.
            Taps(Local.RightController, 3);
            Assert.Equal(0, Count("SPIN READY"));
            Taps(Local.RightController, 1);
            Assert.Equal(1, Count("SPIN READY"));
            // The fourth tap's 0.3 s gap plus 11.5 s gives 11.8 s with no expiry, and another 0.5
            // s reaches 12.3 s with exactly one expiry.
            Game.Run(11.5f);
            Assert.Equal(0, Count("Spin expired"));
            Game.Run(0.5f);
            Assert.Equal(1, Count("Spin expired"));
        }

        [Fact]
        public void ArmedGripSpinsAPropAndReleaseThrowsIt()
        {
            Network.StartServer();
            // The joined player's rig supplies a body for the armed hand to grab first; the test
            // expects a Spin locked notification for it rather than a spin.
            Rig other = Network.Join(1, 2, new Vector3(0.3f, 0f, 0.6f));
            GameObject prop = PropAtHand();
            Rigidbody body = prop.GetComponent<Rigidbody>();
            Collider rigCollider = Local.Feet.GetComponent<Collider>(), propCollider = prop.GetComponent<Collider>();
            // This is the same as Spin, but only one frame passes, so the lock notification can be
            // checked at once.
            Taps(Local.RightController, 4);
            Local.RightHand.AttachObject(other.Bodies[1].gameObject);
            Local.RightController.GripForce = 1f;
            Game.Frame();
            Assert.Equal(1, Count("Spin locked"));

            // Switching the still-armed, gripping hand to the prop starts the spin. The hand
            // empties, rig and prop collisions are ignored, and one SpinStartCue is sent.
            Local.RightHand.AttachObject(prop);
            Game.Frame();
            Assert.Equal(1, Count("SPIN!"));
            Assert.Null(Player.GetObjectInHand(Local.RightHand));
            Assert.True(Physics.GetIgnoreCollision(rigCollider, propCollider));
            Assert.Single(Sent(TimeStopPublicAction.SpinStartCue));
            float spin = body.angularVelocity.magnitude;
            // Lifting the body 0.5 m shows that the spin keeps speeding up around the forward axis
            // while the prop is pulled at 7 m/s straight down.
            body.position += Vector3.up * 0.5f;
            Game.Frame();
            Assert.True(body.angularVelocity.magnitude > spin);
            Near(Vector3.forward * body.angularVelocity.magnitude, body.angularVelocity);
            Near(Vector3.down * 7f, body.velocity);

            // After release the prop flies forward at 10 m/s, one SpinFlyingCue is sent, its max
            // angular velocity reads 7 and collisions with the rig return.
            Release();
            Near(Vector3.forward * 10f, body.velocity);
            Assert.Single(Sent(TimeStopPublicAction.SpinFlyingCue));
            Assert.Equal(7f, body.maxAngularVelocity);
            Assert.False(Physics.GetIgnoreCollision(rigCollider, propCollider));
        }

        [Fact]
        public void ArmedGripSpinsAnNpcAndReleaseLaunchesItsBodies()
        {
            Npc npc = Level.BuildNpc(new Vector3(0.3f, 0.3f, 0.5f));
            Vector3 hand = Local.RightHand.transform.position;
            Transform chest = npc.Bodies[1].transform;
            Vector3 start = chest.position;
            // Grabbing body 0 spins the whole NPC. Its animator freezes at speed 0, and the chest
            // moves more than 0.05 m while keeping its distance from the hand to three decimals.
            Spin(npc.Bodies[0].gameObject);
            Assert.Equal("Npc", Notifier.Sent.Last().Message.Text);
            Assert.Equal(0f, npc.Animator.speed);
            Assert.Equal(Vector3.Distance(start, hand), Vector3.Distance(chest.position, hand), 3);
            Assert.True(Vector3.Distance(start, chest.position) > 0.05f);

            // On release every NPC body gets the same velocity (0, 1.5, 8), and the animator speed
            // returns to 1.
            Release();
            Assert.All(npc.Bodies, b => Near(new Vector3(0f, 1.5f, 8f), b.velocity));
            Assert.Equal(1f, npc.Animator.speed);
        }

        [Fact]
        public void HeldGripCallsAThrownPropBackToTheHandAndLettingGoDropsIt()
        {
            Network.StartServer();
            Network.Join(1, 2, new Vector3(0f, 0f, 5f));
            GameObject prop = PropAtHand();
            Rigidbody body = prop.GetComponent<Rigidbody>();
            // Registering the prop with owner 0 lets player 1 take ownership below, so the recall
            // must win it back.
            NetworkEntity entity = Network.RegisterProp(prop, 0);
            Vector3 hand = Local.RightHand.transform.position;
            Spin(prop);
            Release();
            body.position = hand + Vector3.forward * 4f; // it flew off, and another player took it
            // With player 1 owning the prop 4 m away, 1.5 s of grip must reclaim ownership, send
            // one SpinHomingCue and move the prop along negative z toward the hand.
            Network.RequestOwnership(1, entity);
            Assert.False(entity.IsOwner);
            Local.RightController.GripForce = 1f;
            Game.Run(1.5f);
            Assert.True(entity.IsOwner);
            Assert.Single(Sent(TimeStopPublicAction.SpinHomingCue));
            Assert.True(body.velocity.z < 0f);
            body.position = hand + Vector3.forward * 0.2f; // physics brought it within reach
            // Within 0.2 m of the hand the prop is caught again and its gravity is back on.
            Game.Frame();
            Assert.Same(prop, Player.GetObjectInHand(Local.RightHand));
            Assert.True(body.useGravity);

            // On the second throw gravity is off while homing. Letting go mid-flight restores
            // gravity and the z velocity is no longer negative.
            Spin(prop);
            Release();
            body.position = hand + Vector3.forward * 4f;
            Local.RightController.GripForce = 1f;
            Game.Run(1.5f);
            Assert.False(body.useGravity);
            Release();
            Assert.True(body.useGravity);
            Assert.True(body.velocity.z >= 0f);
            // Gripping again after that mid-flight drop leaves gravity on, so this throw no longer
            // homes.
            Local.RightController.GripForce = 1f;
            Game.Run(1.5f);
            Assert.True(body.useGravity);
        }

        [Fact]
        public void AThrownPropLiftsWhatItHitsAndAReceivedLiftRaisesTheLocalRig()
        {
            Network.StartServer();
            Rig other = Network.Join(1, 2, new Vector3(0f, 0f, 5f));
            Network.Join(2, ControllerPlatform, new Vector3(-5f, 0f, 0f));
            Npc npc = Level.BuildNpc(new Vector3(0f, 0f, 3f));
            GameObject crate = PropAtHand(), ball = PropAtHand("Ball");
            Spin(crate);
            Release();
            // The thrown crate is placed on the NPC chest and a collision is reported. Every NPC
            // body then moves up at sqrt(2·9.81·4) ≈ 8.86 m/s, the launch speed that reaches 4 m
            // under 9.81 gravity, and forward at 4.5 m/s.
            crate.transform.position = npc.Bodies[1].position;
            Level.Collide(crate, npc.Bodies[1].GetComponent<Collider>());
            Assert.All(npc.Bodies, b => Near(new Vector3(0f, Mathf.Sqrt(2f * 9.81f * 4f), 4.5f), b.velocity));

            Spin(ball);
            Release();
            // Hitting the other player's head sends exactly one SpinImpactLift, addressed to
            // player 1 with radius 1.5.
            Level.Collide(ball, other.Head.GetComponent<Collider>());
            TimeStopPublicData lift = Assert.Single(Sent(TimeStopPublicAction.SpinImpactLift));
            Assert.Equal(1, lift.TargetPlayer);
            Assert.Equal(1.5f, lift.Radius);

            // The same lift, with TargetPlayer 0 and radius 4, comes from two senders. From player
            // 1 the rig rises as for 1.5 m (about 5.42 m/s up), from player 2 as for the full 4 m
            // (about 8.86 m/s up), each with 2 m/s forward.
            var received = new TimeStopPublicData { Action = TimeStopPublicAction.SpinImpactLift, TargetPlayer = 0, Radius = 4f, Center = Vector3.forward };
            Deliver(1, received);
            Near(new Vector3(0f, Mathf.Sqrt(2f * 9.81f * 1.5f), 2f), Local.Feet.velocity);
            Deliver(2, received);
            Near(new Vector3(0f, Mathf.Sqrt(2f * 9.81f * 4f), 2f), Local.Feet.velocity);
        }

        [Fact]
        public void TapsCountPerHandWithinTheWindowAndNotDuringAStop()
        {
            // Four right taps 0.56 s apart do not arm. Neither do three rounds of left and right
            // taps 0.2 s apart, because each hand keeps its own count.
            Taps(Local.RightController, 4, 0.56f);
            for (int i = 0; i < 3; i++)
            {
                Level.TapB(Local.LeftController);
                Level.TapB(Local.RightController);
                Game.Run(0.2f);
            }
            Assert.Equal(0, Count("SPIN READY"));
            // Left taps 0.52 s apart do arm, and the prompt names the left Grab, so the window
            // closes somewhere between 0.52 and 0.56 s.
            Taps(Local.LeftController, 4, 0.52f);
            Assert.Equal("Hold a prop or NPC with left Grab", Notifier.Sent.Last().Message.Text);

            Network.StartServer();
            Network.Join(1, ControllerPlatform, new Vector3(50f, 0f, 0f));
            Game.Run(1f);
            // This StartArea, centred 50 m out with radius 1, comes from player 1; four right taps
            // afterwards still give exactly one SPIN READY.
            Deliver(1, new TimeStopPublicData { Action = TimeStopPublicAction.StartArea, Center = new Vector3(50f, 0f, 0f), Radius = 1f, TargetPlayer = byte.MaxValue });
            Taps(Local.RightController, 4);
            Assert.Equal(1, Count("SPIN READY"));
        }

        [Fact]
        public void StoredSettingsOutOfRangeAreClampedWhenUsed()
        {
            // The preferences file is written while the mod is unloaded, so loading reads
            // ArmTimeout 100 and HomingDelay 0 from disk.
            Game.Quit();
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, "[PublicSpin]\nArmTimeout = 100\nHomingDelay = 0\n");
            Game.Load(typeof(TimeStopPublicMod).Assembly);
            // There is no expiry at 14.8 s (the 0.3 s tap gap plus 14.5) but there is one at 15.3
            // s, so the stored 100 is held to about 15.
            Taps(Local.RightController, 4);
            Game.Run(14.5f);
            Assert.Equal(0, Count("Spin expired"));
            Game.Run(0.5f);
            Assert.Equal(1, Count("Spin expired"));

            GameObject prop = PropAtHand();
            Rigidbody body = prop.GetComponent<Rigidbody>();
            Spin(prop);
            Release();
            // Despite the stored delay of 0, homing still waits: gravity is still on at 0.2 s of
            // grip and off by 0.3 s.
            body.position += Vector3.forward * 3f;
            Local.RightController.GripForce = 1f;
            Game.Run(0.2f);
            Assert.True(body.useGravity);
            Game.Run(0.1f);
            Assert.False(body.useGravity);
        }

        [Fact]
        public void AThrowFollowsTheHandFromOneMetrePerSecondElseItsForward()
        {
            // A 90° turn about up points the hand's forward along +x.
            Local.RightHand.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            GameObject slow = PropAtHand(), fast = PropAtHand("Ball");
            // At 0.99 m/s the hand is below 1 m/s, so the throw goes along the hand's forward at
            // 10 m/s; at exactly 1 m/s up it follows the hand's motion instead.
            Local.RightController.Velocity = Vector3.up * 0.99f;
            Spin(slow);
            Release();
            Near(Vector3.right * 10f, slow.GetComponent<Rigidbody>().velocity);
            slow.transform.position += Vector3.right * 5f;
            Local.RightController.Velocity = Vector3.up;
            Spin(fast);
            Release();
            Near(Vector3.up * 10f, fast.GetComponent<Rigidbody>().velocity);
        }

        [Fact]
        public void HomingSpeedRisesGraduallyToTheSettingAndNeverBelowOneAndAHalf()
        {
            GameObject prop = PropAtHand();
            Rigidbody body = prop.GetComponent<Rigidbody>();
            Vector3 hand = Local.RightHand.transform.position;
            Spin(prop);
            Release();
            // Starting 10 m away keeps homing running long enough to measure how it speeds up.
            body.position = hand + Vector3.forward * 10f;
            Local.RightController.GripForce = 1f;
            // After 1.1 s of grip one fixed step changes velocity by 32 m/s² times the step, and a
            // second later the speed has settled at 16 m/s toward the hand.
            Game.Run(1.1f);
            Vector3 before = body.velocity;
            Game.Frame();
            Assert.Equal(32f * Time.fixedDeltaTime, (body.velocity - before).magnitude, 3);
            Game.Run(1f);
            Near(Vector3.forward * -16f, body.velocity);
            // At 0.23 m from the hand the homing speed drops, but it is held at 1.5 m/s.
            body.position = hand + Vector3.forward * 0.23f;
            Game.Run(0.5f);
            Near(Vector3.forward * -1.5f, body.velocity);
            Game.Run(18f); // the entry ends 20 s after the throw
            Assert.True(body.useGravity);
        }
    }
}

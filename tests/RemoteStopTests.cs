/*
 * Checks what the controller's stop, dodge, counter, punch, spin and cue messages do to this
 * client's rig, props, NPCs and projectiles. xUnit builds a new instance for each test, so the
 * constructor gives every test a fresh server with C joined at (2, 0, 0) and one frame run before
 * anything is sent. Send packs its arguments into a TimeStopPublicData from C or another sender;
 * Center also carries values such as a launch velocity or a cue position. The helpers read effects
 * back: kinematic feet mean the local player is frozen, summed Volume weights show the gray
 * effect, and Sound demands exactly one matching playing source.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Combat;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using A = TimeStopPublic.TimeStopPublicAction;
using Object = UnityEngine.Object;

namespace TimeStopPublic.Tests
{
    /// <summary>What the trusted controller's abilities do on this client when its messages arrive through LabFusion.</summary>
    public class RemoteStopTests : ModTest
    {
        /// <summary>
        /// Everyone, 255, is the target value for actions aimed at all players.
        /// </summary>
        private const byte C = 1, Everyone = 255;
        private readonly Rig _c;

        public RemoteStopTests()
        {
            Network.StartServer();
            _c = Network.Join(C, ControllerPlatform, V(2f, 0f, 0f));
            Game.Frame();
        }

        private static void Send(byte sender, A action, Vector3 center = default, float radius = 0f, float duration = 0f, float move = 0f, byte target = 0)
            => Deliver(sender, new TimeStopPublicData
            { Action = action, Center = center, Radius = radius, Duration = duration, MoveDuration = move, TargetPlayer = target });

        private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        private static Rigidbody Prop(Vector3 at) => Level.BuildProp("Prop", at).GetComponent<Rigidbody>();
        /// <summary>
        /// The local player counts as frozen while its feet body is kinematic.
        /// </summary>
        private bool LocalFrozen => Local.Feet.isKinematic;
        /// <summary>
        /// Adds up every Volume's weight, so 1 means the gray look is fully on and 0 means none is
        /// left.
        /// </summary>
        private static float Gray => Object.FindObjectsOfType<Volume>().Sum(v => v.weight);
        private static bool Near(Vector3 a, Vector3 b, float within = 0.01f) => (a - b).magnitude <= within;
        private static string[] Names() => Object.FindObjectsOfType<Transform>().Select(t => t.name).ToArray();
        /// <summary>
        /// Single throws unless exactly one playing source has this name and a clip name containing
        /// the given text; the empty default matches any clip.
        /// </summary>
        private static AudioSource Sound(string name, string clip = "") => Object.FindObjectsOfType<AudioSource>()
            .Single(s => s.name == name && s.isPlaying && s.clip.name.Contains(clip));

        /// <summary>
        /// An unset colour in the property block reads as default, which the dodge checks rely on.
        /// </summary>
        private static Color BlockColor(Renderer renderer, string property = "_EmissionColor")
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetColor(property);
        }

        [Fact]
        public void AreaStopFreezesEverythingInReachUntilEnd()
        {
            Rigidbody crate = Prop(V(4f, 1f, 0f));
            crate.velocity = V(0f, 0f, 3f);
            Npc npc = Level.BuildNpc(V(-4f, 0f, 0f));
            Projectile bullet = Level.BuildBullet(V(0f, 1f, 3f), Vector3.forward, 5f);
            RigidbodyProjectile rocket = Level.BuildRocket(V(0f, 1f, -3f));
            Rigidbody far = Prop(V(40f, 1f, 0f));

            // Radius 5 round the origin with a 0.1 s wave; the 0.3 s run lets the wave reach the
            // crate at 4, the NPC at -4 and both projectiles, but not the prop at 40.
            Send(C, A.StartArea, Vector3.zero, 5f, move: 0.1f, target: Everyone);
            Assert.Single(Object.FindObjectsOfType<RadiusWaveEffect>());
            Game.Run(0.3f);
            Vector3 held = bullet.transform.position;
            // The rocket touches the frozen crate but must not explode while time is stopped.
            Level.Collide(rocket.gameObject, crate.GetComponent<Collider>());
            Game.Frame();
            Assert.True(crate.isKinematic);
            Assert.Equal(Vector3.zero, crate.velocity);
            Assert.Equal(0f, npc.Animator.speed);
            Assert.True(LocalFrozen);
            Assert.Equal(1f, Gray);
            // On this client the controller's body renderer is off while its stop runs.
            Assert.False(_c.Body.enabled);
            Assert.Equal(held, bullet.transform.position);
            Assert.True(rocket != null && !rocket.blownUp);
            Assert.False(far.isKinematic);

            // StopState adds a second stopped region at (40, 0, 0), catching the prop the first
            // one missed.
            Send(C, A.StopState, V(40f, 0f, 0f), 5f, target: Everyone);
            Assert.True(far.isKinematic);

            // End releases everything, giving the crate back its (0, 0, 3) velocity, the NPC its
            // animator speed and the bullet its flight.
            Send(C, A.End, target: Everyone);
            Game.Frame();
            Assert.False(crate.isKinematic || far.isKinematic || LocalFrozen);
            Assert.Equal(V(0f, 0f, 3f), crate.velocity);
            Assert.Equal(1f, npc.Animator.speed);
            Assert.Equal(0f, Gray);
            Assert.True(_c.Body.enabled);
            Assert.NotEqual(held, bullet.transform.position);
        }

        [Fact]
        public void TargetedStopHoldsTheLocalPlayerInPlaceAnywhereUntilEnd()
        {
            Rigidbody crate = Prop(V(1f, 1f, 0f));
            // The centre at x = 300 is far from the crate, so only the targeted local player
            // freezes and the crate 1 m away stays free.
            Send(C, A.StartTarget, V(300f, 0f, 0f), target: 0);
            Game.Frame();
            Assert.True(LocalFrozen);
            Assert.Equal(1f, Gray);
            Assert.False(crate.isKinematic);
            // Moving the rig manager 2 m does not move the held feet, which stay near (0, 0.1, 0).
            Local.Manager.transform.position += V(0f, 0f, 2f);
            Game.Frame();
            Assert.True(Near(Local.Feet.position, V(0f, 0.1f, 0f)));

            // End unfreezes the player and clears the gray during delivery, with no frame run.
            Send(C, A.End, target: Everyone);
            Assert.False(LocalFrozen);
            Assert.Equal(0f, Gray);
        }

        [Fact]
        public void OnlyTheControllerStopsTimeAndItsStartTrustsItUntilEnd()
        {
            // Player 2 joins with a plain platform ID, so its stop, target and dodge messages are
            // all refused.
            Network.Join(2, 42UL, V(-2f, 0f, 0f));
            Send(2, A.StartArea, Vector3.zero, 5f, move: 0.1f, target: Everyone);
            Send(2, A.StartTarget, target: 0);
            Send(2, A.Dodge, duration: 1f, target: 0);
            Game.Run(0.3f);
            Assert.False(LocalFrozen);
            // The three refusals leave exactly one warning line naming sender 2.
            Assert.Single(MelonLogger.Lines, line => line.Contains("[Warning] Ability packet rejected") && line.Contains("sender=2"));

            // The same StartTarget from C freezes the player during delivery, with no frame
            // needed.
            Send(C, A.StartTarget, target: 0);
            Assert.True(LocalFrozen);
            Send(C, A.End, target: Everyone);
            Assert.False(LocalFrozen);
        }

        [Fact]
        public void DodgeFlashesTheSenderSoundsAtItsHeadAndFreezesTheTargetBriefly()
        {
            WriteWav("dodge.wav", 200);
            var own = new MaterialPropertyBlock();
            own.SetColor("_Color", Color.red);
            // A red _Color block set beforehand must survive the flashes below.
            _c.Body.SetPropertyBlock(own);
            // Even with Duration 0 the dodge sets the body's _EmissionColor to (4, 4, 4, 1), plays
            // at the controller's head and freezes the local player, who is free again within 0.2
            // s.
            Send(C, A.Dodge, duration: 0f, target: 0);
            Game.Frame();
            Assert.Equal(new Color(4f, 4f, 4f, 1f), BlockColor(_c.Body));
            Assert.Equal(_c.Head.position, Sound("Dodge Sound").transform.position);
            Assert.True(LocalFrozen);
            Game.Run(0.2f);
            Assert.False(LocalFrozen);
            Assert.Equal(default, BlockColor(_c.Body));

            // A second flash lit over the first's white still ends with the renderer's own block.
            Send(C, A.Dodge, duration: 0f, target: 0);
            Game.Run(0.1f);
            // This dodge arrives 0.1 s into the first flash; 0.3 s later emission is unset again
            // and the red _Color is still there.
            Send(C, A.Dodge, duration: 0f, target: 0);
            Game.Run(0.3f);
            Assert.Equal(default, BlockColor(_c.Body));
            Assert.Equal(Color.red, BlockColor(_c.Body, "_Color"));
        }

        [Fact]
        public void CounterGhostAndVanishLastTheirDuration()
        {
            Collider mine = Local.Feet.GetComponent<Collider>(), theirs = _c.Head.GetComponent<Collider>();
            Grip grip = _c.Manager.GetComponentInChildren<Grip>();
            // CounterGhost targets the local player and makes its feet ignore the controller's
            // head collider, CounterVanish hides the controller's body and disables its grips, and
            // 0.5 s later all of it is undone.
            Send(C, A.CounterGhost, duration: 0.5f, target: 0);
            Send(C, A.CounterVanish, duration: 0.5f, target: Everyone);
            Game.Frame();
            Assert.True(Physics.GetIgnoreCollision(mine, theirs));
            Assert.False(grip.interactionEnabled);
            Assert.False(_c.Body.enabled);
            Game.Run(0.5f);
            Assert.False(Physics.GetIgnoreCollision(mine, theirs));
            Assert.True(grip.interactionEnabled);
            Assert.True(_c.Body.enabled);
        }

        [Fact]
        public void SuperPunchHoldsThenSendsTheLocalPlayerFarDownDead()
        {
            // SuperPunchGlow puts a light on the controller's right hand.
            Send(C, A.SuperPunchGlow, duration: 1f, target: Everyone);
            Assert.NotNull(_c.RightHand.GetComponentInChildren<Light>());
            Collider mine = Local.Feet.GetComponent<Collider>(), theirs = _c.RightHand.GetComponent<Collider>();
            // Center carries the punch direction with Radius 30; during the 0.5 s hold the local
            // player is frozen and ignores the right hand's collider.
            Send(C, A.SuperPunch, Vector3.right, 30f, duration: 0.5f, target: 0);
            Game.Frame();
            Assert.True(LocalFrozen);
            Assert.True(Physics.GetIgnoreCollision(mine, theirs));
            Game.Run(0.5f);
            // After the hold the player is near (500, -499.9, 0), moving at (65, 18, 0) and dead;
            // the collision ignore lasts past the hold and ends within the next 10 s.
            Assert.True(Near(Local.Feet.position, V(500f, -499.9f, 0f)));
            Assert.Equal(V(65f, 18f, 0f), Local.Feet.velocity);
            Assert.False(Local.Health.alive);
            Assert.True(Physics.GetIgnoreCollision(mine, theirs));
            Game.Run(10f);
            Assert.False(Physics.GetIgnoreCollision(mine, theirs));
        }

        [Fact]
        public void RemoteSpinCarriesLaunchesAndLandsTheLocalPlayer()
        {
            Vector3 hand = _c.RightHand.transform.position;
            // The offset from the controller's hand to the local feet is kept while the player is
            // carried.
            Vector3 offset = Local.Feet.position - hand;
            Send(C, A.SpinPlayerStart, hand, duration: 16f, target: 0);
            // A new spin over one not yet ended still hears its contacts.
            Send(C, A.SpinPlayerStart, hand, duration: 16f, target: 0);
            // An update moving the hand 1 up carries the feet with it, to within 0.03 m, while the
            // body state is Static.
            Send(C, A.SpinPlayerUpdate, hand + Vector3.up, target: 0);
            Game.Frame();
            Assert.Equal(RigManager.BodyState.Static, Local.Manager.bodyState);
            Assert.True(Near(Local.Feet.position, hand + Vector3.up + offset, 0.03f));

            // SpinPlayerEnd uses Center as the launch velocity and sets it on the feet during
            // delivery.
            Send(C, A.SpinPlayerEnd, V(0f, 6f, 8f), target: 0);
            Assert.Equal(V(0f, 6f, 8f), Local.Feet.velocity);
            // Touching the player's own head does not count as landing, so the state is still
            // Static 2 s later.
            Level.Collide(Local.Feet.gameObject, Local.Head.GetComponent<Collider>());
            Game.Run(2f);
            Assert.Equal(RigManager.BodyState.Static, Local.Manager.bodyState);
            // Ground contact ends the spin only after a delay between 1.4 s and 1.6 s; then the
            // body returns to Main and the contact relay is removed.
            Level.Collide(Local.Feet.gameObject, new GameObject("Ground").AddComponent<BoxCollider>());
            Game.Run(1.4f);
            Assert.Equal(RigManager.BodyState.Static, Local.Manager.bodyState);
            Game.Run(0.2f);
            Assert.Equal(RigManager.BodyState.Main, Local.Manager.bodyState);
            Assert.Null(Local.Feet.GetComponent<SpinRagdollContactRelay>());
        }

        [Fact]
        public void CuesAndVisualsFromTheControllerPlayAndShow()
        {
            // WriteWav gives each cue below a clip to load.
            foreach (string file in new[] { "mytime.wav", "zero.wav", "toki wa ugukidas.wav", "Healing.wav", "heal.wav", "counter.wav", "dash.wav", "start_spin.wav", "flying.wav", "modore.wav" })
                WriteWav(file, 200);
            // A clip with this name is made in memory and destroyed at the end of the test.
            AudioClip voidClip = AudioClip.Create("Void Energy Impact", 800, 1, 8000, false);
            Vector3 at = V(0f, 1f, 5f);
            Rigidbody crate = Prop(at);
            Send(C, A.PrivateStopCue, target: Everyone);
            Send(C, A.PrivateResumeCue, duration: 1f, target: Everyone);
            Send(C, A.PrivateResumeCue, target: Everyone);
            // PrivateAbilityCue takes its cue from the target byte and plays at the given
            // position; cue 2 is sent with Radius 1.
            foreach (byte cue in new byte[] { 6, 7, 4, 0, 1, 2 }) Send(C, A.PrivateAbilityCue, at, cue == 2 ? 1f : 0f, target: cue);
            Send(C, A.PrivateAfterimage, at, target: Everyone);
            Send(C, A.DodgeAttackerClone, at, target: C);
            Send(C, A.SpinGlow, duration: 1f, target: Everyone);
            Send(C, A.SpinStartCue, at, target: Everyone);
            Send(C, A.SpinFlyingCue, at, target: Everyone);
            Send(C, A.SpinHomingCue, at, target: Everyone);
            Game.Frame();

            // My Time Stop Sound plays at the controller's head, with the mytime clip.
            Assert.Equal(_c.Head.position, Sound("My Time Stop Sound", "mytime").transform.position);
            foreach (string sound in new[] { "Time Resume Sound/zero", "Time Resume Sound/toki", "Healing Sound/Healing.wav", "Healing Sound/heal.wav", "Counter Sound/", "Dash Sound/", "Void Punch Sound/" })
                Sound(sound.Split('/')[0], sound.Split('/')[1]);
            // The controller's body shows the same (4, 4, 4, 1) emission flash as a dodge.
            Assert.Equal(new Color(4f, 4f, 4f, 1f), BlockColor(_c.Body));
            // The spin start sound is parented to the right hand, the flying sound to the crate at
            // the cue position, and homing makes two sources.
            Assert.Equal(_c.RightHand.transform, Sound("Spin Start Sound").transform.parent);
            Assert.Equal(crate.transform, Sound("Spin Flying Sound").transform.parent);
            Assert.Equal(2, Object.FindObjectsOfType<AudioSource>().Count(s => s.name == "Spin Homing Sound"));
            Assert.NotNull(_c.RightHand.GetComponentInChildren<Light>());
            string[] names = Names();
            Assert.Contains("Dash Impact Flash", names);
            Assert.Contains("Afterimage Mesh", names);
            Assert.Contains("Dodge Clone - Body", names);

            // By 1.1 s the dash flash, afterimage mesh and dodge clone are all gone.
            Game.Run(1.1f);
            names = Names();
            Assert.DoesNotContain("Afterimage Mesh", names);
            Assert.DoesNotContain("Dodge Clone - Body", names);
            Assert.DoesNotContain("Dash Impact Flash", names);
            Object.Destroy(voidClip);
        }

        [Fact]
        public void PlayerImpulseWaitsWhileFrozenThenSetsOrAddsVelocity()
        {
            // While the target stop holds the player, impulses are held back, and velocity stays
            // zero through 0.3 s.
            Send(C, A.StartTarget, target: 0);
            Send(C, A.PrivatePlayerImpulse, V(0f, 5f, 0f), duration: 1f, target: 0);
            Send(C, A.PrivatePlayerImpulse, V(1f, 0f, 0f), target: 0);
            Send(C, A.PrivatePlayerImpulse, V(1f, 0f, 0f), target: 0);
            Game.Run(0.3f);
            Assert.Equal(Vector3.zero, Local.Feet.velocity);
            Send(C, A.End, target: Everyone);
            Game.Frame();
            // On release every body gets (2, 5, 0): the (0, 5, 0) impulse sent with Duration 1
            // plus the two (1, 0, 0).
            Assert.All(Local.Bodies, body => Assert.Equal(V(2f, 5f, 0f), body.velocity));
            // Once free, an impulse applies on the next frame on top of the current velocity: (2,
            // 5, 0) + (0, 0, 1).
            Send(C, A.PrivatePlayerImpulse, V(0f, 0f, 1f), target: 0);
            Game.Frame();
            Assert.Equal(V(2f, 5f, 1f), Local.Feet.velocity);
        }

        [Fact]
        public void ReachGrowsWithTheWaveToTwiceTheRadiusCappedAt99AsACylinder()
        {
            // Centre (15, 0, 0), radius 10, 1 s wave: reach grows to 20 measured across the ground
            // only, so the prop 40 up and 12 out is caught only once the wave has spread, and the
            // one 21 out never is.
            Vector3 center = V(15f, 0f, 0f);
            Rigidbody high = Prop(center + V(0f, 40f, 12f));
            Rigidbody outside = Prop(center + V(0f, 0f, -21f));
            Rigidbody capped = Prop(center + V(98f, 0f, 0f));
            Rigidbody beyond = Prop(center + V(0f, 0f, 101f));

            Send(C, A.StartArea, center, 10f, move: 1f, target: Everyone);
            Game.Run(0.4f);
            Assert.False(high.isKinematic);
            Game.Run(0.7f);
            Assert.True(high.isKinematic);
            // The local player, 15 from the centre, also stays free here.
            Assert.False(outside.isKinematic || LocalFrozen);

            // Radius 80 would give a reach of 160, but the cap of 99 takes in the prop at 98 and
            // leaves the one at 101.
            Send(C, A.StartArea, center, 80f, move: 0.1f, target: Everyone);
            Game.Run(0.3f);
            Assert.True(capped.isKinematic && LocalFrozen);
            Assert.False(beyond.isKinematic);
        }

        [Fact]
        public void PropsOfTheStopsInitiatorStayFree()
        {
            Rigidbody theirs = Prop(V(1f, 1f, 1f)), mine = Prop(V(-2f, 1f, 0f));
            // This prop is owned by C and held in the local right hand; the other belongs to this
            // client.
            Network.RegisterProp(theirs.gameObject, C);
            NetworkEntity mineEntity = Network.RegisterProp(mine.gameObject, 0);
            Local.RightHand.AttachObject(theirs.gameObject);

            Send(C, A.StartArea, Vector3.zero, 5f, move: 0.1f, target: Everyone);
            Game.Run(0.3f);
            Assert.True(LocalFrozen);
            Assert.False(theirs.isKinematic);
            Assert.True(mine.isKinematic);
            // Once C takes ownership of the local prop, that prop is released within 0.3 s.
            Network.RequestOwnership(C, mineEntity);
            Game.Run(0.3f);
            Assert.False(mine.isKinematic);
        }

        [Fact]
        public void ATimedStopExpiresAloneWhileAnotherStopGoesOn()
        {
            Rigidbody crate = Prop(V(3f, 1f, 0f));
            crate.velocity = Vector3.up;
            // The area stop lasts 1 s, while the super punch holds the local player for 3 s.
            Send(C, A.StartArea, Vector3.zero, 5f, duration: 1f, move: 0.1f, target: Everyone);
            Send(C, A.SuperPunch, Vector3.right, 10f, duration: 3f, target: 0);
            Game.Run(0.5f);
            Assert.True(crate.isKinematic);
            // The crate is released within 60 frames of that with its upward velocity back, while
            // the player stays frozen and the gray stays full for the punch.
            for (int frame = 0; frame < 60 && crate.isKinematic; frame++) Game.Frame();
            Assert.False(crate.isKinematic);
            Assert.Equal(Vector3.up, crate.velocity);
            Assert.True(LocalFrozen);
            Assert.Equal(1f, Gray);
        }

        [Fact]
        public void HeldBulletsResumeTurnedWithTheirProjectileAndReusedOnesKeepTheirShot()
        {
            Projectile bullet = Level.BuildBullet(V(0f, 1f, 2f), Vector3.forward, 10f);
            Projectile reused = Level.BuildBullet(V(0f, 1f, -2f), Vector3.forward, 10f);
            Send(C, A.StartArea, Vector3.zero, 5f, move: 0.1f, target: Everyone);
            Game.Run(0.3f);
            Vector3 held = bullet.transform.position;
            // Turning the held bullet 90° about up turns its forward (0, 0, 1) into (1, 0, 0).
            bullet.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up) * bullet.transform.rotation;
            // Disabling it, giving it a new position, direction and speed, then enabling it again
            // has the bullet reused for a new shot during the stop.
            reused.gameObject.SetActive(false);
            reused.transform.position = V(60f, 1f, 0f);
            reused._direction = -Vector3.right;
            reused.currentSpeed = 30f;
            reused.gameObject.SetActive(true);
            Game.Run(0.3f);
            Assert.Equal(held, bullet.transform.position);

            // After End the turned bullet flies along its new facing, +x, while the reused one
            // keeps the direction and speed set after reactivation.
            Send(C, A.End, target: Everyone);
            Game.Frame();
            Assert.True(Near(bullet._direction, Vector3.right));
            Assert.True(bullet.transform.position.x > held.x);
            Assert.Equal(-Vector3.right, reused._direction);
            Assert.Equal(30f, reused.currentSpeed);
        }
    }
}

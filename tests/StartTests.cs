/*
 * Checks the mod's lifecycle, its BoneMenu Spin page, preference persistence and sound loading. It
 * loads and quits the mod through Game, then inspects menu elements, the preferences file, log
 * lines and spawned AudioSources. Restart quits and reloads the assembly so that values are read
 * back from disk. SpinPage and Element look items up by display name, and each expects exactly one
 * match.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;

namespace TimeStopPublic.Tests
{
    public class StartTests : ModTest
    {
        /// <summary>
        /// Single throws if no page or more than one page is named Spin, so a renamed or duplicated
        /// page fails every lookup.
        /// </summary>
        private static Page SpinPage() => Page.Root.Elements.OfType<Page>().Single(p => p.ElementName == "Spin");

        private static T Element<T>(string name) where T : Element => SpinPage().Elements.OfType<T>().Single(e => e.ElementName == name);

        private static void Restart()
        {
            Game.Quit();
            Game.Load(typeof(TimeStopPublicMod).Assembly);
        }

        [Fact]
        public void LoadingStartsTheModAndQuittingTearsItDown()
        {
            Assert.NotNull(Mod);
            // Finding Projectile.Update among the patched methods shows that Harmony patching ran
            // on load.
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Projectile) && m.Name == "Update");
            // The element names are compared in sequence, so the menu order is part of what is
            // checked.
            Assert.Equal(new[] { "Player health bars (%)", "Enabled", "Ready timeout", "Homing delay", "Homing speed", "Throw speed", "NPC throw speed" },
                SpinPage().Elements.Select(e => e.ElementName));
            // The ready line and the missing-sound warning are only expected after one frame has
            // run.
            Game.Frame();
            Assert.True(Logged("Spin ready."));
            Assert.True(Logged("Missing or invalid public sound: start_spin.wav"));

            // Turning the glow on adds a Light as the hand's first child, and quitting must leave
            // the hand with no children.
            TimeStopPublicBridge.SetSpinGlow(true);
            Assert.NotNull(Local.RightHand.transform.GetChild(0).GetComponent<Light>());
            Game.Quit();
            Assert.Equal(0, Local.RightHand.transform.childCount);
        }

        [Fact]
        public void MenuChangesAreClampedSavedAndReadBackAfterARestart()
        {
            Element<BoolElement>("Player health bars (%)").Toggle();
            // Stepping by 100 and by -100 overshoots both ends; after the restart these read back
            // as 40 and 10, and two steps of Homing delay as 1.5.
            Element<FloatElement>("Throw speed").Step(100);
            Element<FloatElement>("Ready timeout").Step(-100);
            Element<FloatElement>("Homing delay").Step(2);
            Assert.Contains("PlayerHealthBars = false", File.ReadAllText(MelonPreferences.FilePath));

            Restart();
            Assert.False(Element<BoolElement>("Player health bars (%)").Value);
            Assert.Equal(40f, Element<FloatElement>("Throw speed").Value);
            Assert.Equal(10f, Element<FloatElement>("Ready timeout").Value);
            Assert.Equal(1.5f, Element<FloatElement>("Homing delay").Value);

            // Values stored out of range by hand are clamped when the mod reads them.
            File.WriteAllText(MelonPreferences.FilePath, "[PublicSpin]\nThrowSpeed = 99\nHomingSpeed = 0.5\nNpcThrowSpeed = -3\n");
            // The hand-written 99, 0.5 and -3 come back as 40, 2 and 1.
            Restart();
            Assert.Equal(40f, Element<FloatElement>("Throw speed").Value);
            Assert.Equal(2f, Element<FloatElement>("Homing speed").Value);
            Assert.Equal(1f, Element<FloatElement>("NPC throw speed").Value);
        }

        [Fact]
        public void SoundsDecodeOnceAndAreReusedWhileMissingOrBrokenOnesOnlyWarn()
        {
            // A decodable start_spin.wav and an undecodable mytime.wav exist before the restart,
            // so loading logs one success and one decode failure.
            WriteWav("start_spin.wav", 4000);
            Directory.CreateDirectory(SoundFolder);
            File.WriteAllText(Path.Combine(SoundFolder, "mytime.wav"), "not a wave file");
            Restart();
            Game.Frame();
            Assert.True(Logged("Loaded embedded/public sound start_spin.wav."));
            Assert.True(Logged("Could not decode mytime.wav"));

            // Two plays create two Spin Start Sound sources that share the same clip, so the
            // decoded clip is reused rather than decoded again.
            TimeStopPublicBridge.PlayAndBroadcastSpinStart(Vector3.zero);
            TimeStopPublicBridge.PlayAndBroadcastSpinStart(Vector3.zero);
            AudioSource[] played = Object.FindObjectsOfType<AudioSource>().Where(s => s.name == "Spin Start Sound").ToArray();
            Assert.Equal(2, played.Length);
            Assert.Same(played[0].clip, played[1].clip);
            Assert.True(played[0].isPlaying);

            Network.StartServer();
            Network.Join(1, ControllerPlatform, Vector3.zero);
            Game.Frame();
            // The received PrivateResumeCue needs zero.wav, which is absent, so only a log line
            // follows and no Time Resume Sound source appears.
            Deliver(1, new TimeStopPublicData { Action = TimeStopPublicAction.PrivateResumeCue, Duration = 1f });
            Game.Frame();
            Assert.True(Logged("Missing public sound at all supported paths: zero.wav"));
            Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), s => s.name == "Time Resume Sound");
        }
    }
}

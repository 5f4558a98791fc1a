using System.Linq;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandIn;
using Xunit;

namespace TimeStopPublic.Tests
{
    public class StartTests : ModTest
    {
        [Fact]
        public void LoadingStartsTheModAndQuittingTearsItDown()
        {
            Assert.NotNull(Mod);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Projectile) && m.Name == "Update");
            Page spin = Page.Root.Elements.OfType<Page>().Single(p => p.ElementName == "Spin");
            Assert.Equal(7, spin.Elements.Count);
            Game.Frame();
            Assert.True(Logged("Spin ready."));
            Assert.True(Logged("Missing or invalid public sound: start_spin.wav"));

            TimeStopPublicBridge.SetSpinGlow(true);
            Assert.NotNull(Local.RightHand.transform.GetChild(0).GetComponent<UnityEngine.Light>());
            Game.Quit();
            Assert.Equal(0, Local.RightHand.transform.childCount);
        }
    }
}

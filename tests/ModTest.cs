using System;
using System.IO;
using System.Linq;
using MelonLoader;
using StandIn;
using TimeStopPublic;
using UnityEngine;
using Xunit;

// The mod is a singleton, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeStopPublic.Tests
{
    /// <summary>A fresh level with the local player, and the mod loaded into it as MelonLoader loads it.</summary>
    public abstract class ModTest : IDisposable
    {
        protected readonly Rig Local;

        /// <summary>The trusted controller's platform ID, TimeStopPublicMod.TrustedControllerPlatformId.</summary>
        protected const ulong ControllerPlatform = 76561197974397983UL;

        protected ModTest()
        {
            Game.Reset();
            Local = Level.BuildLocalPlayer(Vector3.zero);
            Game.Load(typeof(TimeStopPublicMod).Assembly);
        }

        protected static TimeStopPublicMod Mod => TimeStopPublicMod.Instance;

        protected static bool Logged(string text) => MelonLogger.Lines.Any(line => line.Contains(text));

        /// <summary>An ability message from that player arrives at the mod's registered handler.</summary>
        protected static void Deliver(byte sender, TimeStopPublicData data) => Assert.True(Network.Deliver(typeof(TimeStopPublicMessage), sender, data));

        /// <summary>The ability messages of that action this client sent.</summary>
        protected static TimeStopPublicData[] Sent(TimeStopPublicAction action)
            => Network.Sent<TimeStopPublicData>(typeof(TimeStopPublicMessage)).Where(d => d.Action == action).ToArray();

        /// <summary>The mod's sound folder under the working folder; it goes away after each test.</summary>
        protected static readonly string SoundFolder = Path.Combine(Directory.GetCurrentDirectory(), "TimeStopMod");

        /// <summary>A one-channel 16-bit PCM WAV of the given length in the sound folder.</summary>
        protected static void WriteWav(string fileName, int samples)
        {
            Directory.CreateDirectory(SoundFolder);
            using var writer = new BinaryWriter(File.Create(Path.Combine(SoundFolder, fileName)));
            writer.Write("RIFF"u8.ToArray()); writer.Write(36 + samples * 2); writer.Write("WAVE"u8.ToArray());
            writer.Write("fmt "u8.ToArray()); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8.ToArray()); writer.Write(samples * 2);
            for (int i = 0; i < samples; i++) writer.Write((short)(i * 37));
        }

        public virtual void Dispose()
        {
            if (Directory.Exists(SoundFolder)) Directory.Delete(SoundFolder, true);
            Game.Reset();
        }
    }
}

using System;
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

        protected ModTest()
        {
            Game.Reset();
            Local = Level.BuildLocalPlayer(Vector3.zero);
            Game.Load(typeof(TimeStopPublicMod).Assembly);
        }

        protected static TimeStopPublicMod Mod => TimeStopPublicMod.Instance;

        protected static bool Logged(string text) => MelonLogger.Lines.Any(line => line.Contains(text));

        public virtual void Dispose() => Game.Reset();
    }
}

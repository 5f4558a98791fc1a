// Stand-in driver (MelonLoader's part and the game's frame loop): loads the mod, runs frames, unloads the level, quits.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;

namespace StandIn
{
    public static class Game
    {
        private static Harmony _harmony;
        private static Assembly _assembly;

        public static MelonMod Mod { get; private set; }

        /// <summary>Loads a mod assembly as MelonLoader does: its MelonInfo names the mod type, its Harmony patches are applied, then OnInitializeMelon runs.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo.");
            _assembly = assembly;
            _harmony = new Harmony(info.Name);
            _harmony.PatchAll(assembly);
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mod.OnInitializeMelon();
            return Mod;
        }

        /// <summary>One frame in the engine's order, with the clock advanced by the frame time.</summary>
        public static void Frame(float deltaTime = 1f / 90f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            Mod?.OnUpdate();
            Engine.RunUpdates();
            MelonCoroutines.StepAll();
            Mod?.OnFixedUpdate();
            Mod?.OnLateUpdate();
            Engine.ProcessDestroys();
        }

        public static void Run(float seconds, float deltaTime = 1f / 90f)
        {
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += deltaTime) Frame(deltaTime);
        }

        /// <summary>The level goes away: BoneLib's hook fires, then every object of the level is destroyed.</summary>
        public static void UnloadLevel()
        {
            Hooking.LevelUnloaded();
            Engine.UnloadScene();
            Engine.ProcessDestroys();
            Level.Clear();
        }

        /// <summary>The game closes: OnDeinitializeMelon runs, then the process's patches, hooks, coroutines and the mod's static state end.</summary>
        public static void Quit()
        {
            Mod?.OnDeinitializeMelon();
            Engine.ProcessDestroys();
            Hooking.Reset();
            _harmony?.UnpatchAll(_harmony.Id);
            _harmony = null;
            Mod = null;
            if (_assembly != null) ClearStatics(_assembly);
            _assembly = null;
            MelonCoroutines.Clear();
            MelonPreferences.Reset();
            Page.Reset();
        }

        /// <summary>The process ends with the game, and the mod's static state with it: fields go back to their defaults and static collections are emptied.</summary>
        private static void ClearStatics(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsLiteral) continue;
                    if (field.IsInitOnly) (field.GetValue(null) as IDictionary)?.Clear();
                    else field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
        }

        /// <summary>A fresh start: the mod quit, the level, the network, the warehouse's crates and every object gone, the clock at zero, the logs, outbox and stored preferences empty.</summary>
        public static void Reset()
        {
            if (Mod != null) Quit();
            Network.Stop();
            if (Level.Local != null) UnloadLevel();
            Warehouse.Clear();
            Engine.Restart();
            MessageRelay.Outbox.Clear();
            Notifier.Sent.Clear();
            MelonLogger.Lines.Clear();
            if (File.Exists(MelonPreferences.FilePath)) File.Delete(MelonPreferences.FilePath);
        }

        /// <summary>The titles of the notifications sent so far.</summary>
        public static string[] NotificationTitles() => Notifier.Sent.Select(n => n.Title?.Text).ToArray();
    }
}

// Stand-in for BoneLib (the BONELAB modding library): the local player, level hooks and crate spawning.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player, read from the level's local rig.</summary>
    public static class Player
    {
        /// <summary>The local rig of the loaded level; the stand-in driver sets it when it builds the level.</summary>
        public static RigManager RigManager { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }

        public static PhysicsRig PhysicsRig => RigManager != null ? RigManager.physicsRig : null;
        public static Transform Head => PhysicsRig != null ? PhysicsRig.m_head : null;
        public static bool ControllersExist => LeftController != null && RightController != null;

        /// <summary>What the hand holds, or null.</summary>
        public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.m_CurrentAttachedGO : null;
    }

    public static class Hooking
    {
        public static event Action OnLevelUnloaded;

        internal static void LevelUnloaded() => OnLevelUnloaded?.Invoke();

        /// <summary>The game process ends: nothing stays subscribed.</summary>
        internal static void Reset() => OnLevelUnloaded = null;
    }

    public static class HelperMethods
    {
        /// <summary>Creates the crate's object at the pose and hands it to the callback.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
            Action<GameObject> spawnAction, Action<GameObject> despawnAction = null)
        {
            GameObject spawned = Il2CppSLZ.Marrow.Warehouse.Spawnable.Create(barcode);
            if (spawned != null)
            {
                spawned.transform.SetPositionAndRotation(position, rotation);
                spawned.transform.localScale = scale;
            }
            spawnAction?.Invoke(spawned);
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public string Text;
        public Color Color = Color.white;
    }

    public class Notification
    {
        public NotificationText Title;
        public NotificationText Message;
        public bool ShowTitleOnPopup;
        public float PopupLength = 2f;
        public NotificationType Type;
    }

    public static class Notifier
    {
        /// <summary>Every notification sent, in order.</summary>
        public static readonly List<Notification> Sent = new List<Notification>();

        public static void Send(Notification notification)
        {
            Sent.Add(notification);
            Console.WriteLine($"[Notification] {notification.Title?.Text}: {notification.Message?.Text}");
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }

        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public sealed class Page : Element
    {
        private Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; private set; } = new Page("Root", Color.white);
        public readonly List<Element> Elements = new List<Element>();

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
            => Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        /// <summary>A fresh menu, as at the start of the game.</summary>
        internal static void Reset() => Root = new Page("Root", Color.white);
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        /// <summary>What the player's toggle does: the value flips and the callback gets it.</summary>
        public void Toggle()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;

        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        /// <summary>The player's arrow presses: each step moves the value by the increment, within the range.</summary>
        public void Step(int steps)
        {
            Value = Mathf.Clamp(Value + steps * Increment, MinValue, MaxValue);
            _callback?.Invoke(Value);
        }
    }
}

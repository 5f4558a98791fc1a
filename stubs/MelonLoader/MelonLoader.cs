// Stand-in for MelonLoader (the mod loader): the mod base class, its logger, attributes and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; } = new MelonLogger.Instance("Mod");

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>Every line any logger wrote, in order.</summary>
        public static readonly List<string> Lines = new List<string>();

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }

            public void Msg(string text) => Write("", text);
            public void Warning(string text) => Write("[Warning] ", text);
            public void Error(string text) => Write("[Error] ", text);

            private void Write(string level, string text)
            {
                string line = $"[{_name}] {level}{text}";
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    /// <summary>Marks a MonoBehaviour that MelonLoader registers with IL2CPP so it can be added to objects.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterTypeInIl2Cpp : Attribute { }

    /// <summary>Runs a coroutine at once up to its first yield, then steps it once a frame; yield return null waits one frame.</summary>
    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        public static object Start(IEnumerator routine)
        {
            if (Step(routine)) Running.Add(routine);
            return routine;
        }

        /// <summary>One step; an exception ends the coroutine and is logged, as MelonLoader does.</summary>
        private static bool Step(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception exception)
            {
                new MelonLogger.Instance("MelonCoroutines").Error(exception.ToString());
                return false;
            }
        }

        internal static void StepAll()
        {
            foreach (IEnumerator routine in Running.ToArray())
                if (!Step(routine)) Running.Remove(routine);
        }

        internal static void Clear() => Running.Clear();
    }
}

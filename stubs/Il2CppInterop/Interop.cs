// Stand-in for Il2CppInterop (the IL2CPP bridge MelonLoader uses): managed objects wrap no native pointer here.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>The IL2CPP cast: this object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // The mod imports this namespace and calls nothing in it.
    public class Il2CppReferenceArray<T> where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}

namespace Il2CppInterop.Runtime
{
    // The mod imports this namespace and calls nothing in it.
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.Runtime
{
    // The mod imports this namespace and calls nothing in it.
    public static class Il2CppObjectPool { }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member out of the IL2CPP type that MelonLoader registers.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

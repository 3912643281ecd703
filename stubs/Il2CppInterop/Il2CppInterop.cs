// Stand-in for Il2CppInterop, the layer between managed plug-ins and the game's IL2CPP runtime:
// type injection, the base of every wrapped object, and the runtime's own collections.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            Registered.Add(typeof(T));
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The object as T, or null where it isn't one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }

    public class HashSet<T> : System.Collections.Generic.HashSet<T> { }
}

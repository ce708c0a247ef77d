// Stand-in for Il2CppInterop, the bridge between managed plug-ins and an IL2CPP game: type
// registration, the attribute that hides a member from it, its array wrapper and Cast.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();
        /// <summary>
        /// This only records the type for AddComponent to check; Il2CppInterop injects a matching
        /// class into the IL2CPP runtime.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
        internal static bool IsRegistered(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} cannot be cast to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] items;
        public Il2CppReferenceArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items is null ? null : new(items);
        public static implicit operator T[](Il2CppReferenceArray<T> array) => array?.items;
    }
}

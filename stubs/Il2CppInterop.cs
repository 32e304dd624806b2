// Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects and methods for managed code.
// Here the wrapped objects are plain managed objects, and a generated method's native method
// info is a small block of unmanaged memory laid out by Il2CppMethodInfo.
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppSystem
{
    /// <summary>An IL2CPP type, here the managed type it stands for.</summary>
    public class Type
    {
        internal Type(System.Type type) => ManagedType = type;
        internal System.Type ManagedType { get; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Lets IL2CPP create the type. IL2CPP wraps its native objects through the
        /// type's IntPtr constructor, so a type without one can't be registered.</summary>
        public static void RegisterTypeInIl2Cpp<T>()
        {
            if (typeof(T).GetConstructor(new[] { typeof(IntPtr) }) == null)
                throw new ArgumentException($"{typeof(T).Name} has no IntPtr constructor");
        }
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>The static NativeMethodInfoPtr_&lt;Method&gt;_... field of a generated method's
        /// type, or null for a method that was not generated.</summary>
        public static FieldInfo? GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method) =>
            method.DeclaringType?.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(f => f.Name.StartsWith($"NativeMethodInfoPtr_{method.Name}_", StringComparison.Ordinal));
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    [Flags]
    public enum Il2CppMethodFlags : ushort
    {
        METHOD_ATTRIBUTE_ABSTRACT = 0x0400
    }

    /// <summary>A native method info: its code pointer first, then its flags.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppMethodInfo
    {
        public IntPtr methodPointer;
        public Il2CppMethodFlags flags;

        /// <summary>A new native method info, as the runtime holds one for each compiled method.</summary>
        public static unsafe IntPtr Make(IntPtr code, Il2CppMethodFlags flags)
        {
            var info = (Il2CppMethodInfo*)Marshal.AllocHGlobal(sizeof(Il2CppMethodInfo));
            info->methodPointer = code;
            info->flags = flags;
            return (IntPtr)info;
        }
    }

    public sealed unsafe class NativeMethodInfoStruct
    {
        private readonly Il2CppMethodInfo* _info;
        internal NativeMethodInfoStruct(Il2CppMethodInfo* info) => _info = info;
        public IntPtr MethodPointer => _info->methodPointer;
        public Il2CppMethodFlags Flags => _info->flags;
    }

    public static class UnityVersionHandler
    {
        public static unsafe NativeMethodInfoStruct Wrap(Il2CppMethodInfo* info) => new NativeMethodInfoStruct(info);
    }
}

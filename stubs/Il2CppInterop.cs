// Stand-in for Il2CppInterop and the Il2CppSystem corlib wrappers: managed objects take the place of
// native ones, so a pointer is only a unique number and delegates and collections wrap .NET ones.
namespace Il2CppInterop.Runtime
{
    /// <summary>
    /// Unlike Il2CppInterop, which builds a native delegate, this stub wraps the managed delegate
    /// in a new T.
    /// </summary>
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(System.Delegate managed) where T : Il2CppSystem.Delegate =>
            (T)System.Activator.CreateInstance(typeof(T), managed);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class Il2CppImplementsAttribute(params System.Type[] interfaces) : System.Attribute
    {
        public System.Type[] Interfaces { get; } = interfaces;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static long next = 0x10000;

        /// <summary>
        /// Returns only a fresh counter value, where Il2CppInterop allocates a native object of the
        /// injected type.
        /// </summary>
        public static nint DerivedConstructorPointer<T>() => (nint)System.Threading.Interlocked.Increment(ref next);

        /// <summary>
        /// Empty in this stub, where Il2CppInterop binds the managed object to its native instance.
        /// </summary>
        public static void DerivedConstructorBody(Il2CppSystem.Object instance) { }

        internal static nint NewPointer() => (nint)System.Threading.Interlocked.Increment(ref next);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T>(T[] items) where T : struct
    {
        private readonly T[] items = items;

        public int Length => items.Length;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        /// <summary>
        /// Wraps the same array, so writes through either side show in both, where Il2CppInterop
        /// copies into native memory.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);

        public static implicit operator T[](Il2CppStructArray<T> array) => array?.items;
    }
}

namespace Il2CppSystem
{
    public class Object
    {
        public Object(nint pointer) => Pointer = pointer;

        public Object() => Pointer = Il2CppInterop.Runtime.Injection.ClassInjector.NewPointer();

        public nint Pointer { get; }

        public T TryCast<T>() where T : Object => this as T;
    }

    public abstract class Delegate(System.Delegate managed) : Object
    {
        public System.Delegate Managed { get; } = managed;
    }

    public sealed class Action(System.Action managed) : Delegate(managed)
    {
        public void Invoke() => ((System.Action)Managed)();
    }

    public sealed class Action<T>(System.Action<T> managed) : Delegate(managed)
    {
        public void Invoke(T arg) => ((System.Action<T>)Managed)(arg);
    }

    public sealed class Action<T1, T2>(System.Action<T1, T2> managed) : Delegate(managed)
    {
        public void Invoke(T1 first, T2 second) => ((System.Action<T1, T2>)Managed)(first, second);
    }

    public sealed class Func<T, TResult>(System.Func<T, TResult> managed) : Delegate(managed)
    {
        public TResult Invoke(T arg) => ((System.Func<T, TResult>)Managed)(arg);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }
}

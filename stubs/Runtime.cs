// Stand-in for the C and C++ runtimes: heap calls, the standard containers' storage, the exit list
// and the native startup state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    // A list node.
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    internal struct _List_node
    {
    }

    // A vector of XMLNode: first, last and end pointers.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct ll
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct _List_iterator
    {
    }

    // A pointer to CCClient.EdmSecurityWrapper.Impl.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct qd
    {
    }

    [NativeCppClass]
    internal struct ip
    {
    }

    [NativeCppClass]
    internal struct lj
    {
    }

    [NativeCppClass]
    internal struct lk
    {
    }

    [NativeCppClass]
    internal struct lm
    {
    }

    [NativeCppClass]
    internal struct ln
    {
    }

    [NativeCppClass]
    internal struct _List_val
    {
    }

    [NativeCppClass]
    internal struct lu
    {
    }

    [NativeCppClass]
    internal struct lv
    {
    }

    [NativeCppClass]
    internal struct mc
    {
    }

    [NativeCppClass]
    internal struct mi
    {
    }

    [NativeCppClass]
    internal struct mj
    {
    }

    [NativeCppClass]
    internal struct nv
    {
    }

    [NativeCppClass]
    internal struct nw
    {
    }

    [NativeCppClass]
    internal struct nc
    {
        [NativeCppClass]
        internal struct _Bxty
        {
        }
    }
}

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}

internal partial class Module1
{
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    // No DllMain call is in progress.
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    internal static readonly Stack<IntPtr> ExitList = new Stack<IntPtr>();

    internal unsafe static void* malloc(ulong size)
    {
        return NativeMemory.Alloc((nuint)size);
    }

    internal unsafe static void free(void* memory)
    {
        NativeMemory.Free(memory);
    }

    internal unsafe static void* memmove(void* destination, void* source, ulong count)
    {
        Buffer.MemoryCopy(source, destination, count, count);
        return destination;
    }

    internal unsafe static void* @new(ulong size)
    {
        return NativeMemory.Alloc((nuint)size);
    }

    internal unsafe static void delete(void* memory)
    {
        NativeMemory.Free(memory);
    }

    // The allocator for large blocks.
    internal unsafe static void* _Allocate_manually_vector_aligned(ulong size)
    {
        return NativeMemory.Alloc((nuint)size);
    }

    // The bad array length error.
    internal static void _Throw_bad_array_new_length()
    {
        throw new OverflowException("The array length is too large.");
    }

    // The container destructors: each frees the storage its first pointer holds.
    internal unsafe static void FreeStorage(std.ll* self)
    {
        NativeMemory.Free(*(void**)self);
        *(IntPtr*)self = IntPtr.Zero;
    }

    internal unsafe static void FreeStorage(std.lm* self)
    {
        FreeStorage((std.ll*)self);
    }

    internal unsafe static void FreeStorage(std.lu* self)
    {
        FreeStorage((std.ll*)self);
    }

    internal unsafe static void FreeStorage(std.mi* self)
    {
        FreeStorage((std.ll*)self);
    }

    internal unsafe static int _atexit_m(delegate*<void> function)
    {
        lock (ExitList)
        {
            ExitList.Push((IntPtr)function);
        }

        return 0;
    }

    internal unsafe static void _app_exit_callback()
    {
        // Runs what the exit list still holds, newest first; each entry leaves the list before it runs.
        while (true)
        {
            IntPtr function;
            lock (ExitList)
            {
                if (!ExitList.TryPop(out function))
                {
                    return;
                }
            }

            ((delegate*<void>)function)();
        }
    }

    internal static void _exit_callback()
    {
        _app_exit_callback();
    }

    internal static void _cexit()
    {
        _app_exit_callback();
    }
}

// Stand-in for the C++/CLI runtime's module startup and unload: the load exceptions, the
// uninitializer that runs at process exit, and the startup that runs the module's initializers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace CrtImplementationDetails
{
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.ProcessExit += RunHandlers;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Push(handler);
            }
        }

        private void RunHandlers(object sender, EventArgs e)
        {
            // Newest first, each once.
            while (true)
            {
                EventHandler handler;
                lock (handlers)
                {
                    if (!handlers.TryPop(out handler))
                    {
                        return;
                    }
                }

                handler(sender, e);
            }
        }
    }

    // The handle of the load-failure message at 0.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
    }
}

// A GC handle of an EventSink.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct EventSinkHandle
{
}

// A GC handle of a string.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct StringHandle
{
}

internal partial class Module1
{
    internal static int DomainCount;
    internal static int Initialized;
    internal static int Uninitialized;
    internal static bool IsDefaultDomain;
    internal static bool InitializedPerProcess;
    internal static bool InitializedNative;
    internal static bool InitializedNativeFromModule;
    internal static bool InitializedPerAppDomain;
    internal static CrtImplementationDetails.Progress VtablesProgress;
    internal static CrtImplementationDetails.Progress NativeProgress;
    internal static CrtImplementationDetails.Progress DefaultDomainProgress;
    internal static CrtImplementationDetails.Progress PerAppDomainProgress;

    internal unsafe static void SetStringHandle(StringHandle* self, string value)
    {
        GCHandle handle = (GCHandle)(*(IntPtr*)self);
        handle.Target = value;
    }

    // The module has no per-process initializers.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcessInitializers()
    {
        // This answer is fixed in the stub; the C++/CLI runtime works it out from whether its
        // initializer tables hold entries.
        return false;
    }

    // It has native ones.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeInitializers()
    {
        // This value is also fixed here rather than read from the native initializer table.
        return true;
    }

    // Runs in the default domain, which is the only one.
    internal unsafe static void KeepAliveInDefaultDomain()
    {
        KeepAliveCallback(null);
    }

    internal unsafe static void ExitInDefaultDomain()
    {
        if (IsDefaultDomain)
        {
            ExitCallback(null);
        }
    }

    internal unsafe static void InitializeModule(CrtImplementationDetails.LanguageSupport* self)
    {
        *(IntPtr*)self = (IntPtr)GCHandle.Alloc(null);
        try
        {
            SetStringHandle((StringHandle*)self, "The C++ module failed to load.\n");
            Interlocked.Increment(ref DomainCount);
            IsDefaultDomain = true;
            if (NeedsNativeInitialization())
            {
                DefaultDomainProgress = CrtImplementationDetails.Progress.Started;
                InitializeDefaultAppDomain(self);
                DefaultDomainProgress = CrtImplementationDetails.Progress.Finished;
            }

            if (__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
            {
                SetStringHandle((StringHandle*)self, "The C++ module failed to load during native initialization.\n");
                NativeProgress = CrtImplementationDetails.Progress.Started;
                __scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
                RunNativeInitializers();
                __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
                InitializedNative = true;
                InitializedNativeFromModule = true;
                NativeProgress = CrtImplementationDetails.Progress.Finished;
            }

            // These phases are only marked finished here; the C++/CLI startup runs the vtable
            // fixups and the per-process and per-app-domain initializers before it sets them.
            VtablesProgress = CrtImplementationDetails.Progress.Finished;
            InitializedPerProcess = true;
            PerAppDomainProgress = CrtImplementationDetails.Progress.Finished;
            InitializedPerAppDomain = true;
            Interlocked.Exchange(ref Initialized, 1);
            InitializeUninitializer(self);
        }
        catch (Exception e)
        {
            Cleanup(self, e);
            ThrowModuleLoadException((string)((GCHandle)(*(IntPtr*)self)).Target, e);
        }
        finally
        {
            ((GCHandle)(*(IntPtr*)self)).Free();
        }
    }
}

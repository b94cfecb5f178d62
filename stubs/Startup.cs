// Stand-in for the C++/CLI runtime's module startup and unload: the load exceptions, the
// uninitializer that runs at process exit, and the startup that runs the module's initializers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace b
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

    // A qp (the load-failure message) at 0.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
    }
}

// A GC handle of an EventSink.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct qc
{
}

// A GC handle of a string.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct qp
{
}

internal partial class Module1
{
    internal static int bea;
    internal static int beb;
    internal static int bds;
    internal static bool bed;
    internal static bool bdz;
    internal static bool bef;
    internal static bool bec;
    internal static bool bdx;
    internal static b.Progress bdu;
    internal static b.Progress bdw;
    internal static b.Progress beg;
    internal static b.Progress bee;

    internal unsafe static void coc(qp* self, string value)
    {
        GCHandle handle = (GCHandle)(*(IntPtr*)self);
        handle.Target = value;
    }

    // The module has no per-process initializers.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool cna()
    {
        return false;
    }

    // It has native ones.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool cnb()
    {
        return true;
    }

    // Runs in the default domain, which is the only one.
    internal unsafe static void cne()
    {
        KeepAliveCallback(null);
    }

    internal unsafe static void cnv()
    {
        if (bed)
        {
            ExitCallback(null);
        }
    }

    internal unsafe static void InitializeModule(b.LanguageSupport* self)
    {
        *(IntPtr*)self = (IntPtr)GCHandle.Alloc(null);
        try
        {
            coc((qp*)self, "The C++ module failed to load.\n");
            Interlocked.Increment(ref bea);
            bed = true;
            if (NeedsNativeInitialization())
            {
                beg = b.Progress.Started;
                InitializeDefaultAppDomain(self);
                beg = b.Progress.Finished;
            }

            if (__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
            {
                coc((qp*)self, "The C++ module failed to load during native initialization.\n");
                bdw = b.Progress.Started;
                __scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
                RunNativeInitializers();
                __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
                bef = true;
                bec = true;
                bdw = b.Progress.Finished;
            }

            bdu = b.Progress.Finished;
            bdz = true;
            bee = b.Progress.Finished;
            bdx = true;
            Interlocked.Exchange(ref beb, 1);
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

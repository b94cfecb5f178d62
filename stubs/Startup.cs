// Stand-in for the C++/CLI runtime's module startup and unload: the load exceptions, the
// uninitializer that runs at process exit, and the startup that runs the module's initializers.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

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

        internal void AddHandler(EventHandler handler)
        {
            throw new NotImplementedException();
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
        throw new NotImplementedException();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool cna()
    {
        throw new NotImplementedException();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool cnb()
    {
        throw new NotImplementedException();
    }

    internal static void cne()
    {
        throw new NotImplementedException();
    }

    internal static void cnv()
    {
        throw new NotImplementedException();
    }
}

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The add-in's app object: the outer IUnknown when it is aggregated, else null.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct CCCV2App
{
}

[NativeCppClass]
internal struct CCCV2AddInServer
{
}

[NativeCppClass]
internal struct CAddInUtil
{
}

[NativeCppClass]
internal struct CCommonDLL
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct XMLNode
{
}

// A std.ll vector of XMLNode at 0.
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct XMLNodeArray
{
}

namespace CSProviders
{
    [NativeCppClass]
    internal struct GeneralProvider
    {
    }
}

namespace CCClient
{
    [NativeCppClass]
    internal struct EdmSecurityWrapper
    {
        // The event sink handle at 0.
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        internal struct Impl
        {
        }
    }
}

internal class EventSink
{
}

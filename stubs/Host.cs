// Stand-in for the CAD host program and its data-management add-in: the host's interfaces and
// enums, the two sets of event listeners, and the current sign-in.
using System.Runtime.CompilerServices;

[NativeCppClass]
internal struct Application
{
}

[NativeCppClass]
internal struct Document
{
}

[NativeCppClass]
internal struct Documents
{
}

[NativeCppClass]
internal struct NameValueMap
{
}

[NativeCppClass]
internal struct ObjectsEnumerator
{
}

[NativeCppClass]
internal struct ContentTableCell
{
}

[NativeCppClass]
internal struct ContentTableColumn
{
}

[NativeCppClass]
internal struct ContentQueryObject
{
}

[NativeCppClass]
internal struct FileLocations
{
}

internal enum EventTimingEnum
{
    kBefore,
    kAfter,
    kAbort
}

internal enum HandlingCodeEnum
{
    kEventNotHandled,
    kEventHandled,
    kEventCanceled
}

internal enum AccessOptionEnum
{
}

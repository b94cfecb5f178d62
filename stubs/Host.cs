// Stand-in for the CAD host program and its data-management add-in: the host's interfaces and
// enums, the two sets of event listeners, and the current sign-in.
using System;
using System.Collections.Generic;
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
    kReadOnly,
    kReadWrite
}

// A sign-in to the data-management add-in.
internal sealed record VaultSignIn(long UserID, string Ticket, string RemoteHost, string UserName, string Password, string KnowledgeVault, AccessOptionEnum AccessOption, bool CanEdit);

internal partial class Module1
{
    // The app objects that listen to the host application's events and to its user-interface
    // events; the host connects them.
    internal static readonly HashSet<IntPtr> ApplicationEventListeners = new HashSet<IntPtr>();
    internal static readonly HashSet<IntPtr> UserInterfaceEventListeners = new HashSet<IntPtr>();

    // Nobody is signed in until the host part signs someone in.
    internal static VaultSignIn CurrentSignIn;
}

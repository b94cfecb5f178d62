// Plays the host program: registers the add-in, creates its app object, connects it to the host's
// events, hands it the application, signs a user in, then makes the host's calls and prints what
// each one gives back.
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Connectivity.Library.Common.ContentCenter.Objects;
using TransferUtility;

// Everything runs in one unsafe block over raw pointers. The app pointer that
// QueryInterfaceOrCreate writes into created is the first argument of the login, XML, command-bar,
// environment and shutdown calls. The printed lines read back the static sets and counters in
// Module1 and the stubs after each call.
unsafe
{
    // The second value looks up the (ATL module pointer, 102) pair in the set that
    // UpdateRegistryFromResourceS keeps; the last line checks it again after UpdateRegistry(0).
    Console.WriteLine($"UpdateRegistry(1): {Module1.UpdateRegistry(1)}, resource 102 registered: {Module1.RegisteredResources.Contains(((IntPtr)Module1._AtlModule, 102u))}");
    void* created;
    Console.WriteLine($"QueryInterfaceOrCreate: {Module1.QueryInterfaceOrCreate(null, null, &created)}");
    CCCV2App* app = (CCCV2App*)created;
    // The listener sets are filled by hand here, so the shutdown loop can show whether handling
    // the event takes the app out of them.
    Module1.ApplicationEventListeners.Add((IntPtr)app);
    Module1.UserInterfaceEventListeners.Add((IntPtr)app);
    // A zeroed 8-byte block gives InitializeApp a non-null Application pointer; this program never
    // reads its contents.
    Application* application = (Application*)NativeMemory.AllocZeroed(8);
    Console.WriteLine($"InitializeApp: {Module1.InitializeApp(application)}");

    // Defines a run-only dynamic assembly under this name, so an assembly with that name is loaded
    // before the login is read.
    AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Connectivity.InventorAddin.EdmAddin"), AssemblyBuilderAccess.Run);
    Module1.CurrentSignIn = new VaultSignIn(7, "ticket-7", "localhost", "designer", "secret", "Parts", AccessOptionEnum.kReadWrite, true);
    long userId;
    // Five BSTR slots, zeroed by stackalloc under the default locals-init, so freeing a slot's old
    // value before it is written sees a null pointer.
    IntPtr* texts = stackalloc IntPtr[5];
    AccessOptionEnum access;
    bool canEdit;
    bool signedIn = Module1.GetLoginInfo(app, &userId, (ATL.fa*)texts, (ATL.fa*)(texts + 1), (ATL.fa*)(texts + 2), (ATL.fa*)(texts + 3), (ATL.fa*)(texts + 4), &access, &canEdit);
    Console.WriteLine($"GetLoginInfo: {signedIn}, user {userId}, ticket {Marshal.PtrToStringBSTR(texts[0])}, host {Marshal.PtrToStringBSTR(texts[1])}, "
        + $"name {Marshal.PtrToStringBSTR(texts[2])}, password {Marshal.PtrToStringBSTR(texts[3])}, vault {Marshal.PtrToStringBSTR(texts[4])}, {access}, can edit {canEdit}");

    char* request = (char*)Marshal.StringToBSTR("<request><part id=\"1\"/></request>");
    Console.WriteLine($"ProcessXml(well-formed): {Module1.ProcessXml(app, &request, true)}");
    // The part element is never closed, so this text shows what ProcessXml gives for XML that
    // cannot be loaded.
    request = (char*)Marshal.StringToBSTR("<request><part></request>");
    Console.WriteLine($"ProcessXml(broken): {Module1.ProcessXml(app, &request, true)}");
    Console.WriteLine($"HandleCommandBars: {Module1.HandleCommandBars(app, null, null)}");
    Console.WriteLine($"HandleEnvironments: {Module1.HandleEnvironments(app, null, null)}");
    Console.WriteLine($"RunTransferCommand: {Module1.RunTransferCommand()}, transfers started: {TransferStarter.Runs}");

    // The same code variable is handed to both calls, kBefore first and then kAfter, so each
    // printed line shows the code as it stands after that timing.
    HandlingCodeEnum code = HandlingCodeEnum.kEventHandled;
    foreach (EventTimingEnum timing in new[] { EventTimingEnum.kBefore, EventTimingEnum.kAfter })
    {
        int hr = Module1.HandleShutdownEvent(app, timing, null, &code);
        Console.WriteLine($"HandleShutdownEvent({timing}): {hr}, {code}, pipeline deactivations: {InvAppWrapper.DeActivateCalls}, "
            + $"listening: {Module1.ApplicationEventListeners.Contains((IntPtr)app)}/{Module1.UserInterfaceEventListeners.Contains((IntPtr)app)}");
    }

    Console.WriteLine($"UpdateRegistry(0): {Module1.UpdateRegistry(0)}, resource 102 registered: {Module1.RegisteredResources.Contains(((IntPtr)Module1._AtlModule, 102u))}");
}

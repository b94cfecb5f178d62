/*
 * Tests the add-in's entry points on Module1: shutdown handling, XML request parsing, login
 * lookup, the transfer command, object creation and registry registration. The tests share static
 * state in Module1, such as the host application pointer, the two listener lists and the current
 * sign-in. They also share counters on InvAppWrapper and TransferStarter, which each test reads
 * first and then compares against after the call.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Connectivity.Library.Common.ContentCenter.Objects;
using TransferUtility;
using Xunit;

public unsafe class AddInTests
{
    [Fact]
    public void ShutdownAfterTheHostQuitsReleasesTheApp()
    {
        // The 8-byte block stands in for the app object, and its address is the key checked in
        // both listener lists.
        CCCV2App* app = (CCCV2App*)Module1.@new(8);
        // This made-up host address is never dereferenced here; InitializeApp must store it so
        // GetHostApplication returns the same pointer.
        Application* application = (Application*)0x1000;
        Assert.Equal(0, Module1.InitializeApp(application));
        Assert.True(Module1.GetHostApplication() == application);
        Module1.ApplicationEventListeners.Add((IntPtr)app);
        Module1.UserInterfaceEventListeners.Add((IntPtr)app);
        // The counter is static and may already be nonzero, so the test records it and compares
        // against that baseline.
        int deactivations = InvAppWrapper.DeActivateCalls;
        HandlingCodeEnum code = HandlingCodeEnum.kEventHandled;

        // With before timing, the handler must leave the handling code, the deactivation count and
        // the listener registration unchanged.
        Assert.Equal(0, Module1.HandleShutdownEvent(app, EventTimingEnum.kBefore, null, &code));
        Assert.Equal(HandlingCodeEnum.kEventHandled, code);
        Assert.Equal(deactivations, InvAppWrapper.DeActivateCalls);
        Assert.Contains((IntPtr)app, Module1.ApplicationEventListeners);

        // With after timing, the handler must switch the code to not handled, deactivate exactly
        // once and remove the app from both listener lists.
        Assert.Equal(0, Module1.HandleShutdownEvent(app, EventTimingEnum.kAfter, null, &code));
        Assert.Equal(HandlingCodeEnum.kEventNotHandled, code);
        Assert.Equal(deactivations + 1, InvAppWrapper.DeActivateCalls);
        Assert.DoesNotContain((IntPtr)app, Module1.ApplicationEventListeners);
        Assert.DoesNotContain((IntPtr)app, Module1.UserInterfaceEventListeners);
        Module1.delete(app);
    }

    [Fact]
    public void ProcessXmlAcceptsOnlyWellFormedRequests()
    {
        // A BSTR holding well-formed XML returns 0, and each BSTR is freed through
        // Module1.SysFreeString after its call.
        char* request = (char*)Marshal.StringToBSTR("<request><part id=\"1\"/></request>");
        Assert.Equal(0, Module1.ProcessXml(null, &request, false));
        Module1.SysFreeString((IntPtr)request);
        // The part element is never closed, so parsing must fail with -2147467259.
        request = (char*)Marshal.StringToBSTR("<request><part></request>");
        Assert.Equal(-2147467259, Module1.ProcessXml(null, &request, false));
        Module1.SysFreeString((IntPtr)request);
        // A null request returns the same failure code instead of being dereferenced.
        request = null;
        Assert.Equal(-2147467259, Module1.ProcessXml(null, &request, false));
    }

    // Once loaded, the data-management add-in stays loaded, so one test covers before and after.
    [Fact]
    public void LoginInfoNeedsTheVaultAddInAndASignIn()
    {
        // The user id, the five texts, the access option and can-edit, one slot each.
        IntPtr* outputs = stackalloc IntPtr[8];
        // Each output is cast onto its own slot in the eight-slot buffer, so the lambda can be
        // called repeatedly and the slots read back afterwards.
        Func<bool> getLoginInfo = () => Module1.GetLoginInfo(null, (long*)outputs, (ATL.fa*)(outputs + 1), (ATL.fa*)(outputs + 2), (ATL.fa*)(outputs + 3), (ATL.fa*)(outputs + 4), (ATL.fa*)(outputs + 5), (AccessOptionEnum*)(outputs + 6), (bool*)(outputs + 7));
        Module1.CurrentSignIn = new VaultSignIn(7, "t", "h", "u", "p", "v", AccessOptionEnum.kReadWrite, true);
        Assert.False(Module1.IsVaultAddInLoaded());
        // Even with a sign-in set, the lookup fails while the add-in check is false.
        Assert.False(getLoginInfo());

        // Defining an assembly with this name in the current domain makes IsVaultAddInLoaded
        // return true.
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Connectivity.InventorAddin.EdmAddin"), AssemblyBuilderAccess.Run);
        Assert.True(Module1.IsVaultAddInLoaded());
        // With the add-in loaded but no sign-in, the lookup still fails, so both conditions are
        // required.
        Module1.CurrentSignIn = null;
        Assert.False(getLoginInfo());

        Module1.CurrentSignIn = new VaultSignIn(7, "t", "h", "u", "p", "v", AccessOptionEnum.kReadWrite, true);
        Assert.True(getLoginInfo());
        Assert.Equal(7, *(long*)outputs);
        // The five text slots come back as BSTRs, in the order the sign-in constructor took its
        // texts.
        Assert.Equal("t h u p v", string.Join(" ", Marshal.PtrToStringBSTR(outputs[1]), Marshal.PtrToStringBSTR(outputs[2]), Marshal.PtrToStringBSTR(outputs[3]), Marshal.PtrToStringBSTR(outputs[4]), Marshal.PtrToStringBSTR(outputs[5])));
        Assert.Equal(AccessOptionEnum.kReadWrite, *(AccessOptionEnum*)(outputs + 6));
        Assert.True(*(bool*)(outputs + 7));
    }

    [Fact]
    public void RunTransferCommandStartsTheTransferTool()
    {
        int runs = TransferStarter.Runs;
        Assert.Equal(0, Module1.RunTransferCommand());
        Assert.Equal(runs + 1, TransferStarter.Runs);
    }

    [Fact]
    public void QueryInterfaceOrCreateMakesAnAppObject()
    {
        void* created = null;
        // With no outer object, a new object is created whose first pointer-sized field is zero.
        Assert.Equal(0, Module1.QueryInterfaceOrCreate(null, null, &created));
        Assert.Equal(IntPtr.Zero, *(IntPtr*)created);
        void* aggregated = null;
        // Passing an existing object yields a distinct new object whose first field holds that
        // object's address.
        Assert.Equal(0, Module1.QueryInterfaceOrCreate(created, null, &aggregated));
        Assert.True(aggregated != created);
        Assert.Equal((IntPtr)created, *(IntPtr*)aggregated);
        // A null out pointer returns -2147467261.
        Assert.Equal(-2147467261, Module1.QueryInterfaceOrCreate(null, null, null));
        Module1.delete(created);
        Module1.delete(aggregated);
    }

    [Fact]
    public void UpdateRegistryRegistersAndRemovesTheResource()
    {
        // Registering adds the pair of the _AtlModule address and resource 102; unregistering with
        // 0 removes that pair again.
        Assert.Equal(0, Module1.UpdateRegistry(1));
        Assert.Contains(((IntPtr)Module1._AtlModule, 102u), Module1.RegisteredResources);
        Assert.Equal(0, Module1.UpdateRegistry(0));
        Assert.DoesNotContain(((IntPtr)Module1._AtlModule, 102u), Module1.RegisteredResources);
    }
}

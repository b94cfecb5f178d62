/*
 * Checks the module's start and teardown. It covers the flags and domain count set on load and how
 * domain unload and Cleanup reset the native startup state and run registered exit work. It also
 * checks when managed code counts as safe for a given loader reason, and that destroying a
 * security wrapper impl releases its event sink. Tests that tear the module down call StartModule
 * afterwards to restore the started state.
 */
using System;
using System.Runtime.CompilerServices;
using Xunit;

// The start, unload and cleanup tests share the module's flags, so they run one after another.
public unsafe class ModuleStartTests
{
    /// <summary>
    /// Registered through _atexit_m so that Cleanup meets a failure while running its exit list.
    /// </summary>
    private static void ThrowFromExitList()
    {
        throw new InvalidOperationException("exit work failed");
    }

    [Fact]
    public void LoadingTheAssemblyStartsTheModule()
    {
        Assert.True(Module1.IsModuleInitialized());
        Assert.True(Module1.ModuleAttached);
        Assert.False(Module1.NeedsNativeInitialization());
    }

    [Fact]
    public void DomainUnloadRunsTheExitWorkOnce()
    {
        // The first unload clears the attached flag, the startup state and the native flag, and
        // drops the domain count to 0.
        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.False(Module1.ModuleAttached);
        Assert.Equal(__scrt_native_startup_state.uninitialized, Module1.__scrt_current_native_startup_state);
        Assert.False(Module1.InitializedNative);
        Assert.Equal(0, Module1.DomainCount);
        // A second unload leaves the count at 0.
        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.Equal(0, Module1.DomainCount);

        // A later load runs the native initializers again.
        Module1.StartModule();
        Assert.True(Module1.ModuleAttached);
        Assert.Equal(1, Module1.DomainCount);
    }

    [Fact]
    public void CleanupKeepsTheLoadErrorAndTheNestedOne()
    {
        Exception first = new Exception("load failed");
        Module1._atexit_m(&ThrowFromExitList);
        // Cleanup wraps both failures: InnerException is the load error passed in, and
        // NestedException is the one thrown by the exit list.
        var error = Assert.Throws<CrtImplementationDetails.ModuleLoadExceptionHandlerException>(() => Module1.Cleanup(null, first));
        Assert.Same(first, error.InnerException);
        Assert.IsType<InvalidOperationException>(error.NestedException);
        Module1.StartModule();
        Assert.Equal(1, Module1.DomainCount);
        Assert.True(Module1.ModuleAttached);
    }

    [Fact]
    public void ManagedCodeIsUnsafeDuringAttachAndDetach()
    {
        // Reasons 0 and 1 are reported unsafe and 2 safe; the field is left at uint.MaxValue
        // afterwards.
        Module1.__scrt_native_dllmain_reason = 0;
        Assert.False(Module1.__scrt_is_safe_for_managed_code());
        Module1.__scrt_native_dllmain_reason = 1;
        Assert.False(Module1.__scrt_is_safe_for_managed_code());
        Module1.__scrt_native_dllmain_reason = 2;
        Assert.True(Module1.__scrt_is_safe_for_managed_code());
        Module1.__scrt_native_dllmain_reason = uint.MaxValue;
    }

    /// <summary>
    /// NoInlining keeps the only strong reference to the sink inside this frame, so after return
    /// only the handle can keep it alive.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference SetAndReadSink(EventSinkHandle* handle)
    {
        EventSink sink = new EventSink();
        Module1.SetEventSink(handle, sink);
        Assert.Same(sink, Module1.GetEventSink(handle));
        return new WeakReference(sink);
    }

    [Fact]
    public void SecurityWrapperImplFreesItsEventSinkHandle()
    {
        // The 8-byte block serves as the storage for the event sink handle.
        CCClient.EdmSecurityWrapper.Impl* impl = (CCClient.EdmSecurityWrapper.Impl*)Module1.@new(8);
        Module1.AllocEventSinkHandle((EventSinkHandle*)impl);
        WeakReference sink = SetAndReadSink((EventSinkHandle*)impl);
        Module1.DestroySecurityWrapperImpl((std.qd*)&impl);
        // Collection must free the sink, which shows that destroying the impl released the
        // handle's reference.
        GC.Collect();
        Assert.False(sink.IsAlive);
    }
}
